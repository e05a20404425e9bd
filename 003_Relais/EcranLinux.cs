using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.Versioning;

namespace ElneRel.Relais;

/// <summary>
/// Capture de l'écran de la machine, pour relayer un Linux comme une machine Windows : les
/// moniteurs par rectangles, la capture X11 en PNG.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed partial class EcranLinux : IDisposable
{
    private readonly EcranX11 _x11 = EcranX11.Instance
        ?? throw new InvalidOperationException("capture d'ecran impossible : " + EcranX11.Raison);
    private readonly HashSet<string> _enPanne = [];
    private readonly List<long> _essai = [];
    private int _moniteur = -1;
    private ICodeurVideo? _codeur;
    private string? _sansVideo;
    private bool _lenteur;
    private string? _raisonLenteur;
    private byte[]? _nv12;
    private byte[]? _precedente;
    private byte[]? _reduite;
    private byte[]? _tuilesAvant;
    private int _largeur, _hauteur, _affinages;
    private double _facteur = 1;
    private readonly Queue<(long Instant, long FileMs)> _files = new();
    private EcranX11.ZoneEcran _zoneVideo, _zoneTuiles;
    private bool _complete, _cleDemandee;
    private int _debitBase;
    private long _changementDebit;
    private int _encombrees;
    private nint _flecheConnue;
    private (nint Id, (double X, double Y) Pos) _flecheEnvoyee = (-1, (-1, -1));
    // Les moniteurs bougent peu et l'exécution X est lente à les relire : on les demande de temps
    // en temps.
    private (List<EcranX11.ZoneEcran> Liste, long? A) _moniteurs = ([], null);

    private const int Affinages = 12;
    private const int Cote = 128;
    private const double PartEntiere = 0.4;

    /// <summary>La prochaine image en plein écran.</summary>
    public void DemanderCle() => _cleDemandee = true;
    /// <summary>La période entre deux captures : moins rapide quand le retour de charge le demande.</summary>
    public double Periode => _facteur >= 0.5 ? 1000.0 / 60 : 1000.0 / 30;
    private int NombreMoniteurs()
    {
        var t = Environment.TickCount64;
        if (MoniteursARelire(t, _moniteurs.A))
            _moniteurs = (_x11.Moniteurs(), t);
        return _moniteurs.Liste.Count;
    }

    /// <summary>Faut-il relire les moniteurs : aussi sur des ticks régressifs, sans jamais en relire en rafale.</summary>
    internal static bool MoniteursARelire(long maintenant, long? derniere)
        => derniere is not { } a || maintenant - a > 2000 || maintenant < a;

    /// <summary>
    /// La capture et la compression partent dans le pool.
    /// </summary>
    public Task<EcranTuiles.Resultat> CapturerAsync(Requete r, bool video)
        => Task.Run(() => video && _sansVideo is null ? CapturerVideo(r) ?? (_sansVideo is null ? null! : Tuiles(r))! : Tuiles(r)!);

    /// <summary>Le rectangle de l'écran pour cette requête ; le plein écran si la vue est absente ou absurde.</summary>
    private static (EcranX11.ZoneEcran Zone, ZoneVue? Utilisee) Partie(EcranX11.ZoneEcran plein, Requete r)
    {
        var v = VueEcran.Borner(r.Vue, plein.Largeur, plein.Hauteur);
        return (v is { } z ? new(plein.X + z.X, plein.Y + z.Y, z.L, z.H) : plein, v);
    }

    /// <summary>Le débit de départ : le même barème que le codeur matériel, appliqué tel quel sur CPU.</summary>
    private static int DebitBase(Requete r, int l, int h)
    {
        var q = r.Qualite is > 0 and <= 100 ? r.Qualite : 80;
        return Math.Max(500_000, l * h * 4 / 80 * q);
    }

    /// <summary>
    /// L'adaptation au lien : le temps mis pour envoyer la dernière trame dit si elle a traversé
    /// le lien assez vite. Une trame envoyée en moins de la période du flux passe ça peut aller ;
    /// au-delà, elle n'est pas partie à temps et le flux encombre.
    /// </summary>
    public void Adapter(long fileMs, int octets)
    {
        var t = Environment.TickCount64;
        _files.Enqueue((t, fileMs));
        while (_files.Peek().Instant < t - 1000) _files.Dequeue();
        long min = long.MaxValue, max = 0, instant = t;
        int echantillons = 0;
        foreach (var (instantMesure, ms) in _files)
        {
            if (instantMesure >= t - 500) { min = Math.Min(min, ms); echantillons++; }
            max = Math.Max(max, ms);
            instant = Math.Min(instant, instantMesure);
        }
        var encombre = t - instant >= 400 && min > 100 && echantillons >= 8;
        _encombrees = encombre ? _encombrees + 1 : 0;
        if (_encombrees >= 2)
        {
            _facteur = Math.Max(0.2, _facteur * (min >= 500 ? 0.5 : min >= 200 ? 0.8 : 0.9));
            _files.Clear();
            _encombrees = 0;
        }
        else if (!encombre && t - instant >= 900 && max < 30)
        {
            _facteur = Math.Min(2, _facteur * 1.1);
            _files.Clear();
        }
        if (_codeur is null || _debitBase == 0) return;
        var cible = (int)(_debitBase * _facteur);
        if (Math.Abs(cible - _codeur.Debit) >= _codeur.Debit / 7 && t - _changementDebit >= 500)
        {
            if (_codeur.ChangerDebit(cible)) _changementDebit = t;
            else if (Math.Abs(cible - _codeur.Debit) >= _codeur.Debit / 3 && t - _changementDebit >= 3000)
            {
                _codeur.Dispose(); _codeur = null;
                _changementDebit = t;
            }
        }
    }

    public EcranTuiles.Resultat? Tuiles(Requete r)
    {
        var plein = _x11.Zone(r.Ecran);
        var (zone, utilisee) = Partie(plein, r);
        var bgra = _x11.Capturer(zone, !r.SansCurseur, out var curseur);
        curseur = VueEcran.VersEcran(curseur, utilisee, plein.Largeur, plein.Hauteur);
        // L'image s'envoie à la dimension voulue par le poste : réduire rapproché coûte des dizaines
        // de millisecondes à chaque image, ce qu'un poste Pi subit en rafale ; mieux vaut réduire
        // ici où la machine tient le coup.
        var l = r.LargeurMax > 0 && zone.Largeur > r.LargeurMax ? r.LargeurMax : zone.Largeur;
        var h = l == zone.Largeur ? zone.Hauteur : (int)Math.Round((double)zone.Hauteur * l / zone.Largeur);
        if (l != zone.Largeur)
        {
            var reduite = new byte[l * h * 4];
            unsafe { fixed (byte* d = bgra) VideoH264.Reduire((nint)d, zone.Largeur * 4, zone.Largeur, zone.Hauteur, reduite, l, h); }
            bgra = reduite;
        }
        else bgra = bgra.ToArray();
        int colonnes = (l + Cote - 1) / Cote, lignes = (h + Cote - 1) / Cote;
        var complete = _tuilesAvant == null || _tuilesAvant.Length != bgra.Length || r.Ecran != _moniteur || r.Op == "ecran-complet" || zone != _zoneTuiles;
        var changes = new List<int>();
        for (int i = 0; i < colonnes * lignes; i++)
            if (complete || Differente(bgra, _tuilesAvant!, l * 4, i % colonnes, i / colonnes, l, h)) changes.Add(i);
        _tuilesAvant = bgra;
        // Une image sans changement est un message sans charge : le récepteur n'a rien à redessiner.
        _moniteur = r.Ecran;
        _zoneTuiles = zone;
        if (changes.Count == 0)
            return Reponse(plein, utilisee, l, h, complete, [], [], curseur);

        var donnees = new List<Tuile>();
        using var charge = new MemoryStream();
        if (changes.Count > PartEntiere * colonnes * lignes)
        {
            Ajouter(donnees, charge, bgra, l, 0, 0, l, h);
        }
        else
        {
            foreach (var i in changes)
            {
                int x = i % colonnes * Cote, y = i / colonnes * Cote;
                Ajouter(donnees, charge, bgra, l, x, y, Math.Min(Cote, l - x), Math.Min(Cote, h - y));
            }
        }
        return Reponse(plein, utilisee, l, h, complete, donnees, charge.ToArray(), curseur);
    }

    /// <summary>La réponse, avec l'état des moniteurs joint : le pilote choisit l'écran quel que soit
    /// le mode (tuiles, PNG, H.264).</summary>
    private EcranTuiles.Resultat Reponse(EcranX11.ZoneEcran plein, ZoneVue? vue, int l, int h, bool complete,
        List<Tuile> tuiles, byte[] donnees, (double X, double Y) curseur)
        => new(new Reponse
        {
            Ok = true, Largeur = plein.Largeur, Hauteur = plein.Hauteur, LargeurImage = l, HauteurImage = h,
            Vue = vue, Complete = complete, Tuiles = tuiles, Moniteurs = NombreMoniteurs(),
            CurseurX = curseur.X, CurseurY = curseur.Y, FormeCurseur = _x11.FormeCurseur(),
            Mesures = _sansVideo is { } sans ? "0,0,0,images PNG (sans video : " + sans.Replace(',', ' ') + ")" : null,
        }, donnees);

    private static bool Differente(byte[] a, byte[] b, int pas, int colonne, int ligne, int l, int h)
    {
        int x0 = colonne * Cote, y0 = ligne * Cote, cote = Math.Min(Cote, l - x0) * 4;
        for (int y = y0, fin = Math.Min(y0 + Cote, h); y < fin; y++)
            if (!a.AsSpan(y * pas + x0 * 4, cote).SequenceEqual(b.AsSpan(y * pas + x0 * 4, cote))) return true;
        return false;
    }

    private static void Ajouter(List<Tuile> tuiles, MemoryStream donnees, byte[] pixels, int largeur,
        int x, int y, int l, int h)
    {
        var avant = donnees.Position;
        EcrirePng(donnees, pixels, largeur * 4, x, y, l, h);
        tuiles.Add(new(x, y, l, h, (int)(donnees.Position - avant), Png: true));
    }

    /// <summary>Une capture de l'écran en PNG, réduite à la largeur voulue ; les dimensions rendues
    /// sont celles du moniteur.</summary>
    public static unsafe (byte[] Png, int L, int H, (double X, double Y) Curseur, int Moniteurs) Capture(int ecran, int largeurMax)
    {
        var x11 = EcranX11.Instance ?? throw new InvalidOperationException(EcranX11.Raison);
        var zone = x11.Zone(ecran);
        var bgra = x11.Capturer(zone, true, out var curseur);
        var l = largeurMax > 0 && zone.Largeur > largeurMax ? largeurMax : zone.Largeur;
        var h = l == zone.Largeur ? zone.Hauteur : (int)Math.Round((double)zone.Hauteur * l / zone.Largeur);
        if (l != zone.Largeur)
        {
            var reduite = new byte[l * h * 4];
            fixed (byte* d = bgra) VideoH264.Reduire((nint)d, zone.Largeur * 4, zone.Largeur, zone.Hauteur, reduite, l, h);
            bgra = reduite;
        }
        using var sortie = new MemoryStream();
        EcrirePng(sortie, bgra, l * 4, 0, 0, l, h);
        return (sortie.ToArray(), zone.Largeur, zone.Hauteur, curseur, x11.Moniteurs().Count);
    }

    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>Un PNG écrit à la main : en-tête fixe, filtre Sub par ligne, zlib via le flux
    /// intégré en Fastest. On lit le BGRA de X11 ligne par ligne, sans rassembler l'image entière
    /// dans un second tampon RGBA avant de coder.</summary>
    private static void EcrirePng(Stream sortie, byte[] bgra, int pas, int x0, int y0, int l, int h)
    {
        sortie.Write(Signature);
        var entete = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(entete, l);
        BinaryPrimitives.WriteInt32BigEndian(entete.AsSpan(4), h);
        entete[8] = 8; entete[9] = 2;
        Morceau(sortie, "IHDR", entete);
        using (var image = new MemoryStream())
        {
            using (var z = new ZLibStream(image, CompressionLevel.Fastest, leaveOpen: true))
            {
                var ligne = new byte[1 + l * 3];
                ligne[0] = 1;
                for (int y = 0; y < h; y++)
                {
                    int o = (y0 + y) * pas + x0 * 4;
                    byte r = 0, g = 0, b = 0;
                    for (int i = 0, j = 1; i < l; i++, o += 4, j += 3)
                    {
                        var vr = bgra[o + 2]; var vg = bgra[o + 1]; var vb = bgra[o];
                        ligne[j] = (byte)(vr - r); ligne[j + 1] = (byte)(vg - g); ligne[j + 2] = (byte)(vb - b);
                        r = vr; g = vg; b = vb;
                    }
                    z.Write(ligne);
                }
            }
            Morceau(sortie, "IDAT", image.ToArray());
        }
        Morceau(sortie, "IEND", []);
    }

    private static readonly uint[] TableCrc = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static void Morceau(Stream sortie, string nom, byte[] donnees)
    {
        var enTete = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(enTete, donnees.Length);
        System.Text.Encoding.ASCII.GetBytes(nom).CopyTo(enTete, 4);
        sortie.Write(enTete); sortie.Write(donnees);
        // Le CRC couvre le nom du morceau et ses données.
        var c = Crc(donnees, Crc(enTete.AsSpan(4), 0xffffffff));
        var fin = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(fin, c ^ 0xffffffff);
        sortie.Write(fin);
    }

    private static uint Crc(ReadOnlySpan<byte> octets, uint c) { foreach (var b in octets) c = TableCrc[(c ^ b) & 0xff] ^ (c >> 8); return c; }

    public void Dispose() { _codeur?.Dispose(); _codeur = null; }
}

