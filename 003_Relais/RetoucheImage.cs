using System.Drawing;
using System.Drawing.Imaging;

namespace ElneRel.Relais;

/// <summary>Prépare une capture avant de la remonter : rogne l'écran à la zone
/// choisie, ramène éventuellement en niveaux de gris et encode en JPEG (avec une
/// qualité donnée) ou en PNG.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")] // System.Drawing, Windows seul
public static class RetoucheImage
{
    /// <summary>Comprend "x,y,largeur,hauteur" : un rectangle dans les pixels de
    /// l'écran source, vide ou mal formé = pas de rognage.</summary>
    public static Rectangle? Zone(string? texte)
    {
        var morceaux = texte?.Split(',', StringSplitOptions.TrimEntries);
        if (morceaux?.Length != 4
            || !int.TryParse(morceaux[0], out var x) || !int.TryParse(morceaux[1], out var y)
            || !int.TryParse(morceaux[2], out var w) || !int.TryParse(morceaux[3], out var h)
            || w <= 0 || h <= 0)
            return null;
        return new Rectangle(x, y, w, h);
    }

    /// <summary>Renvoie (image encodée, largeur, hauteur, zone effective) — le
    /// client a besoin des points de départ pour replacer un curseur sur une image
    /// rognée. La zone est restreinte aux bords de l'image : si elle n'en recouvre
    /// rien, c'est une erreur.</summary>
    public static (byte[] octets, int largeur, int hauteur, Rectangle zoneEffective) Retoucher(
        byte[] image, Rectangle? zone, bool gris, int? qualite)
    {
        using var source = new Bitmap(new MemoryStream(image));
        var contenu = zone ?? new Rectangle(0, 0, source.Width, source.Height);
        var rognee = Rectangle.Intersect(contenu, new Rectangle(0, 0, source.Width, source.Height));
        if (rognee.Width <= 0 || rognee.Height <= 0)
            throw new ArgumentException(
                $"zone hors de l'image ({source.Width}x{source.Height})");
        using var coupee = new Bitmap(rognee.Width, rognee.Height, PixelFormat.Format24bppRgb);
        using (var graphique = Graphics.FromImage(coupee))
        {
            using var attributs = new ImageAttributes();
            if (gris)
                attributs.SetColorMatrix(new ColorMatrix(
                [
                    [0.299f, 0.299f, 0.299f, 0, 0],
                    [0.587f, 0.587f, 0.587f, 0, 0],
                    [0.114f, 0.114f, 0.114f, 0, 0],
                    [0, 0, 0, 1, 0],
                    [0, 0, 0, 0, 1],
                ]));
            graphique.DrawImage(source,
                new Rectangle(0, 0, rognee.Width, rognee.Height),
                rognee.X, rognee.Y, rognee.Width, rognee.Height,
                GraphicsUnit.Pixel, attributs);
        }
        using var sortie = new MemoryStream();
        if (qualite is { } q)
        {
            var encodeur = ImageCodecInfo.GetImageEncoders()
                .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var parametres = new EncoderParameters(1);
            parametres.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(q, 10, 100));
            coupee.Save(sortie, encodeur, parametres);
        }
        else
            coupee.Save(sortie, ImageFormat.Png);
        return (sortie.ToArray(), rognee.Width, rognee.Height, rognee);
    }
}
