using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ElneRel.Relais;

// Le codec de Windows : les transformations Media Foundation (MFT), appelées par leurs tables de
// fonctions COM. Le décodeur rend du BGRA ; le codeur ne sert que d'ouverture et de réglage du débit.
public static unsafe partial class VideoH264
{
    /// <summary>Ce PC sait-il coder ce codec ? H.264 toujours ; HEVC et AV1 si un codeur MF est installé.</summary>
    public static readonly Func<string, bool> Codable = codec =>
        codec == "h264" || OperatingSystem.IsWindows() && MediaFoundation.Nombre(MediaFoundation.CategorieCodeur, codec) > 0;

    /// <summary>Les codecs économes que Media Foundation sait décoder ici (extensions du Store).</summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<string> Decodables => DecodablesMf.Value;

    [SupportedOSPlatform("windows")]
    private static readonly Lazy<List<string>> DecodablesMf =
        new(() => Economes.Where(c => MediaFoundation.Nombre(MediaFoundation.CategorieDecodeur, c) > 0).ToList());

    /// <summary>Le codeur MF d'un flux l × h (alignées) ; la carte graphique d'abord si <paramref name="materiel"/>.</summary>
    [SupportedOSPlatform("windows")]
    public static ICodeurEcran Codeur(int largeur, int hauteur, int debit, bool materiel, string codec)
        => new CodeurMf(largeur, hauteur, debit, materiel, codec, 0);

    /// <summary>Le codeur MF qui lit les textures de la carte, par le gestionnaire D3D de la capture.</summary>
    [SupportedOSPlatform("windows")]
    public static ICodeurEcran CodeurTextures(int largeur, int hauteur, int debit, nint gestionnaire, string codec)
        => new CodeurMf(largeur, hauteur, debit, true, codec, gestionnaire);

    /// <summary>Le décodeur MF de ce codec, pour un flux l × h.</summary>
    [SupportedOSPlatform("windows")]
    public static IDecodeurVideo Decodeur(int largeur, int hauteur, string codec) => new DecodeurMf(largeur, hauteur, codec);

    /// <summary>Les appels Media Foundation communs au codeur et au décodeur.</summary>
    [SupportedOSPlatform("windows")]
    private static class MediaFoundation
    {
        public static readonly Guid CategorieCodeur = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
        public static readonly Guid CategorieDecodeur = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
        public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid Nv12 = new("3231564e-0000-0010-8000-00aa00389b71");
        public static readonly Guid TypeMajeur = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid SousType = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid TailleImage = new("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly Guid Cadence = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        public static readonly Guid DebitMoyen = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        public static readonly Guid Entrelacement = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        public static readonly Guid FaibleLatence = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
        public static readonly Guid DeverrouillerAsync = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
        public static readonly Guid ApiCodec = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
        public static readonly Guid DebitCodec = new("f7222374-2144-4815-b550-a37f8e12ee52");
        public static readonly Guid Transformation = new("bf94c121-5b05-4e6f-8000-ba598961414d");
        public const int Synchrone = 1, Materiel = 4, Trier = 0x40, Asynchrone = 2;
        public const int AttendEntree = unchecked((int)0xC00D6D72), ChangementFlux = unchecked((int)0xC00D6D61);

        private static readonly Lazy<bool> Demarre = new(() => MFStartup(0x00020070, 0) >= 0);

        public static Guid Format(string codec) => codec switch
        {
            "hevc" => new("43564548-0000-0010-8000-00aa00389b71"),
            "av1" => new("31305641-0000-0010-8000-00aa00389b71"),
            _ => new("34363248-0000-0010-8000-00aa00389b71"),
        };

        // Entrée d'une table COM : this, puis les arguments.
        public static nint F(nint objet, int n) => (*(nint**)objet)[n];

        public static void Relacher(nint objet)
        {
            if (objet != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)F(objet, 2))(objet);
        }

        /// <summary>Les MFT de la catégorie pour ce codec (en sortie d'un codeur, en entrée d'un décodeur).</summary>
        public static int Enumerer(Guid categorie, string codec, int drapeaux, out nint* liste)
        {
            liste = null;
            if (!Demarre.Value) return 0;
            var type = new InfoType { Majeur = Video, Mineur = Format(codec) };
            var codeur = categorie == CategorieCodeur;
            nint tableau;
            int nombre;
            if (MFTEnumEx(categorie, drapeaux, codeur ? null : &type, codeur ? &type : null, &tableau, &nombre) < 0)
                return 0;
            liste = (nint*)tableau;
            return nombre;
        }

