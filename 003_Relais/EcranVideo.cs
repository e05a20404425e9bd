using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ElneRel.Relais;

/// <summary>Flux vidéo H.264 de l'écran : l'image du bureau encodée au mouvement, une salve à l'immobilité.</summary>
[SupportedOSPlatform("windows")]
internal sealed class EcranVideo : IDisposable
{
    private ICodeurEcran? _codeur;
    private byte[]? _precedente;
    private int _largeur, _hauteur;    // dimensions du codeur
    private int _affinages;
    private Moniteurs.ZoneEcran? _zoneCodee;

    private bool _complete;
    private const int Affinages = 60;
    private const double FacteurMax = 2;
    private const int ImmobileMs = 100;
    private const int ImmobileFrappeMs = 33;
    private const int TuilesFrappe = 8;
    private const int OctetsNettete = 262_144;
    private const int RetourInstableMs = 1500;
    private const int InstableMs = 2000;

    private readonly ChoixCodeur _choix;
    private readonly Func<Requete, Saisie> _saisir;
    private readonly Func<int, int, int, bool, bool, string, ICodeurEcran> _ouvrir;
    private long _changementEchelle;

    private bool _voulu444;
    private bool _444EnPanne;
    private int _debitBase;
    private int _debitApplique;
    private long _dernierChangement;
    private long _derniereDifference;
    private readonly Queue<(long Quand, long Millisecondes)> _files = new();
    private readonly Queue<long> _codees = new();
    private readonly Queue<(long Quand, int Octets)> _produites = new();
    private readonly Queue<(long Quand, int Octets)> _livrees = new();
    // Au-dessus de ce temps d'attente dans la file, le flux est jugé encombré.
    private const int SeuilFileMs = 100;
    private int _encombrees;

    private Bitmap? _image;
    private int _moniteur = -1;
    private byte[]? _reduite;
    private double _echelle = 1;

    private Task<Saisie>? _suivante;
    private CaptureDxgi.ConversionNv12? _conversion;
    private volatile bool _sansCarte; // la carte ne prend plus la relève
    private volatile string? _raisonSansCarte;
    private (int, int, bool, double, bool, ZoneVue?) _reglageSuivante;
    private bool _qualiteNette;        // q>=95 : on ne change pas la résolution
    private bool _codeur444;
    private bool _saisie444;

    private (double, double)? _flecheAvant;
    private Bitmap? _imageNette;
    private byte[]? _nette;
    private nint _flecheConnue;
    private (string Png, int X, int Y)? _flecheAEnvoyer;

    private bool _cleDemandee;

    public EcranVideo() : this(null, null, null) { }

    internal EcranVideo(Func<EcranVideo, Func<Requete, Saisie>>? saisir, Func<int, int, int, bool, bool, string, ICodeurEcran>? ouvrir, ChoixCodeur? choix)
    {
        _saisir = saisir?.Invoke(this) ?? new Func<Requete, Saisie>(Saisir);
        _ouvrir = ouvrir ?? OuvrirCodeur;
        _choix = choix ?? new ChoixCodeur();
    }

    private static ICodeurEcran OuvrirCodeur(int largeur, int hauteur, int debit, bool textures, bool materiel, string codec) =>
        textures
            ? VideoH264.CodeurTextures(largeur, hauteur, debit, CaptureDxgi.Gestionnaire, codec)
            : VideoH264.Codeur(largeur, hauteur, debit, materiel, codec);

    public void DemanderCle() => _cleDemandee = true;

    public double Periode => _facteur < 0.5 ? 1000d / 30 : 1000d / 60;