/// <summary>
/// L'écran sécurisé de Windows, où s'affiche le consentement de l'UAC.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class EcranSecurise
{
    public const string Texte =
        "Windows demande le mot de passe administrateur sur l'écran sécurisé, invisible à distance sans l'accès permanent";

    private static readonly Lazy<bool> Systeme = new(() => ServiceClient.EstSysteme);

    // Calculé à la volée, le test énumère les processus : on le garde un instant.
    private static long _lu;
    private static bool _invisible;
    public static bool Invisible
    {
        get
        {
            var t = Environment.TickCount64;
            if (t - Interlocked.Read(ref _lu) > 500)
            {
                _invisible = !Systeme.Value && ConsentOuvert() && SurBureauSecurise();
                Interlocked.Exchange(ref _lu, t);
            }
            return _invisible;
        }
    }

    /// <summary>La boîte de consentement est ouverte : un processus consent tourne.</summary>
    public static bool ConsentOuvert()
    {
        var instances = Process.GetProcessesByName("consent");
        foreach (var p in instances) p.Dispose();
        return instances.Length > 0;
    }

    /// <summary>Le consentement se montre sur le bureau sécurisé : une valeur absente ou illisible
    /// compte comme oui ; 0 montre la boîte dans la session.</summary>
    private static bool SurBureauSecurise()
    {
        try
        {
            using var cle = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            return cle?.GetValue("PromptOnSecureDesktop") is not int v || v != 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { return true; }
    }
}
