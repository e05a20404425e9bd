using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ElneRel.Relais;

/// <summary>
/// Les moniteurs de Windows et leur capture par GDI : le principal en premier puis de gauche à
/// droite, le curseur dessiné par-dessus l'image ou envoyé à part.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Moniteurs
{
    /// <summary>Un rectangle du bureau virtuel.</summary>
    public sealed record ZoneEcran(int X, int Y, int Largeur, int Hauteur);

    /// <summary>Le codeur JPEG de GDI+, pour les tuiles.</summary>
    public static ImageCodecInfo CodecJpeg { get; } = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>Les moniteurs, le principal en premier puis de gauche à droite.</summary>
    public static List<ZoneEcran> Liste()
    {
        var liste = new List<(ZoneEcran Zone, bool Principal)>();
        EnumDisplayMonitors(0, 0, (moniteur, _, _, _) =>
        {
            var info = new InfoMoniteur { Taille = Marshal.SizeOf<InfoMoniteur>() };
            if (GetMonitorInfoW(moniteur, ref info))
                liste.Add((new ZoneEcran(info.Gauche, info.Haut, info.Droite - info.Gauche, info.Bas - info.Haut), (info.Drapeaux & 1) != 0));
            return true;
        }, 0);
        return liste.OrderByDescending(m => m.Principal).ThenBy(m => m.Zone.X).Select(m => m.Zone).ToList();
    }

    /// <summary>Le moniteur numéro <paramref name="ecran"/> (1 = principal) ; 0 ou inconnu : le bureau virtuel entier.</summary>
    public static ZoneEcran Zone(int ecran)
    {
        var liste = Liste();
        if (ecran >= 1 && ecran <= liste.Count)
            return liste[ecran - 1];
        return new ZoneEcran(GetSystemMetrics(76), GetSystemMetrics(77), GetSystemMetrics(78), GetSystemMetrics(79));
    }

    /// <summary>La partie de la zone que montre la vue (déjà bornée) ; la zone entière sans vue.</summary>
    public static ZoneEcran Dans(ZoneEcran zone, ZoneVue? vue)
        => vue is null ? zone : new ZoneEcran(zone.X + vue.X, zone.Y + vue.Y, vue.L, vue.H);

    /// <summary>Capture la zone, réduite à la largeur voulue ; le curseur en fraction de la zone.</summary>
    public static Bitmap Capturer(ZoneEcran zone, int largeurMax, out (double X, double Y) curseur, bool sansCurseur)
    {
        var image = new Bitmap(zone.Largeur, zone.Hauteur, PixelFormat.Format32bppArgb);
        curseur = CapturerDans(image, zone, sansCurseur, out _);
        if (largeurMax <= 0 || zone.Largeur <= largeurMax)
            return image;
        var hauteur = (int)Math.Round((double)zone.Hauteur * largeurMax / zone.Largeur);
        var reduite = new Bitmap(largeurMax, hauteur, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(reduite))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.DrawImage(image, 0, 0, largeurMax, hauteur);
        }
        image.Dispose();
        return reduite;
    }

    /// <summary>Capture la zone dans l'image donnée ; GDI ne sait pas si l'écran a changé
    /// (<paramref name="inchangee"/> reste faux). Le curseur revient en fraction de la zone.</summary>
    public static (double X, double Y) CapturerDans(Bitmap image, ZoneEcran zone, bool sansCurseur, out bool inchangee)
    {
        inchangee = false;
        using var g = Graphics.FromImage(image);
        g.CopyFromScreen(zone.X, zone.Y, 0, 0, new Size(zone.Largeur, zone.Hauteur), CopyPixelOperation.SourceCopy);
        var info = new InfoCurseur { Taille = Marshal.SizeOf<InfoCurseur>() };
        if (!GetCursorInfo(ref info) || (info.Drapeaux & 1) == 0)
            return (-1, -1);
        double x = (double)(info.X - zone.X) / zone.Largeur, y = (double)(info.Y - zone.Y) / zone.Hauteur;
        if (x is < 0 or > 1 || y is < 0 or > 1)
            return (-1, -1);
        if (!sansCurseur && GetIconInfo(info.Curseur, out var icone))
        {
            Liberer(icone);
            var hdc = g.GetHdc();
            try { DrawIconEx(hdc, info.X - zone.X - icone.PointeX, info.Y - zone.Y - icone.PointeY, info.Curseur, 0, 0, 0, 0, 3); }
            finally { g.ReleaseHdc(hdc); }
        }
        return (x, y);
    }

    /// <summary>Le nom standard de la forme du curseur (celui d'EcranX11), null si elle n'est pas standard.</summary>
    public static string? FormeCurseur()
    {
        var info = new InfoCurseur { Taille = Marshal.SizeOf<InfoCurseur>() };
        if (!GetCursorInfo(ref info) || info.Curseur == 0)
            return null;
        foreach (var (id, nom) in Formes)
            if (LoadCursorW(0, id) == info.Curseur)
                return nom;
        return null;
    }

    private static readonly (nint Id, string Nom)[] Formes =
    [
        (32513, "texte"), (32649, "main"), (32514, "attente"), (32650, "attente-fleche"), (32515, "croix"),
        (32642, "redim-nwse"), (32643, "redim-nesw"), (32644, "redim-we"), (32645, "redim-ns"),
        (32646, "redim-tout"), (32648, "interdit"), (32651, "aide"),
    ];

    /// <summary>Le curseur envoyé à part : son identifiant, et son image en PNG (base64) avec la
    /// pointe seulement s'il a changé depuis <paramref name="connue"/>.</summary>
    public static (nint Hwnd, string? Png, int X, int Y) Fleche(nint connue)
    {
        var info = new InfoCurseur { Taille = Marshal.SizeOf<InfoCurseur>() };
        if (!GetCursorInfo(ref info) || info.Curseur == 0)
            return (0, null, 0, 0);
        if (info.Curseur == connue || !GetIconInfo(info.Curseur, out var icone))
            return (info.Curseur, null, 0, 0);
        Liberer(icone);
        using var image = new Bitmap(GetSystemMetrics(13), GetSystemMetrics(14), PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(image))
        {
            g.Clear(Color.Transparent);
            var hdc = g.GetHdc();
            try { DrawIconEx(hdc, 0, 0, info.Curseur, 0, 0, 0, 0, 3); }
            finally { g.ReleaseHdc(hdc); }
        }
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        return (info.Curseur, Convert.ToBase64String(png.ToArray()), icone.PointeX, icone.PointeY);
    }

    private static void Liberer(InfoIcone icone)
    {
        if (icone.Masque != 0) DeleteObject(icone.Masque);
        if (icone.Couleur != 0) DeleteObject(icone.Couleur);
    }

    private delegate bool RappelMoniteur(nint moniteur, nint hdc, nint rectangle, nint donnee);

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoMoniteur
    {
        public int Taille;
        public int Gauche, Haut, Droite, Bas;
        public int TravailGauche, TravailHaut, TravailDroite, TravailBas;
        public int Drapeaux;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoCurseur
    {
        public int Taille;
        public int Drapeaux;
        public nint Curseur;
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoIcone
    {
        public int EstIcone;
        public int PointeX, PointeY;
        public nint Masque, Couleur;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint rectangle, RappelMoniteur rappel, nint donnee);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfoW(nint moniteur, ref InfoMoniteur info);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int indice);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref InfoCurseur info);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint icone, out InfoIcone info);

    [DllImport("user32.dll")]
    private static extern nint LoadCursorW(nint instance, nint nom);

    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(nint hdc, int x, int y, nint icone, int l, int h, int pas, nint pinceau, int drapeaux);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint objet);
}