    /// <summary>Ajuste le débit à la file de l'encodeur/socket.</summary>
    public void Adapter(long fileMs, int octets)
    {
        var maintenant = Environment.TickCount64;
        _livrees.Enqueue((maintenant, octets));
        while (_livrees.Peek().Quand < maintenant - 1000) _livrees.Dequeue();

        _files.Enqueue((maintenant, fileMs));
        while (_files.Peek().Quand < maintenant - 1000) _files.Dequeue();

        long enAttente = long.MaxValue, pire = long.MaxValue, fileMax = 0;
        long plusAncienne = maintenant;
        int recentes = 0;
        foreach (var (quand, milli) in _files)
        {
            if (quand >= maintenant - 500) { enAttente = Math.Min(enAttente, milli); recentes++; }
            pire = Math.Min(pire, milli);
            fileMax = Math.Max(fileMax, milli);
            plusAncienne = Math.Min(plusAncienne, quand);
        }
        bool chargee = recentes < 8;
        bool saturee = maintenant - plusAncienne >= 400 && enAttente > SeuilFileMs && !chargee;
        _encombrees = saturee ? _encombrees + 1 : 0;
        if (saturee && _encombrees >= 2)
        {
            if (enAttente >= 300) AjusterEchelle(maintenant, true);

            long octetsLivres = 0;
            foreach (var (_, octetsLivre) in _livrees) octetsLivres += octetsLivre;
            var periode = maintenant - _livrees.Peek().Quand;
            var debitLivre = periode >= 300 ? octetsLivres * 8 * 1000d / periode : 0; // bits/s que le pont prélève
            long octetsProduits = 0;
            foreach (var (_, octetsProduit) in _produites) octetsProduits += octetsProduit;
            var pas = enAttente < 200 ? 0.9 : enAttente < 500 ? 0.8 : 0.5;
            double facteur = octetsLivres < 0.9 * octetsProduits && _debitBase > 0 && enAttente >= 200
                ? 0.85 * debitLivre / _debitBase // le pont prélève moins que la cible : ramener l'encodeur sous le seuil
                : _facteur * pas; // toujours en retard : réduire la cible
            _facteur = Math.Max(0.2, Math.Clamp(facteur, _facteur * 0.5, _facteur * pas));
            _files.Clear();
            _encombrees = 0;
        }
        else if (!saturee && maintenant - plusAncienne >= 900 && pire < 30 && fileMax < 150)
        {
            AjusterEchelle(maintenant, false);
            _facteur = Math.Min(FacteurMax, _facteur * 1.1);
            _files.Clear();
        }

        double surcadence = _facteur < 1.0 ? 1 : Math.Clamp(60d / Math.Max(1, _codees.Count), 1, FacteurMax);
        var cible = (int)(_debitBase * Math.Min(FacteurMax, _facteur * surcadence));
        if (_codeur is null || Math.Abs(cible - _debitApplique) < _debitApplique / 7 || Environment.TickCount64 - _dernierChangement < 500) return;

        if (_codeur.ChangerDebit(cible)) { _debitApplique = cible; _dernierChangement = Environment.TickCount64; }
    }

    private void AjusterEchelle(long maintenant, bool encombree)
    {
        if (_codeur is null || _qualiteNette || maintenant - _changementEchelle < 3000)
            return;
        double pixelsParPeriode = _debitBase * _facteur / ((double)_largeur * _hauteur);
        double cible = encombree && _facteur <= 0.25 && _echelle > 0.5
            ? Math.Max(0.5, _echelle * 0.75) // demi au plancher
            : !encombree && pixelsParPeriode > 2 && _echelle < 1
                ? Math.Min(1, _echelle / 0.75)
                : _echelle;
        if (cible == _echelle) return;
        var facteur = _facteur / (cible / _echelle * (cible / _echelle));
        _facteur = Math.Clamp(facteur, 0.2, FacteurMax);
        _echelle = cible;
        _changementEchelle = maintenant;
        _files.Clear();
    }

    private long _changement444 = -60000; // l'horloge monotone renvoie au moins 0 : à -60 s pour que la première entrée en 4:4:4 ne soit pas bridée
    private long _sortie444 = -60000;
    private double _facteur = 1;

    private bool Choisir444(Requete r)
    {
        if (!r.Couleurs444 || _444EnPanne) return false;
        var maintenant = Environment.TickCount64;
        bool demande = _voulu444 ? _facteur >= 0.6 : _facteur >= 1.8 && maintenant - _sortie444 > 10000;
        if (demande == _voulu444 || maintenant - _changement444 < 3000)
            return _voulu444;
        (_changement444, _sortie444, _facteur) = demande ? (maintenant, _sortie444, _facteur / 2) : (maintenant, maintenant, Math.Min(FacteurMax, _facteur * 2));
        return demande;
    }

    private static int DebitBase(Requete r, int l, int h)
    {
        int q = r.Qualite;
        var qualite = q is > 0 and <= 100 ? r.Qualite : 80;
        return Math.Max(500_000, l * h * 4 / 80 * qualite);
    }

    private string ChoisirCodec(Requete r, int l, int h) =>
        _choix.Codec(r.Codecs, r.CodecImpose,
            () => DebitBase(r, l, h) * _facteur / ((double)l * h), _codeur?.Codec, Environment.TickCount64);

