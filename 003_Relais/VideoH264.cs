namespace ElneRel.Relais;

/// <summary>
/// Les aides du flux vidéo : dimensions codées, conversions BGRA vers NV12 (et 4:4:4 logé dans
/// une image NV12 à double hauteur), réduction, et le choix du codec entre H.264 et les codecs
/// économes (HEVC, AV1).
/// </summary>
public static partial class VideoH264
{
    /// <summary>Les codecs économes, qui demandent moins de débit qu'H.264 ; par préférence.</summary>
    public static readonly IReadOnlyList<string> Economes = ["hevc", "av1"];

    /// <summary>Les données sont-elles une vidéo (et non des images) ?</summary>
    public static bool EstVideo(string? codec) => codec is "h264" or "hevc" or "av1";

    /// <summary>Le nom d'un codec tel qu'on l'affiche.</summary>
    public static string Nom(string? codec) => codec switch
    {
        "h264" => "H.264",
        "hevc" => "HEVC",
        "av1" => "AV1",
        _ => codec ?? "",
    };

    /// <summary>Une dimension codée : multiple de 16 (le macrobloc).</summary>
    public static int Aligner(int n) => (n + 15) & ~15;

    /// <summary>La hauteur codée d'une image 4:4:4 (décodée à double hauteur) : la luminance en haut,
    /// le bleu en dessous, le rouge dans le plan de chrominance.</summary>
    public static int Hauteur444(int hauteur) => Aligner(2 * hauteur);

    /// <summary>Le codec à ouvrir parmi ceux que le pair sait lire : le premier économe qu'il demande,
    /// ni en panne ni refusé par ce PC ; H.264 sinon.</summary>
    public static string Choisir(string? demandes, IReadOnlySet<string> enPanne, Func<string, bool> codable)
    {
        foreach (var codec in (demandes ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (Economes.Contains(codec) && !enPanne.Contains(codec) && codable(codec))
                return codec;
        return "h264";
    }

    // BT.601, plage limitée (16-235), en virgule fixe sur 8 bits.
    private static byte Luma(int r, int g, int b) => (byte)((66 * r + 129 * g + 25 * b + 128 >> 8) + 16);
    private static byte Bleu(int r, int g, int b) => (byte)((-38 * r - 74 * g + 112 * b + 128 >> 8) + 128);
    private static byte Rouge(int r, int g, int b) => (byte)((112 * r - 94 * g - 18 * b + 128 >> 8) + 128);

    /// <summary>BGRA (pas en octets) vers NV12 de largeurCodee × hauteurCodee ; le surplus reste noir.
    /// La chrominance est la moyenne de chaque carré 2×2.</summary>
    public static unsafe void BgraVersNv12(nint bgra, int pas, int l, int h, byte[] nv12, int largeurCodee, int hauteurCodee)
    {
        nv12.AsSpan(0, largeurCodee * hauteurCodee).Fill(16);
        nv12.AsSpan(largeurCodee * hauteurCodee, largeurCodee * hauteurCodee / 2).Fill(128);
        var source = (byte*)bgra;
        for (var y = 0; y < h; y++)
        {
            var ligne = source + (long)y * pas;
            for (var x = 0; x < l; x++)
                nv12[y * largeurCodee + x] = Luma(ligne[x * 4 + 2], ligne[x * 4 + 1], ligne[x * 4]);
        }
        var chroma = largeurCodee * hauteurCodee;
        for (var y = 0; y < h; y += 2)
        {
            var y2 = Math.Min(y + 1, h - 1);
            for (var x = 0; x < l; x += 2)
            {
                var x2 = Math.Min(x + 1, l - 1);
                byte* a = source + (long)y * pas + x * 4, b = source + (long)y * pas + x2 * 4,
                      c = source + (long)y2 * pas + x * 4, d = source + (long)y2 * pas + x2 * 4;
                int r = (a[2] + b[2] + c[2] + d[2] + 2) >> 2, g = (a[1] + b[1] + c[1] + d[1] + 2) >> 2, bl = (a[0] + b[0] + c[0] + d[0] + 2) >> 2;
                var o = chroma + y / 2 * largeurCodee + x;
                nv12[o] = Bleu(r, g, bl);
                nv12[o + 1] = Rouge(r, g, bl);
            }
        }
    }

    /// <summary>BGRA vers 4:4:4 dans une image NV12 de hauteur <see cref="Hauteur444"/> : la luminance
    /// sur les h premières lignes du plan Y, le bleu pleine définition sur les h suivantes, le rouge
    /// pleine définition octet pour octet dans le plan de chrominance.</summary>
    public static unsafe void BgraVers444(nint bgra, int pas, int l, int h, byte[] nv12, int largeurCodee, int hauteurCodee)
    {
        nv12.AsSpan(0, largeurCodee * h).Fill(16);
        nv12.AsSpan(largeurCodee * h, largeurCodee * hauteurCodee * 3 / 2 - largeurCodee * h).Fill(128);
        var source = (byte*)bgra;
        int basse = largeurCodee * h, chroma = largeurCodee * hauteurCodee;
        for (var y = 0; y < h; y++)
        {
            var ligne = source + (long)y * pas;
            for (var x = 0; x < l; x++)
            {
                int r = ligne[x * 4 + 2], g = ligne[x * 4 + 1], b = ligne[x * 4];
                var o = y * largeurCodee + x;
                nv12[o] = Luma(r, g, b);
                nv12[basse + o] = Bleu(r, g, b);
                nv12[chroma + o] = Rouge(r, g, b);
            }
        }
    }

    /// <summary>Réduit une image BGRA (pas en octets) à l × h par moyenne des pixels couverts.</summary>
    public static unsafe void Reduire(nint source, int pas, int largeur, int hauteur, byte[] dest, int l, int h)
    {
        var s = (byte*)source;
        for (var y = 0; y < h; y++)
        {
            int y0 = (int)((long)y * hauteur / h), y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * hauteur / h));
            for (var x = 0; x < l; x++)
            {
                int x0 = (int)((long)x * largeur / l), x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * largeur / l));
                int b = 0, g = 0, r = 0, a = 0, n = (y1 - y0) * (x1 - x0);
                for (var yy = y0; yy < y1; yy++)
                {
                    var p = s + (long)yy * pas + x0 * 4;
                    for (var xx = x0; xx < x1; xx++, p += 4) { b += p[0]; g += p[1]; r += p[2]; a += p[3]; }
                }
                var o = (y * l + x) * 4;
                dest[o] = (byte)(b / n); dest[o + 1] = (byte)(g / n); dest[o + 2] = (byte)(r / n); dest[o + 3] = (byte)(a / n);
            }
        }
    }
}
