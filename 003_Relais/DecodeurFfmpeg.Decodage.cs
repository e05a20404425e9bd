using System.Runtime.InteropServices;

namespace ElneRel.Relais;

// Le chargement de FFmpeg et le décodage d'un exemplaire en BGRA.
public sealed unsafe partial class DecodeurFfmpeg
{
    /// <summary>FFmpeg est-il là pour décoder ?</summary>
    public static bool Disponible => Fonctions.Value is not null;

    // libavcodec et libavutil de la même génération ; null si FFmpeg est absent.
    private static Ffmpeg? Charger()
    {
        string[] codec = OperatingSystem.IsWindows()
            ? ["avcodec-61.dll", "avcodec-60.dll", "avcodec-59.dll", "avcodec-58.dll"]
            : ["libavcodec.so.61", "libavcodec.so.60", "libavcodec.so.59", "libavcodec.so.58"];
        string[] util = OperatingSystem.IsWindows()
            ? ["avutil-59.dll", "avutil-58.dll", "avutil-57.dll", "avutil-56.dll"]
            : ["libavutil.so.59", "libavutil.so.58", "libavutil.so.57", "libavutil.so.56"];
        if (Ouvrir(codec) is not { } c || Ouvrir(util) is not { } u)
            return null;
        try
        {
            return new Ffmpeg
            {
                TrouverDecodeur = (delegate* unmanaged<int, nint>)NativeLibrary.GetExport(c, "avcodec_find_decoder"),
                Parcourir = (delegate* unmanaged<nint*, nint>)NativeLibrary.GetExport(c, "av_codec_iterate"),
                EstDecodeur = (delegate* unmanaged<nint, int>)NativeLibrary.GetExport(c, "av_codec_is_decoder"),
                AllouerContexte = (delegate* unmanaged<nint, nint>)NativeLibrary.GetExport(c, "avcodec_alloc_context3"),
                OuvrirContexte = (delegate* unmanaged<nint, nint, nint, int>)NativeLibrary.GetExport(c, "avcodec_open2"),
                LibererContexte = (delegate* unmanaged<nint*, void>)NativeLibrary.GetExport(c, "avcodec_free_context"),
                AllouerImage = (delegate* unmanaged<nint>)NativeLibrary.GetExport(u, "av_frame_alloc"),
                LibererImage = (delegate* unmanaged<nint*, void>)NativeLibrary.GetExport(u, "av_frame_free"),
                AllouerPaquet = (delegate* unmanaged<nint>)NativeLibrary.GetExport(c, "av_packet_alloc"),
                LibererPaquet = (delegate* unmanaged<nint*, void>)NativeLibrary.GetExport(c, "av_packet_free"),
                EnvoyerPaquet = (delegate* unmanaged<nint, nint, int>)NativeLibrary.GetExport(c, "avcodec_send_packet"),
                RecevoirImage = (delegate* unmanaged<nint, nint, int>)NativeLibrary.GetExport(c, "avcodec_receive_frame"),
            };
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Les noms des décodeurs FFmpeg de ce codec présents ici (AVCodec : nom à 0, identifiant à 20).</summary>
    internal static List<string> NomsDecodeurs(string codec)
    {
        var noms = new List<string>();
        if (Fonctions.Value is not { } f)
            return noms;
        var id = Identifiant(codec);
        nint etat = 0;
        for (var c = f.Parcourir(&etat); c != 0; c = f.Parcourir(&etat))
            if (f.EstDecodeur(c) != 0 && *(int*)(c + 20) == id)
                noms.Add(Marshal.PtrToStringUTF8(*(nint*)c) ?? "");
        return noms;
    }

    /// <summary>Le décodeur de ce codec, pour un flux codé à largeur × hauteur (alignées sur 16 ici).</summary>
    public static DecodeurFfmpeg Creer(int largeur, int hauteur, string codec)
    {
        var f = Fonctions.Value ?? throw new InvalidOperationException("video : FFmpeg absent (installer le paquet ffmpeg)");
        var decodeur = f.TrouverDecodeur(Identifiant(codec));
        if (decodeur == 0)
            throw new InvalidOperationException($"video : FFmpeg ne decode pas {VideoH264.Nom(codec)} ici");
        var d = new DecodeurFfmpeg(codec, VideoH264.Aligner(largeur), VideoH264.Aligner(hauteur));
        d._contexte = f.AllouerContexte(decodeur);
        if (d._contexte == 0 || f.OuvrirContexte(d._contexte, decodeur, 0) < 0)
        {
            d.Dispose();
            throw new InvalidOperationException($"video : ouverture du decodeur {VideoH264.Nom(codec)} refusee");
        }
        d._paquet = f.AllouerPaquet();
        d._image = f.AllouerImage();
        return d;
    }

    /// <summary>Décode un exemplaire et rend l'image largeur × hauteur en BGRA ; null tant que le
    /// décodeur n'a rien rendu. En 4:4:4, l'image décodée à double hauteur est remise en couleurs pleines.</summary>
    public byte[]? Decoder(byte[] donnees, int largeur, int hauteur, bool couleurs444, bool plageLimitee)
    {
        var f = Fonctions.Value!;
        var paquet = (Paquet*)_paquet;
        var rendue = false;
        fixed (byte* octets = donnees)
        {
            paquet->Donnees = (nint)octets;
            paquet->Taille = donnees.Length;
            var envoi = f.EnvoyerPaquet(_contexte, _paquet);
            paquet->Donnees = 0;
            paquet->Taille = 0;
            if (envoi < 0 && envoi != Encore)
                throw new InvalidOperationException($"video : exemplaire {VideoH264.Nom(Codec)} refuse ({envoi})");
        }
        // La dernière image rendue compte : les précédentes seraient déjà périmées.
        while (f.RecevoirImage(_contexte, _image) >= 0)
        {
            RemettreEnNv12((Image*)_image);
            rendue = true;
        }
        if (!rendue)
            return null;
        _rendue = 1 - _rendue;
        var bgra = _rendues[_rendue] is { } b && b.Length == largeur * hauteur * 4 ? b : _rendues[_rendue] = new byte[largeur * hauteur * 4];
        if (largeur > _pasNv12 || (couleurs444 ? 2 * hauteur : hauteur) > _hauteurNv12)
            throw new InvalidOperationException($"video : image {largeur}x{hauteur} plus grande que le flux ({_pasNv12}x{_hauteurNv12})");
        fixed (byte* nv12 = _nv12)
            VideoH264.Nv12VersBgra(nv12, _pasNv12, _hauteurNv12, bgra, largeur, hauteur, couleurs444, plageLimitee);
        return bgra;
    }

    public void Dispose()
    {
        if (Fonctions.Value is not { } f)
            return;
        fixed (nint* paquet = &_paquet) if (_paquet != 0) f.LibererPaquet(paquet);
        fixed (nint* image = &_image) if (_image != 0) f.LibererImage(image);
        fixed (nint* contexte = &_contexte) if (_contexte != 0) f.LibererContexte(contexte);
    }
}