    private void RefuserCarte(string raison)
    {
        CarteRefuseeALaCapture(raison);
        _codeur?.Dispose();
        _codeur = null;
    }

    internal void CarteRefuseeALaCapture(string raison)
    {
        _raisonSansCarte = raison.Replace(',', ' ');
        _pleineVoulue = true;
        _sansCarte = true;
    }

    internal bool PrendrePleineVoulue()
    {
        if (!_pleineVoulue) return false;
        _pleineVoulue = false;
        return true;
    }

    private Saisie Saisir(Requete r)
    {
        var chrono = Stopwatch.StartNew();
        var plein = Moniteurs.Zone(r.Ecran);
        var zone = Moniteurs.Dans(plein, VueEcran.Borner(r.Vue, plein.Largeur, plein.Hauteur));
        _qualiteNette = r.Qualite >= 95;
        var l = r.LargeurMax > 0 && zone.Largeur > r.LargeurMax ? r.LargeurMax : zone.Largeur;
        if (_echelle < 1 && !_qualiteNette) l = Math.Max(320, (int)(l * _echelle) & ~1);
        var h = l == zone.Largeur ? zone.Hauteur : (int)Math.Round(zone.Hauteur * (double)l / zone.Largeur);
        return BureauActif.Executer(() => {
            var saisie = SaisirSurLeBureau(r, plein, zone, l, h, chrono);
            (nint Hwnd, string? Png, int X, int Y) fleche = r.FlecheAPart ? Moniteurs.Fleche(_flecheConnue) : default;
            if (fleche.Png is not null) _flecheConnue = fleche.Hwnd;
            return saisie with {
                Plein = plein,
                Tuiles = TuilesChangees(plein, zone, l, h, saisie.Curseur, Dessiner(r)), Fleche = fleche
            };
        });
    }

    private static bool Dessiner(Requete r) => !r.SansCurseur && !r.FlecheAPart;

    private readonly List<(int, int, int, int)> _zones = [];
    private (nint, (double, double)) _flecheEnvoyee = (-1, (-1, -1));
    private (int, int, bool, Moniteurs.ZoneEcran?) _reglageCarte = (-1, 0, false, null);
    private long _versionCarte = -1;
    private HashSet<int>? _aPoser = [];
    private bool[] _aAffiner = [];
    private long[] _modifiees = [];
    private long[] _envoiNet = [];
    private long[] _instable = [];

    private unsafe EcranVideo.Saisie SaisirSurLeBureau(Requete r, Moniteurs.ZoneEcran plein, Moniteurs.ZoneEcran zone, int l, int h, System.Diagnostics.Stopwatch chrono)
    {
        var reduit = l != zone.Largeur;
        var couleurs444 = _voulu444;
        if (!_sansCarte && !couleurs444 && SaisirDansLaCarte(r, plein, zone, l, h, chrono) is { } saisie)
        {
            _derniereParCarte = true;
            return saisie;
        }
        if (_sansCarte && !_derniereParCarte)
        {
            _conversion?.Dispose();
            _conversionAncienne?.Dispose();
            (_conversion, _conversionAncienne) = (null, null);
        }
        _derniereParCarte = false;
        if (_image is null || _image.Width != zone.Largeur || _image.Height != zone.Hauteur)
        {
            _image?.Dispose();
            _image = new Bitmap(zone.Largeur, zone.Hauteur, PixelFormat.Format32bppRgb);
        }
        var curseur = Moniteurs.CapturerDans(_image, zone, !Dessiner(r), out var inchangee);
        if (zone != plein) curseur = VueEcran.VersEcran(curseur, new ZoneVue(zone.X - plein.X, zone.Y - plein.Y, zone.Largeur, zone.Hauteur), plein.Largeur, plein.Hauteur);
        var capture = chrono.ElapsedMilliseconds;

        var force444 = PrendrePleineVoulue();
        if (inchangee && couleurs444 == _saisie444 && !force444) return new Saisie(null, 0, true, l, h, curseur, zone, capture, 0) { Couleurs444 = couleurs444 };
        _saisie444 = couleurs444;

        var hauteurCodee = couleurs444 ? VideoH264.Hauteur444(h) : VideoH264.Aligner(h);
        var nv12 = new byte[(VideoH264.Aligner(l) * hauteurCodee) * 3 / 2];
        void Convertir(IntPtr bgra, int pas)
        {
            if (couleurs444)
                VideoH264.BgraVers444(bgra, pas, l, h, nv12, VideoH264.Aligner(l), hauteurCodee);
            else
                VideoH264.BgraVersNv12(bgra, pas, l, h, nv12, VideoH264.Aligner(l), hauteurCodee);
        }
        var vue = _image.LockBits(new(0, 0, zone.Largeur, zone.Hauteur), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            if (reduit)
            {
                if (_reduite?.Length != l * h * 4) _reduite = new byte[l * h * 4];
                VideoH264.Reduire(vue.Scan0, vue.Stride, zone.Largeur, zone.Hauteur, _reduite, l, h);
                fixed (byte* bgra = _reduite) Convertir((IntPtr)bgra, l * 4);
            }
            else
            {
                Convertir(vue.Scan0, vue.Stride);
            }
        }
        finally { _image.UnlockBits(vue); }

        return new Saisie(nv12, 0, false, l, h, curseur, zone, capture, chrono.ElapsedMilliseconds - capture) { Couleurs444 = couleurs444 };
    }

