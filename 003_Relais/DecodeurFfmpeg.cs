using System.Runtime.InteropServices;

namespace ElneRel.Relais;

/// <summary>
/// Le décodeur vidéo pour Linux. Windows décode par Media Foundation,
/// qui est un composant système ; Linux n'en a pas, alors on charge FFmpeg
/// (libavcodec et libavutil) à l'exécution.
///
/// L'image revient en NV12, le format même que Media Foundation rend : le
/// rendu n'apprend rien qu'il ne sait déjà. Le code de retour de
/// receive_frame (EAGAIN) est AVERROR(EAGAIN) sur Linux.
/// </summary>
public sealed partial class DecodeurFfmpeg : IDecodeurVideo, IDisposable
{
    // Le début d'AVFrame, avec les décalages d'un espace d'adressage à 64 bits :
    // data[0..2], linesize[0..2], width, height et format.
    [StructLayout(LayoutKind.Explicit)]
    private struct Image
    {
        [FieldOffset(0)]  public nint Donnees0;
        [FieldOffset(8)]  public nint Donnees1;
        [FieldOffset(16)] public nint Donnees2;
        [FieldOffset(64)]  public int Pas0;
        [FieldOffset(68)]  public int Pas1;
        [FieldOffset(72)]  public int Pas2;
        [FieldOffset(104)] public int Largeur;
        [FieldOffset(108)] public int Hauteur;
        [FieldOffset(116)] public int Format;
    }
    // Le début d'AVPacket : données à 24, taille à 32.
    [StructLayout(LayoutKind.Sequential)]
    private struct Paquet
    {
        public nint Tampon;
        public long Pts;
        public long Dts;
        public nint Donnees;
        public int Taille;
    }

    private sealed unsafe class Ffmpeg
    {
        public required delegate* unmanaged<int, nint> TrouverDecodeur;
        public required delegate* unmanaged<nint*, nint> Parcourir;
        public required delegate* unmanaged<nint, int> EstDecodeur;
        public required delegate* unmanaged<nint, nint> AllouerContexte;
        public required delegate* unmanaged<nint, nint, nint, int> OuvrirContexte;
        public required delegate* unmanaged<nint*, void> LibererContexte;
        public required delegate* unmanaged<nint> AllouerImage;
        public required delegate* unmanaged<nint*, void> LibererImage;
        public required delegate* unmanaged<nint> AllouerPaquet;
        public required delegate* unmanaged<nint*, void> LibererPaquet;
        public required delegate* unmanaged<nint, nint, int> EnvoyerPaquet;
        public required delegate* unmanaged<nint, nint, int> RecevoirImage;
    }

    private nint _contexte;
    private nint _paquet;
    private nint _image;
    private readonly byte[][] _rendues = new byte[2][];
    private byte[]? _nv12;
    private int _rendue;
    private int _pasNv12;
    private int _hauteurNv12;

    private const int Encore = -11; // AVERROR(EAGAIN) sur Linux.

    public string Codec { get; }

    public int Largeur { get; }

    public int Hauteur { get; }

    private DecodeurFfmpeg(string codec, int largeur, int hauteur)
    {
        Codec = codec;
        Largeur = largeur;
        Hauteur = hauteur;
    }

    private static int Identifiant(string codec) => codec switch
    {
        "hevc" => 173,
        "av1" => 226,
        _ => 27,
    };

    private unsafe void RemettreEnNv12(Image* image)
    {
        var largeur = image->Largeur;
        var hauteur = image->Hauteur;
        if (_nv12?.Length != largeur * hauteur * 3 / 2)
        {
            _nv12 = new byte[largeur * hauteur * 3 / 2];
        }
        (var pas, var hauteurPrevue) = (largeur, hauteur);
        _pasNv12 = pas;
        _hauteurNv12 = hauteurPrevue;
        fixed (byte* nv12 = _nv12)
        {
            var luma = (byte*)image->Donnees0;
            var chroma = nv12 + largeur * hauteur;
            for (var ligne = 0; ligne < hauteur; ligne++)
            {
                new ReadOnlySpan<byte>((void*)(luma + ligne * image->Pas0), largeur)
                    .CopyTo(new Span<byte>((void*)(nv12 + ligne * largeur), largeur));
            }
            switch (image->Format)
            {
                case 23: // NV12 : la chroma est déjà entrelacée.
                    for (var ligne = 0; ligne < hauteur / 2; ligne++)
                    {
                        new ReadOnlySpan<byte>((void*)((byte*)image->Donnees1 + ligne * image->Pas1), largeur)
                            .CopyTo(new Span<byte>((void*)(chroma + ligne * largeur), largeur));
                    }
                    break;
                case 0 or 12: // YUV420P et YUVJ420P
                    // Les plans U et V, entrelacés dans la moitié chroma du NV12.
                    for (var ligne = 0; ligne < hauteur / 2; ligne++)
                    {
                        var u = (byte*)image->Donnees1 + ligne * image->Pas1;
                        var v = (byte*)image->Donnees2 + ligne * image->Pas2;
                        var brins = chroma + ligne * largeur;
                        for (var pixel = 0; pixel < largeur / 2; pixel++)
                        {
                            brins[2 * pixel] = u[pixel];
                            brins[2 * pixel + 1] = v[pixel];
                        }
                    }
                    break;
                default:
                    throw new InvalidOperationException($"video : format d'image FFmpeg inattendu ({image->Format})");
            }
        }
    }

    /// <summary>Les codecs économes que FFmpeg sait décoder ici ; aucun sans FFmpeg.</summary>
    public static IReadOnlyList<string> Decodables => DecodablesIci.Value;

    private static nint? Ouvrir(string[] noms)
    {
        foreach (var nom in noms)
        {
            if (NativeLibrary.TryLoad(nom, out var bibliotheque))
                return bibliotheque;
        }

        return null;
    }

    private static readonly Lazy<Ffmpeg?> Fonctions = new(Charger);
    private static readonly Lazy<List<string>> DecodablesIci = new(() => Fonctions.Value == null ? [] : VideoH264.Economes.Where(nom => Encodage.Codec.DecodableAvec(nom, "mediacodec")).ToList());
}