        public static int Nombre(Guid categorie, string codec)
        {
            var nombre = Enumerer(categorie, codec, Synchrone | Asynchrone | Materiel | Trier, out var liste);
            Liberer(liste, nombre);
            return nombre;
        }

        public static void Liberer(nint* liste, int nombre)
        {
            for (var i = 0; i < nombre; i++) Relacher(liste[i]);
            if (liste != null) CoTaskMemFree((nint)liste);
        }

        /// <summary>La première MFT de la liste qui s'active.</summary>
        public static nint Activer(Guid categorie, string codec, int drapeaux)
        {
            var nombre = Enumerer(categorie, codec, drapeaux, out var liste);
            try
            {
                var iid = Transformation;
                for (var i = 0; i < nombre; i++)
                {
                    nint mft;
                    if (((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)F(liste[i], 33))(liste[i], &iid, &mft) >= 0)
                        return mft;
                }
                return 0;
            }
            finally { Liberer(liste, nombre); }
        }

        /// <summary>Un type vidéo : format, taille, cadence 60 i/s, progressif ; débit s'il est donné.</summary>
        public static nint Type(Guid format, int largeur, int hauteur, int debit)
        {
            nint type;
            if (MFCreateMediaType(&type) < 0) throw new InvalidOperationException("video : type Media Foundation refuse");
            var (majeur, mineur) = (TypeMajeur, SousType);
            var (video, f) = (Video, format);
            ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)F(type, 24))(type, &majeur, &video);
            ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)F(type, 24))(type, &mineur, &f);
            Entier64(type, TailleImage, (ulong)largeur << 32 | (uint)hauteur);
            Entier64(type, Cadence, 60ul << 32 | 1);
            Entier32(type, Entrelacement, 2);
            if (debit > 0) Entier32(type, DebitMoyen, (uint)debit);
            return type;
        }

        public static void Entier32(nint attributs, Guid cle, uint valeur)
            => ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)F(attributs, 21))(attributs, &cle, valeur);

        private static void Entier64(nint attributs, Guid cle, ulong valeur)
            => ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)F(attributs, 22))(attributs, &cle, valeur);

        public static void Verifier(int resultat, string quoi)
        {
            if (resultat < 0) throw new InvalidOperationException($"video : {quoi} refuse (0x{resultat:X8})");
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct InfoType { public Guid Majeur, Mineur; }

        [DllImport("mfplat.dll")] private static extern int MFStartup(int version, int drapeaux);
        [DllImport("mfplat.dll")] private static extern int MFTEnumEx(Guid categorie, int drapeaux, InfoType* entree, InfoType* sortie, nint* liste, int* nombre);
        [DllImport("mfplat.dll")] public static extern int MFCreateMediaType(nint* type);
        [DllImport("mfplat.dll")] public static extern int MFCreateSample(nint* echantillon);
        [DllImport("mfplat.dll")] public static extern int MFCreateMemoryBuffer(int taille, nint* tampon);
        [DllImport("ole32.dll")] private static extern void CoTaskMemFree(nint p);
    }

    /// <summary>Un codeur MF ouvert : types posés, flux démarré ; le débit se change par ICodecAPI.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class CodeurMf : ICodeurEcran
    {
        private nint _mft;

        public string Codec { get; }

        public CodeurMf(int largeur, int hauteur, int debit, bool materiel, string codec, nint gestionnaire)
        {
            Codec = codec;
            var drapeaux = MediaFoundation.Synchrone | MediaFoundation.Trier | (materiel ? MediaFoundation.Materiel : 0);
            _mft = MediaFoundation.Activer(MediaFoundation.CategorieCodeur, codec, drapeaux);
            if (_mft == 0)
                throw new InvalidOperationException($"video : aucun codeur {Nom(codec)} Media Foundation ici");
            try
            {
                nint attributs;
                if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)MediaFoundation.F(_mft, 8))(_mft, &attributs) >= 0 && attributs != 0)
                {
                    MediaFoundation.Entier32(attributs, MediaFoundation.DeverrouillerAsync, 1);
                    MediaFoundation.Entier32(attributs, MediaFoundation.FaibleLatence, 1);
                    MediaFoundation.Relacher(attributs);
                }
                if (gestionnaire != 0)   // MFT_MESSAGE_SET_D3D_MANAGER
                    MediaFoundation.Verifier(Message(2, gestionnaire), "gestionnaire D3D du codeur");
                var sortie = MediaFoundation.Type(MediaFoundation.Format(codec), largeur, hauteur, debit);
                try { MediaFoundation.Verifier(((delegate* unmanaged[Stdcall]<nint, int, nint, int, int>)MediaFoundation.F(_mft, 16))(_mft, 0, sortie, 0), "type de sortie du codeur"); }
                finally { MediaFoundation.Relacher(sortie); }
                var entree = MediaFoundation.Type(MediaFoundation.Nv12, largeur, hauteur, 0);
                try { MediaFoundation.Verifier(((delegate* unmanaged[Stdcall]<nint, int, nint, int, int>)MediaFoundation.F(_mft, 15))(_mft, 0, entree, 0), "type d'entree du codeur"); }
                finally { MediaFoundation.Relacher(entree); }
                Message(0x10000000, 0);   // début du flux
                Message(0x10000003, 0);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private int Message(int message, nint valeur)
            => ((delegate* unmanaged[Stdcall]<nint, int, nint, int>)MediaFoundation.F(_mft, 23))(_mft, message, valeur);

        public bool ChangerDebit(int debit)
        {
            var iid = MediaFoundation.ApiCodec;
            nint api;
            if (((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)MediaFoundation.F(_mft, 0))(_mft, &iid, &api) < 0)
                return false;
            try
            {
                var cle = MediaFoundation.DebitCodec;
                var valeur = stackalloc byte[24];
                new Span<byte>(valeur, 24).Clear();
                *(ushort*)valeur = 19;   // VT_UI4
                *(uint*)(valeur + 8) = (uint)debit;
                return ((delegate* unmanaged[Stdcall]<nint, Guid*, byte*, int>)MediaFoundation.F(api, 9))(api, &cle, valeur) >= 0;
            }
            finally { MediaFoundation.Relacher(api); }
        }

        public void Dispose()
        {
            MediaFoundation.Relacher(_mft);
            _mft = 0;
        }
    }

    /// <summary>Un décodeur MF synchrone : l'exemplaire entre, l'image NV12 sort et devient du BGRA.</summary>
    [SupportedOSPlatform("windows")]
    private sealed class DecodeurMf : IDecodeurVideo
    {
        private nint _mft;
        private readonly byte[][] _rendues = new byte[2][];
        private int _rendue;

        public string Codec { get; }
        public int Largeur { get; }
        public int Hauteur { get; }

        public DecodeurMf(int largeur, int hauteur, string codec)
        {
            (Codec, Largeur, Hauteur) = (codec, Aligner(largeur), Aligner(hauteur));
            _mft = MediaFoundation.Activer(MediaFoundation.CategorieDecodeur, codec, MediaFoundation.Synchrone | MediaFoundation.Trier);
            if (_mft == 0)
                throw new InvalidOperationException($"video : aucun decodeur {Nom(codec)} Media Foundation ici");
            try
            {
                var entree = MediaFoundation.Type(MediaFoundation.Format(codec), Largeur, Hauteur, 0);
                try { MediaFoundation.Verifier(((delegate* unmanaged[Stdcall]<nint, int, nint, int, int>)MediaFoundation.F(_mft, 15))(_mft, 0, entree, 0), "type d'entree du decodeur"); }
                finally { MediaFoundation.Relacher(entree); }
                PoserSortie();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void PoserSortie()
        {
            var sortie = MediaFoundation.Type(MediaFoundation.Nv12, Largeur, Hauteur, 0);
            try { MediaFoundation.Verifier(((delegate* unmanaged[Stdcall]<nint, int, nint, int, int>)MediaFoundation.F(_mft, 16))(_mft, 0, sortie, 0), "type de sortie du decodeur"); }
            finally { MediaFoundation.Relacher(sortie); }
        }

        public byte[]? Decoder(byte[] donnees, int largeur, int hauteur, bool couleurs444, bool plageLimitee)
        {
            nint echantillon = 0, tampon = 0;
            try
            {
                MediaFoundation.Verifier(MediaFoundation.MFCreateSample(&echantillon), "echantillon");
                MediaFoundation.Verifier(MediaFoundation.MFCreateMemoryBuffer(donnees.Length, &tampon), "tampon");
                byte* p;
                ((delegate* unmanaged[Stdcall]<nint, byte**, int*, int*, int>)MediaFoundation.F(tampon, 3))(tampon, &p, null, null);
                donnees.CopyTo(new Span<byte>(p, donnees.Length));
                ((delegate* unmanaged[Stdcall]<nint, int>)MediaFoundation.F(tampon, 4))(tampon);
                ((delegate* unmanaged[Stdcall]<nint, int, int>)MediaFoundation.F(tampon, 6))(tampon, donnees.Length);
                ((delegate* unmanaged[Stdcall]<nint, nint, int>)MediaFoundation.F(echantillon, 42))(echantillon, tampon);
                MediaFoundation.Verifier(((delegate* unmanaged[Stdcall]<nint, int, nint, int, int>)MediaFoundation.F(_mft, 24))(_mft, 0, echantillon, 0), "exemplaire");
            }
            finally
            {
                MediaFoundation.Relacher(tampon);
                MediaFoundation.Relacher(echantillon);
            }
            byte[]? image = null;
            while (Sortir(largeur, hauteur, couleurs444, plageLimitee) is var (rendue, encore) && encore)
                image = rendue ?? image;
            return image;
        }

        // Une image en sortie ; « encore » tant que le décodeur peut en rendre.
        private (byte[]? Image, bool Encore) Sortir(int largeur, int hauteur, bool couleurs444, bool plageLimitee)
        {
            int taille = Largeur * Hauteur * 3 / 2;
            nint echantillon = 0, tampon = 0;
            MediaFoundation.Verifier(MediaFoundation.MFCreateSample(&echantillon), "echantillon");
            try
            {
                MediaFoundation.Verifier(MediaFoundation.MFCreateMemoryBuffer(taille, &tampon), "tampon");
                ((delegate* unmanaged[Stdcall]<nint, nint, int>)MediaFoundation.F(echantillon, 42))(echantillon, tampon);
                // MFT_OUTPUT_DATA_BUFFER : flux, échantillon, état, événements.
                var sortie = stackalloc nint[4];
                sortie[0] = 0; sortie[1] = echantillon; sortie[2] = 0; sortie[3] = 0;
                int etat;
                var resultat = ((delegate* unmanaged[Stdcall]<nint, int, int, nint*, int*, int>)MediaFoundation.F(_mft, 25))(_mft, 0, 1, sortie, &etat);
                if (sortie[3] != 0) MediaFoundation.Relacher(sortie[3]);
                if (resultat == MediaFoundation.AttendEntree) return (null, false);
                if (resultat == MediaFoundation.ChangementFlux) { PoserSortie(); return (null, true); }
                MediaFoundation.Verifier(resultat, "image decodee");
                byte* p;
                int longueur;
                ((delegate* unmanaged[Stdcall]<nint, byte**, int*, int*, int>)MediaFoundation.F(tampon, 3))(tampon, &p, null, &longueur);
                try
                {
                    _rendue = 1 - _rendue;
                    var bgra = _rendues[_rendue] is { } b && b.Length == largeur * hauteur * 4 ? b : _rendues[_rendue] = new byte[largeur * hauteur * 4];
                    Nv12VersBgra(p, Largeur, Hauteur, bgra, largeur, hauteur, couleurs444, plageLimitee);
                    return (bgra, true);
                }
                finally { ((delegate* unmanaged[Stdcall]<nint, int>)MediaFoundation.F(tampon, 4))(tampon); }
            }
            finally
            {
                MediaFoundation.Relacher(tampon);
                MediaFoundation.Relacher(echantillon);
            }
        }

        public void Dispose()
        {
            MediaFoundation.Relacher(_mft);
            _mft = 0;
        }
    }

    /// <summary>NV12 (ou 4:4:4 logé dans NV12) de pas × lignes vers BGRA l × h, BT.601.</summary>
    internal static void Nv12VersBgra(byte* nv12, int pas, int lignes, byte[] bgra, int l, int h, bool couleurs444, bool plageLimitee)
    {
        var chroma = nv12 + pas * lignes;
        var (kr, kgb, kgr, kb) = plageLimitee ? (1.596, 0.392, 0.813, 2.017) : (1.402, 0.344, 0.714, 1.772);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < l; x++)
            {
                int luma = nv12[y * pas + x], u, v;
                if (couleurs444)
                    (u, v) = (nv12[(h + y) * pas + x], chroma[y * pas + x]);
                else
                    (u, v) = (chroma[y / 2 * pas + (x & ~1)], chroma[y / 2 * pas + (x & ~1) + 1]);
                double lum = plageLimitee ? (luma - 16) * 1.164 : luma, cb = u - 128, cr = v - 128;
                var o = (y * l + x) * 4;
                bgra[o] = (byte)Math.Clamp(lum + kb * cb, 0, 255);
                bgra[o + 1] = (byte)Math.Clamp(lum - kgb * cb - kgr * cr, 0, 255);
                bgra[o + 2] = (byte)Math.Clamp(lum + kr * cr, 0, 255);
                bgra[o + 3] = 255;
            }
    }
}