    /// <summary>Les tuiles 128×128 changées, recalées sur l'image codée, ou <see langword="null"/> si l'agent n'a rien signalé.</summary>
    private List<int>? TuilesChangees(Moniteurs.ZoneEcran plein, Moniteurs.ZoneEcran zone, int l, int h, (double, double) curseur, bool fleche)
    {
        _zones.Clear();
        var agent = CaptureDxgi.PrendreZones(plein, _zones);
        var facteurX = (double)l / zone.Largeur;
        var facteurY = (double)h / zone.Hauteur;
        var maintenant = fleche && curseur.Item1 >= 0 ? curseur : ((double, double)?)null;
        foreach (var position in new[] { _flecheAvant, maintenant })
            if (position is { } p) _zones.Add(((int)(p.Item1 * plein.Largeur) - 4, (int)(p.Item2 * plein.Hauteur) - 4, 100, 100));
        _flecheAvant = maintenant;
        if (!agent) return null;
        var colonnes = (l + EcranTuiles.Cote - 1) / EcranTuiles.Cote;
        var lignes = (h + EcranTuiles.Cote - 1) / EcranTuiles.Cote;
        var tuiles = new HashSet<int>();
        var decalageX = zone.X - plein.X; var decalageY = zone.Y - plein.Y;
        foreach (var (x, y, largeur, hauteur) in _zones)
        {
            var ex = x - decalageX;
            var ey = y - decalageY;
            if (zone != plein && (ex >= zone.Largeur || ey >= zone.Hauteur || ex + largeur <= 0 || ey + hauteur <= 0)) continue;
            var colonneDebut = Math.Clamp((int)(ex * facteurX) / EcranTuiles.Cote, 0, colonnes - 1);
            var colonneFin = Math.Clamp((int)Math.Ceiling((ex + largeur) * facteurX - 1) / EcranTuiles.Cote, 0, colonnes - 1);
            var ligneDebut = Math.Clamp((int)(ey * facteurY) / EcranTuiles.Cote, 0, lignes - 1);
            var ligneFin = Math.Clamp((int)Math.Ceiling((ey + hauteur) * facteurY - 1) / EcranTuiles.Cote, 0, lignes - 1);
            for (int ligneAffichee = ligneDebut; ligneAffichee <= ligneFin; ligneAffichee++)
                for (int colonneAffichee = colonneDebut; colonneAffichee <= colonneFin; colonneAffichee++)
                    tuiles.Add(ligneAffichee * colonnes + colonneAffichee);
        }
        return [.. tuiles];
    }

