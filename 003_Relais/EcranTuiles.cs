namespace ElneRel.Relais;

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ElneRel.Protocole;
using Image = System.Drawing.Image;

/// <summary>Tuiles encodées comme des images, seules les tuiles modifiées sont envoyées.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class EcranTuiles
{
    public const int Cote = 128;

    /// <summary>Les tuiles inchangées depuis cette durée sont reprises en PNG.</summary>
    private static readonly TimeSpan DelaiAffinage = TimeSpan.FromMilliseconds(500);

    /// <summary>Nombre maximal de tuiles reprises en PNG par image.</summary>
    private const int AffinagesParImage = 24;

    /// <summary>Au-delà, c'est une image entière qu'il faudra de toute façon, autant l'envoyer d'un bloc et mieux compressée.</summary>
    private const double PartEntiere = 0.4;

    /// <summary>Pixels de la capture précédente, pour la comparaison des tuiles.</summary>
    private byte[]? _precedente;
    private int _largeur, _hauteur;
    private int _moniteur = -1;
    private Moniteurs.ZoneEcran _zone;

    /// <summary>Quand chaque tuile a été envoyée en JPEG, pour la reprendre en PNG une fois qu'elle ne bouge plus.</summary>
    private long[] _flou = [];

    /// <summary>Capture l'écran et renvoie les tuiles modifiées depuis la dernière fois.</summary>
    public Resultat? Capturer(Requete r)
    {
        var qualite = r.Qualite is > 0 and <= 100 ? r.Qualite : 75;
        var zone = Moniteurs.Zone(r.Ecran);

        // La vue est bornée à l'écran, puis traduite en zone à capturer.
        var vue = VueEcran.Borner(r.Vue, zone.Largeur, zone.Hauteur);
        var dans = Moniteurs.Dans(zone, vue);

        // Capture et position du curseur sont retournées ensemble pour rester cohérentes.
        using var image = Moniteurs.Capturer(dans, r.LargeurMax, out var curseur, r.SansCurseur);
        var (largeur, hauteur) = (image.Width, image.Height);
        var pas = largeur * 4;
        var nouveau = new byte[pas * hauteur];
        var donnees = image.LockBits(new Rectangle(0, 0, largeur, hauteur), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < hauteur; y++)
            {
                Marshal.Copy(donnees.Scan0 + y * donnees.Stride, nouveau, y * pas, pas);
            }
        }
        finally
        {
            image.UnlockBits(donnees);
        }

        var colonnes = (largeur + Cote - 1) / Cote;
        var lignes = (hauteur + Cote - 1) / Cote;

        // Un changement de taille, de zone ou de moniteur rend la comparaison sans objet,
        // de même qu'une demande d'image complète : on envoie alors toutes les tuiles.
        var complete = _precedente == null
            || largeur != _largeur || hauteur != _hauteur || r.Ecran != _moniteur
            || r.Op == "ecran-complet"
            || dans != _zone;
        if (complete)
        {
            _flou = new long[colonnes * lignes];
        }

        var instant = Environment.TickCount64;
        var envoyer = new List<int>();
        var affiner = new List<int>();

        for (var index = 0; index < colonnes * lignes; index++)
        {
            if (complete || Differente(nouveau, _precedente!, pas, index % colonnes, index / colonnes, largeur, hauteur))
            {
                envoyer.Add(index);
            }
            else if (_flou[index] != 0 && instant - _flou[index] >= DelaiAffinage.TotalMilliseconds
                && affiner.Count < AffinagesParImage && r.Format != "tuiles-rapide")
            {
                // Inchangée depuis un moment après un envoi en JPEG : on la reprend en PNG,
                // sauf quand le format rapide est demandé.
                affiner.Add(index);
            }
        }

        var tuiles = new List<Tuile>();
        using var donnees2 = new MemoryStream();
        var epingle = GCHandle.Alloc(nouveau, GCHandleType.Pinned);
        try
        {
            var ptr = epingle.AddrOfPinnedObject();

            // Si une grande part a changé, une seule tuile de la taille de l'image est envoyée.
            if (envoyer.Count > PartEntiere * colonnes * lignes)
            {
                Ajouter(tuiles, donnees2, ptr, pas, 0, 0, largeur, hauteur, png: false, qualite);
                foreach (var index in envoyer)
                {
                    _flou[index] = instant;
                }
                envoyer.Clear();
            }

            foreach (var index in envoyer)
            {
            var (x, y, l, h) = Rectangle(index, colonnes, largeur, hauteur);
            Ajouter(tuiles, donnees2, ptr, pas, x, y, l, h, png: false, qualite);
            _flou[index] = instant;
            }

            foreach (var index in affiner)
            {
                var (x, y, l, h) = Rectangle(index, colonnes, largeur, hauteur);
                Ajouter(tuiles, donnees2, ptr, pas, x, y, l, h, png: true, qualite);
                _flou[index] = 0;   // Inutile d'y revenir tant que rien ne bouge.
            }
        }
        finally
        {
            epingle.Free();
        }

        _precedente = nouveau;
        _largeur = largeur;
        _hauteur = hauteur;
        _moniteur = r.Ecran;
        _zone = dans;

        // La position du curseur est ramenée de l'image capturée aux coordonnées de l'écran.
        var (curseurX, curseurY) = VueEcran.VersEcran(curseur, vue, zone.Largeur, zone.Hauteur);
        var entete = new Reponse
        {
            Ok = true,
            Largeur = zone.Largeur,
            Hauteur = zone.Hauteur,
            LargeurImage = largeur,
            HauteurImage = hauteur,
            Vue = vue,
            Complete = complete,
            Tuiles = tuiles,
            Moniteurs = Moniteurs.Liste().Count,
            CurseurX = curseurX,
            CurseurY = curseurY,
            // Le miroir dessine le curseur lui-même : la forme l'accompagne, capturée au même rythme.
            FormeCurseur = Moniteurs.FormeCurseur(),
            UacInvisible = EcranSecurise.Invisible,
        };
        return new Resultat(entete, donnees2.ToArray());
    }

    private static (int x, int y, int largeur, int hauteur) Rectangle(int i, int colonnes, int l, int h)
    {
        var x = i % colonnes * Cote;
        var y = i / colonnes * Cote;
        return (x, y, Math.Min(Cote, l - x), Math.Min(Cote, h - y));
    }

    /// <summary>Cette tuile diffère-t-elle de la précédente ?</summary>
    private static bool Differente(byte[] a, byte[] b, int pas, int colonne, int ligne, int l, int h)
    {
        var x = colonne * Cote;
        var y = ligne * Cote;
        var largeur = Math.Min(Cote, l - x) * 4;
        for (var d = y; d < Math.Min(y + Cote, h); d++)
        {
            var debut = d * pas + x * 4;
            if (!a.AsSpan(debut, largeur).SequenceEqual(b.AsSpan(debut, largeur)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Écrit une tuile à la volée, telle qu'elle est dans la capture, sans copier d'abord.</summary>
    /// <remarks>
    /// Le pas étant celui de l'image entière, la tuile ne prend que ses propres lignes.
    /// On n'a donc pas besoin de la recopier dans un tableau à elle.
    /// </remarks>
    internal static void Ajouter(List<Tuile> tuiles, MemoryStream donnees, nint base_, int pas, int x, int y, int l, int h, bool png, int qualite)
    {
        using var image = new Bitmap(l, h, pas, PixelFormat.Format32bppArgb, base_ + y * pas + x * 4);
        var debut = donnees.Position;
        if (png)
        {
            image.Save(donnees, ImageFormat.Png);
        }
        else
        {
            using var reglages = new EncoderParameters(1);
            reglages.Param[0] = new EncoderParameter(Encoder.Quality, (long)qualite);
            image.Save(donnees, Moniteurs.CodecJpeg, reglages);
        }
        tuiles.Add(new Tuile(x, y, l, h, (int)(donnees.Position - debut), png));
    }

    /// <summary>Résultat d'une capture : l'en-tête et les données brutes des tuiles modifiées.</summary>
    public sealed record Resultat(Reponse Entete, byte[] Donnees);
}
