using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ElneRel.Relais;

// Le chargement de FFmpeg et le codage d'une image.
public sealed unsafe partial class CodeurFfmpeg
{
    private const int FormatNv12 = 23, FormatYuv420p = 0, TypeI = 1, ChercherDansEnfants = 1;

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
                TrouverCodeur = (delegate* unmanaged<byte*, nint>)NativeLibrary.GetExport(c, "avcodec_find_encoder_by_name"),
                AllouerContexte = (delegate* unmanaged<nint, nint>)NativeLibrary.GetExport(c, "avcodec_alloc_context3"),
                OuvrirContexte = (delegate* unmanaged<nint, nint, nint, int>)NativeLibrary.GetExport(c, "avcodec_open2"),
                LibererContexte = (delegate* unmanaged<nint*, void>)NativeLibrary.GetExport(c, "avcodec_free_context"),
                AllouerImage = (delegate* unmanaged<nint>)NativeLibrary.GetExport(u, "av_frame_alloc"),
                TamponImage = (delegate* unmanaged<nint, int, int>)NativeLibrary.GetExport(u, "av_frame_get_buffer"),
                RendreModifiable = (delegate* unmanaged<nint, int>)NativeLibrary.GetExport(u, "av_frame_make_writable"),
                LibererImage = (delegate* unmanaged<nint*, void>)NativeLibrary.GetExport(u, "av_frame_free"),
                AllouerPaquet = (delegate* unmanaged<nint>)NativeLibrary.GetExport(c, "av_packet_alloc"),
                ViderPaquet = (delegate* unmanaged<nint, void>)NativeLibrary.GetExport(c, "av_packet_unref"),
                LibererPaquet = (delegate* unmanaged<nint*, void>)NativeLibrary.GetExport(c, "av_packet_free"),
                EnvoyerImage = (delegate* unmanaged<nint, nint, int>)NativeLibrary.GetExport(c, "avcodec_send_frame"),
                RecevoirPaquet = (delegate* unmanaged<nint, nint, int>)NativeLibrary.GetExport(c, "avcodec_receive_packet"),
                Regler = (delegate* unmanaged<nint, byte*, byte*, int, int>)NativeLibrary.GetExport(u, "av_opt_set"),
            };
        }
        catch (EntryPointNotFoundException e)
        {
            Raison = "FFmpeg incomplet : " + e.Message;
            return null;
        }
    }

    // Le codeur FFmpeg de ce nom, 0 s'il n'est pas compilé dans cette bibliothèque.
    private static nint Trouver(Ffmpeg f, string nom)
    {
        fixed (byte* n = System.Text.Encoding.ASCII.GetBytes(nom + "\0"))
            return f.TrouverCodeur(n);
    }

    // Une option du contexte ou du codeur lui-même ; le code d'erreur de FFmpeg, 0 si elle est prise.
    private static int Regler(Ffmpeg f, nint contexte, string nom, string valeur)
    {
        fixed (byte* n = System.Text.Encoding.ASCII.GetBytes(nom + "\0"))
        fixed (byte* v = System.Text.Encoding.ASCII.GetBytes(valeur + "\0"))
            return f.Regler(contexte, n, v, ChercherDansEnfants);
    }

    // Ouvre le codeur avec ses réglages ; la raison du refus, null quand il est prêt.
    private string? Ouvrir(Ffmpeg f, nint codeur)
    {
        _contexte = f.AllouerContexte(codeur);
        if (_contexte == 0)
            return "contexte refuse";
        // Une option inconnue de cette version de FFmpeg n'empêche pas d'ouvrir.
        foreach (var (nom, valeur) in Reglages())
            Regler(f, _contexte, nom, valeur);
        if (f.OuvrirContexte(_contexte, codeur, 0) is var ouverture and < 0)
            return $"ouverture refusee ({ouverture})";
        _image = f.AllouerImage();
        _paquet = f.AllouerPaquet();
        if (_image == 0 || _paquet == 0)
            return "memoire refusee";
        var image = (Image*)_image;
        image->Largeur = Largeur;
        image->Hauteur = Hauteur;
        image->Format = _nv12 ? FormatNv12 : FormatYuv420p;
        return f.TamponImage(_image, 0) is var tampon and < 0 ? $"image refusee ({tampon})" : null;
    }

    public byte[]? Coder(byte[] nv12, bool cle, out bool estCle)
    {
        var f = Fonctions.Value;
        estCle = false;
        if (f.RendreModifiable(_image) is var modifiable and < 0)
            throw new InvalidOperationException($"{Nom} : image occupee ({modifiable})");
        var image = (Image*)_image;
        fixed (byte* source = nv12)
        {
            for (var ligne = 0; ligne < Hauteur; ligne++)
                Buffer.MemoryCopy(source + ligne * Largeur, (byte*)image->Donnees0 + ligne * image->Pas0, Largeur, Largeur);
            var chroma = source + Largeur * Hauteur;
            for (var ligne = 0; ligne < Hauteur / 2; ligne++)
            {
                var brins = chroma + ligne * Largeur;
                if (_nv12)
                {
                    Buffer.MemoryCopy(brins, (byte*)image->Donnees1 + ligne * image->Pas1, Largeur, Largeur);
                    continue;
                }
                byte* u = (byte*)image->Donnees1 + ligne * image->Pas1, v = (byte*)image->Donnees2 + ligne * image->Pas2;
                for (var i = 0; i < Largeur / 2; i++)
                {
                    u[i] = brins[2 * i];
                    v[i] = brins[2 * i + 1];
                }
            }
        }
        var pts = (long)(Stopwatch.GetElapsedTime(_debut).TotalSeconds * 60);
        _dernierPts = image->Pts = Math.Max(pts, _dernierPts + 1);
        image->TypeImage = cle ? TypeI : 0;
        if (f.EnvoyerImage(_contexte, _image) is var envoi and < 0)
            throw new InvalidOperationException($"{Nom} : image refusee ({envoi})");
        using var sortie = new MemoryStream();
        while (f.RecevoirPaquet(_contexte, _paquet) >= 0)
        {
            var paquet = (Paquet*)_paquet;
            sortie.Write(new ReadOnlySpan<byte>((void*)paquet->Donnees, paquet->Taille));
            estCle |= (paquet->Drapeaux & 1) != 0;
            f.ViderPaquet(_paquet);
        }
        return sortie.Length == 0 ? null : sortie.ToArray();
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

// Le codeur de Cisco appelé par son interface ISVCEncoder.
public sealed unsafe partial class CodeurOpenH264
{
    // Les entrées de la table d'ISVCEncoder.
    private const int Initialiser = 0, Fermer = 3, CoderImage = 4, ForcerCle = 6, Option = 7;
    private const int UsageEcran = 1, DebitRegule = 1, FormatI420 = 23, OptionFormat = 0, OptionDebit = 5;
    private const int ToutesCouches = 4, TypeIdr = 1, TypeSaute = 4;

    public static CodeurOpenH264 Creer(int largeur, int hauteur, int debit)
    {
        var creer = (delegate* unmanaged<nint*, int>)NativeLibrary.GetExport(Bibliotheque.Value, "WelsCreateSVCEncoder");
        nint codeur;
        if (creer(&codeur) != 0 || codeur == 0)
            throw new InvalidOperationException("openh264 : creation du codeur refusee");
        var c = new CodeurOpenH264(largeur, hauteur, debit) { _codeur = codeur };
        var parametres = new ParametresBase
        {
            Usage = UsageEcran, Largeur = largeur, Hauteur = hauteur, Debit = debit, ModeDebit = DebitRegule, ImagesParSeconde = 60,
        };
        var resultat = ((delegate* unmanaged<nint, ParametresBase*, int>)c.Fonction(Initialiser))(codeur, &parametres);
        if (resultat != 0)
        {
            c.Dispose();
            throw new InvalidOperationException($"openh264 : {largeur}x{hauteur} refuse ({resultat})");
        }
        var format = FormatI420;
        c._optionsSures = ((delegate* unmanaged<nint, int, void*, int>)c.Fonction(Option))(codeur, OptionFormat, &format) == 0;
        return c;
    }

    // Le débit ne change que si le codeur a accepté les options à l'ouverture.
    public bool ChangerDebit(int debit)
    {
        if (!_optionsSures)
            return false;
        var info = stackalloc int[] { ToutesCouches, debit };
        if (((delegate* unmanaged<nint, int, void*, int>)Fonction(Option))(_codeur, OptionDebit, info) != 0)
            return false;
        Debit = debit;
        return true;
    }

    public byte[]? Coder(byte[] nv12, bool cle, out bool estCle)
    {
        estCle = false;
        int l = Largeur, h = Hauteur;
        if (_i420?.Length != l * h * 3 / 2)
            _i420 = new byte[l * h * 3 / 2];
        // NV12 vers I420 : le plan Y tel quel, la chrominance désentrelacée.
        nv12.AsSpan(0, l * h).CopyTo(_i420);
        for (int i = 0, u = l * h, v = l * h + l * h / 4; i < l * h / 4; i++)
        {
            _i420[u + i] = nv12[l * h + 2 * i];
            _i420[v + i] = nv12[l * h + 2 * i + 1];
        }
        if (cle)
            ((delegate* unmanaged<nint, int, int>)Fonction(ForcerCle))(_codeur, 1);
        fixed (byte* plans = _i420)
        fixed (byte* info = _sortie)
        {
            var source = new ImageSource { Format = FormatI420, Largeur = l, Hauteur = h, Heure = _image++ * 1000 / 60 };
            source.Pas[0] = l;
            source.Pas[1] = source.Pas[2] = l / 2;
            source.Donnees[0] = (nint)plans;
            source.Donnees[1] = (nint)(plans + l * h);
            source.Donnees[2] = (nint)(plans + l * h + l * h / 4);
            new Span<byte>(info, TailleInfo).Clear();
            if (((delegate* unmanaged<nint, ImageSource*, byte*, int>)Fonction(CoderImage))(_codeur, &source, info) is var code and not 0)
                throw new InvalidOperationException($"openh264 : image refusee ({code})");
            var type = *(int*)(info + DebutType);
            if (type == TypeSaute)
                return null;
            estCle = type == TypeIdr;
            using var sortie = new MemoryStream(*(int*)(info + DebutType + 4));
            for (var couche = 0; couche < *(int*)info; couche++)
            {
                var c = info + 8 + couche * TailleCouche;
                int nals = *(int*)(c + 16), taille = 0;
                var longueurs = *(int**)(c + 24);
                for (var n = 0; n < nals; n++)
                    taille += longueurs[n];
                sortie.Write(new ReadOnlySpan<byte>(*(byte**)(c + 32), taille));
            }
            return sortie.Length == 0 ? null : sortie.ToArray();
        }
    }

    public void Dispose()
    {
        if (_codeur == 0)
            return;
        ((delegate* unmanaged<nint, int>)Fonction(Fermer))(_codeur);
        ((delegate* unmanaged<nint, void>)NativeLibrary.GetExport(Bibliotheque.Value, "WelsDestroySVCEncoder"))(_codeur);
        _codeur = 0;
    }
}