    private Saisie? SaisirDansLaCarte(Requete r, Moniteurs.ZoneEcran plein, Moniteurs.ZoneEcran zone, int l, int h, Stopwatch chrono)
    {
        var reglage = (r.Ecran, r.LargeurMax, !Dessiner(r), zone);
        if (_reglageCarte != reglage)
        {
            _reglageCarte = reglage;
            _versionCarte = -1;
        }
        if (!CaptureDxgi.CapturerTexture(plein, Dessiner(r), ref _versionCarte, out var texture, out var inchangee, out var curseur))
            return null;
        var capture = chrono.ElapsedMilliseconds;
        _conversionAncienne?.Dispose();
        _conversionAncienne = null;
        try
        {
            if (_conversion is null || _conversion.Generation != CaptureDxgi.Generation || _conversion.Tailles != (zone.Largeur, zone.Hauteur, l, h))
            {
                _conversionAncienne = _conversion;
                _conversion = null;
                _conversion = new CaptureDxgi.ConversionNv12(zone.Largeur, zone.Hauteur, l, h);
                inchangee = false;
            }
            if (!inchangee) _textureCarte = (_textureCarte + 1) % 3;
            if (!inchangee && zone != plein) texture = CaptureDxgi.Recadrer(texture, zone.X - plein.X, zone.Y - plein.Y, zone.Largeur, zone.Hauteur);
            var sortie = inchangee ? _conversion.Texture(_textureCarte) : _conversion.Convertir(texture, _textureCarte);
            return new Saisie(null, sortie, inchangee, l, h, curseur, zone, capture, chrono.ElapsedMilliseconds - capture);
        }
        catch (InvalidOperationException e)
        {
            CarteRefuseeALaCapture(e.Message);
            return null;
        }
    }

    private bool _derniereParCarte;
    private int _textureCarte;
    private nint _textureCodee;
    private CaptureDxgi.ConversionNv12? _conversionAncienne;
    private volatile bool _pleineVoulue;

    private async Task<Saisie> NouvelleSaisieAsync(Requete r)
    {
        var suivante = _suivante;
        if (suivante is not null)
        {
            try { var ancienne = await suivante.ConfigureAwait(false); if (ancienne.Fleche.Png is { } png) _flecheAEnvoyer = (png, ancienne.Fleche.X, ancienne.Fleche.Y); }
            catch (Exception) { }
        }
        return await Task.Run(() => _saisir(r)).ConfigureAwait(false);
    }

    private Reponse AvecFleche(Reponse entete, Requete r, Saisie saisie)
    {
        if (!r.FlecheAPart) return entete;
        var image = _flecheAEnvoyer;
        var envoyee = (saisie.Fleche.Hwnd, saisie.Curseur);
        _flecheAEnvoyer = null;
        _flecheEnvoyee = envoyee;
        return entete with
        {
            FlecheId = (long)saisie.Fleche.Hwnd,
            FlecheImage = image?.Png,
            FlechePointeX = image?.X ?? 0,
            FlechePointeY = image?.Y ?? 0
        };
    }

    internal static List<int> TuilesDifferentes(byte[] avant, byte[] apres, int l, int h)
    {
        var pas = VideoH264.Aligner(l);
        const int taille = EcranTuiles.Cote;
        var colonnes = (l + taille - 1) / taille;
        var lignes = (h + taille - 1) / taille;
        var tuiles = new List<int>();
        for (int ligne = 0; ligne < lignes; ligne++)
            for (int colonne = 0; colonne < colonnes; colonne++)
            {
                var x = colonne * taille;
                var largeur = Math.Min(taille, l - x);
                for (int y = ligne * taille; y < Math.Min(h, (ligne + 1) * taille); y++)
                    if (!avant.AsSpan(y * pas + x, largeur).SequenceEqual(apres.AsSpan(y * pas + x, largeur)))
                    {
                        tuiles.Add(ligne * colonnes + colonne);
                        break;
                    }
            }
        return tuiles;
    }

    private void Noter(List<int>? tuiles, int l, int h)
    {
        var nombre = (l + EcranTuiles.Cote - 1) / EcranTuiles.Cote * ((h + EcranTuiles.Cote - 1) / EcranTuiles.Cote);
        if (_aAffiner.Length != nombre)
        {
            _aAffiner = new bool[nombre];
            _modifiees = new long[nombre];
            _envoiNet = new long[nombre];
            _instable = new long[nombre];
            tuiles = null;
        }
        var maintenant = Environment.TickCount64;
        if (tuiles is null)
        {
            _aPoser = null;
            Array.Fill(_aAffiner, true);
            Array.Fill(_modifiees, maintenant);
            return;
        }
        _aPoser?.UnionWith(tuiles);
        foreach (var i in tuiles)
        {
            _aAffiner[i] = true;
            _modifiees[i] = maintenant;
            if (tuiles.Count <= TuilesFrappe && (_envoiNet[i] > 0 && maintenant - _envoiNet[i] < RetourInstableMs || _instable[i] > maintenant))
                _instable[i] = maintenant + InstableMs;
        }
    }

    /// <summary>Les tuiles restées immobiles, recapturées en couleurs pleines aux dimensions codées.</summary>
    private async Task<EcranTuiles.Resultat?> AffinerAsync(Requete r, Saisie saisie, long immobilesDepuis)
    {
        var maintenant = Environment.TickCount64;
        bool APrendre(int i) => _aAffiner[i] && _modifiees[i] <= immobilesDepuis && !(_instable[i] > maintenant);
        if (!Enumerable.Range(0, _aAffiner.Length).Any(APrendre)) return null;
        var (zone, l, h) = (saisie.Zone, saisie.Largeur, saisie.Hauteur);
        var tuiles = new List<Tuile>(); var donnees = new MemoryStream();
        try
        {
            await Task.Run(() => BureauActif.Executer(() =>
            {
                if (_imageNette is null || _imageNette.Width != zone.Largeur || _imageNette.Height != zone.Hauteur)
                {
                    _imageNette?.Dispose();
                    _imageNette = new Bitmap(zone.Largeur, zone.Hauteur, PixelFormat.Format32bppRgb);
                }
                Moniteurs.CapturerDans(_imageNette, zone, !Dessiner(r), out _);
                if (_nette?.Length != l * h * 4) _nette = new byte[l * h * 4];
                var vue = _imageNette.LockBits(new(0, 0, zone.Largeur, zone.Hauteur), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                try
                {
                    if (l != zone.Largeur) VideoH264.Reduire(vue.Scan0, vue.Stride, zone.Largeur, zone.Hauteur, _nette, l, h);
                    else for (int ligne = 0; ligne < h; ligne++) Marshal.Copy(vue.Scan0 + (ligne * vue.Stride), _nette, ligne * l * 4, l * 4);
                }
                finally { _imageNette.UnlockBits(vue); }
                return true;
            })).ConfigureAwait(false);
            var pieces = (l + EcranTuiles.Cote - 1) / EcranTuiles.Cote;
            var pinnee = GCHandle.Alloc(_nette, GCHandleType.Pinned);
            try
            {
                for (int i = 0; i < _aAffiner.Length && donnees.Length < OctetsNettete; i++)
                    if (APrendre(i))
                    {
                        var x = (i % pieces) * EcranTuiles.Cote;
                        var y = (i / pieces) * EcranTuiles.Cote;
                        EcranTuiles.Ajouter(tuiles, donnees, pinnee.AddrOfPinnedObject(), l * 4, x, y, Math.Min(EcranTuiles.Cote, l - x), Math.Min(EcranTuiles.Cote, h - y), true, 0);
                        _aAffiner[i] = false; _envoiNet[i] = maintenant;
                    }
            }
            finally { pinnee.Free(); }
            return new(AvecFleche(new()
            {
                Ok = true, Largeur = saisie.Plein.Largeur, Hauteur = saisie.Plein.Hauteur,
                LargeurImage = l, HauteurImage = h, Vue = saisie.Vue, Tuiles = tuiles,
                Moniteurs = Moniteurs.Liste().Count,
                CurseurX = saisie.Curseur.Item1, CurseurY = saisie.Curseur.Item2, FormeCurseur = saisie.Forme,
                UacInvisible = EcranSecurise.Invisible
            }, r, saisie), donnees.ToArray());
        }
        finally { donnees.Dispose(); }
    }

    public void Dispose()
    {
        _suivante?.ContinueWith(_ =>
        {
            _image?.Dispose();
            _conversion?.Dispose();
            _conversionAncienne?.Dispose();
        }, TaskScheduler.Default);
        if (_suivante is null)
        {
            _image?.Dispose();
            _conversion?.Dispose();
            _conversionAncienne?.Dispose();
        }
        _imageNette?.Dispose();
        _codeur?.Dispose();
    }

    internal sealed record Saisie(byte[]? Nv12, nint Texture, bool Inchangee, int Largeur, int Hauteur, (double, double) Curseur, Moniteurs.ZoneEcran Zone, long Capture, long Conversion)
    {
        public Moniteurs.ZoneEcran Plein { get; init; } = Zone;
        public ZoneVue? Vue => Zone == Plein ? null : new ZoneVue(Zone.X - Plein.X, Zone.Y - Plein.Y, Zone.Largeur, Zone.Hauteur);
        public bool Couleurs444 { get; init; }
        public List<int>? Tuiles { get; init; }
        public string? Forme { get; } = Moniteurs.FormeCurseur();
        public (nint Hwnd, string? Png, int X, int Y) Fleche { get; init; }
    }
}
