using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ElneRel.Relais;

// La capture par la carte graphique : la duplication du bureau de DXGI (Windows 8 et plus) copie
// l'image d'un moniteur dans une texture D3D11, que le processeur vidéo de la carte met à l'échelle
// et convertit en NV12 pour le codeur Media Foundation. Les interfaces COM sont appelées par leurs
// tables de fonctions, comme dans VideoH264.MediaFoundation ; les numéros d'entrée suivent l'ordre
// des en-têtes dxgi.h, dxgi1_2.h, d3d11.h et mfobjects.h. Quand la carte ne suit pas (bureau
// sécurisé, session à distance, image HDR, écran tourné, plusieurs moniteurs d'un coup),
// CapturerTexture rend faux et EcranVideo capture par GDI (Moniteurs).

/// <summary>La duplication du bureau d'un moniteur par DXGI, et sa conversion NV12 sur la carte.</summary>
[SupportedOSPlatform("windows")]
internal static unsafe class CaptureDxgi
{
    private const int Bgra = 87, Nv12 = 103;                        // DXGI_FORMAT
    private const int LienCible = 0x20, LienLecture = 0x8;           // D3D11_BIND_RENDER_TARGET, SHADER_RESOURCE
    private const int CompatibleGdi = 0x200;                         // D3D11_RESOURCE_MISC_GDI_COMPATIBLE
    private const int AppareilVideo = 0x20 | 0x800;                  // D3D11_CREATE_DEVICE_BGRA_SUPPORT | VIDEO_SUPPORT
    private const int Attente = unchecked((int)0x887A0027);         // DXGI_ERROR_WAIT_TIMEOUT
    private const int PauseApresEchec = 1000;

    private static readonly Guid IidFabrique = new("770aae78-f26f-4dba-a829-253c83d1b387");       // IDXGIFactory1
    private static readonly Guid IidSortie1 = new("00cddea8-939b-4b83-a340-a685226666cc");        // IDXGIOutput1
    private static readonly Guid IidTexture = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");        // ID3D11Texture2D
    private static readonly Guid IidSurface1 = new("4ae63092-6327-4c1b-80ae-bfe12ea32b86");       // IDXGISurface1
    private static readonly Guid IidMultifil = new("9b7e4e00-342c-4106-a19f-4f2704f689f0");       // ID3D10Multithread
    private static readonly Guid IidAppareilVideo = new("10ec4d5b-975a-4689-b9e4-d0aac30fe333");  // ID3D11VideoDevice
    private static readonly Guid IidContexteVideo = new("61f21c45-3c0e-4a74-9cea-67100d9ad5e4");  // ID3D11VideoContext

    private static readonly object Verrou = new();
    private static nint _appareil, _contexte, _duplication, _gestionnaire;
    private static uint _jetonGestionnaire;
    private static Moniteurs.ZoneEcran? _sortie;        // le moniteur dupliqué, en coordonnées du bureau
    private static nint _propre, _copie, _recadree;     // l'image du bureau ; la même, curseur dessiné ; une partie
    private static (int L, int H) _tailleRecadree;
    private static long _version;
    private static (nint Curseur, int X, int Y) _curseurDessine;
    private static readonly List<(int, int, int, int)> Zones = [];
    private static Moniteurs.ZoneEcran? _zonesDe;       // le moniteur dont les zones notées sont à prendre
    private static long _prochainEssai;

    /// <summary>Change à chaque nouvel appareil D3D11 : ce qui a été créé sur l'ancien est à refaire.</summary>
    public static int Generation { get; private set; }

    /// <summary>Le gestionnaire d'appareil DXGI de Media Foundation (IMFDXGIDeviceManager) posé sur
    /// l'appareil de la capture, pour que le codeur lise les textures NV12 sans copie ; 0 avant la première capture.</summary>
    public static nint Gestionnaire
    {
        get { lock (Verrou) return _gestionnaire; }
    }

    /// <summary>
    /// Les rectangles changés (x, y, largeur, hauteur, en pixels du moniteur <paramref name="plein"/>)
    /// depuis la dernière prise, que DXGI a signalés. Faux si la dernière capture de ce moniteur
    /// n'est pas passée par la carte : l'appelant ne sait alors rien de ce qui a changé.
    /// </summary>
    public static bool PrendreZones(Moniteurs.ZoneEcran plein, List<(int, int, int, int)> zones)
    {
        lock (Verrou)
        {
            var prises = _zonesDe == plein;
            if (prises) zones.AddRange(Zones);
            Zones.Clear();
            _zonesDe = null;
            return prises;
        }
    }

    /// <summary>
    /// L'image du moniteur <paramref name="plein"/> dans une texture BGRA de la carte, le curseur
    /// dessiné dedans si <paramref name="dessiner"/>. <paramref name="version"/> est celle de la
    /// dernière image que l'appelant a reçue (-1 : aucune) : <paramref name="inchangee"/> dit
    /// qu'elle n'a pas changé depuis. Le curseur revient en fraction du moniteur, (-1, -1) s'il
    /// est caché ou ailleurs. Faux quand la carte ne peut pas capturer ce moniteur maintenant.
    /// </summary>
    public static bool CapturerTexture(Moniteurs.ZoneEcran plein, bool dessiner, ref long version, out nint texture, out bool inchangee, out (double, double) curseur)
    {
        texture = 0;
        inchangee = false;
        curseur = (-1, -1);
        lock (Verrou)
        {
            if (!Preparer(plein))
            {
                _zonesDe = null;
                return false;
            }
            var vue = version == _version;
            InfoImage info;
            nint ressource;
            // Sans image encore copiée, on attend la première : DXGI la donne juste après la création.
            var resultat = ((delegate* unmanaged[Stdcall]<nint, int, InfoImage*, nint*, int>)F(_duplication, 8))(_duplication, _propre == 0 ? 500 : 0, &info, &ressource);
            var image = false;
            if (resultat == Attente)
            {
                if (_propre == 0) return false;
            }
            else if (resultat < 0)
            {
                // Accès perdu (changement de bureau ou de mode) : GDI cette fois, la duplication est refaite ensuite.
                Liberer();
                return false;
            }
            else
            {
                var copiee = true;
                try
                {
                    if (info.DernierePresentation != 0 || _propre == 0)
                    {
                        copiee = CopierImage(ressource, plein);
                        if (copiee) NoterZones(info.TailleMeta);
                        image = true;
                    }
                }
                finally
                {
                    Relacher(ressource);
                    ((delegate* unmanaged[Stdcall]<nint, int>)F(_duplication, 14))(_duplication);
                }
                if (!copiee)
                {
                    Echec();
                    return false;
                }
            }

            var etat = new InfoCurseur { Taille = sizeof(InfoCurseur) };
            var visible = GetCursorInfo(&etat) && (etat.Drapeaux & 1) != 0;
            double cx = (double)(etat.X - plein.X) / plein.Largeur, cy = (double)(etat.Y - plein.Y) / plein.Hauteur;
            if (visible && cx is >= 0 and <= 1 && cy is >= 0 and <= 1) curseur = (cx, cy);
            else visible = false;
            var voulu = dessiner && visible ? (etat.Curseur, etat.X - plein.X, etat.Y - plein.Y) : default;
            if (image || voulu != _curseurDessine)
            {
                ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)F(_contexte, 47))(_contexte, _copie, _propre);
                if (voulu.Curseur != 0) DessinerCurseur(voulu);
                _curseurDessine = voulu;
                _version++;
            }
            // L'appelant a manqué des images : pour lui, tout le moniteur a changé.
            if (!vue) Zones.Add((0, 0, plein.Largeur, plein.Hauteur));
            _zonesDe = plein;
            inchangee = version == _version;
            version = _version;
            texture = _copie;
            return true;
        }
    }

    /// <summary>La partie (x, y, l, h) de la texture, dans une texture à elle (refaite quand la taille change).</summary>
    public static nint Recadrer(nint texture, int x, int y, int largeur, int hauteur)
    {
        lock (Verrou)
        {
            if (_contexte == 0) throw new InvalidOperationException("carte : pas de capture DXGI en cours");
            if (_recadree == 0 || _tailleRecadree != (largeur, hauteur))
            {
                Relacher(_recadree);
                _recadree = 0;
                _recadree = CreerTexture(largeur, hauteur, Bgra, LienCible | LienLecture, 0);
                _tailleRecadree = (largeur, hauteur);
            }
            var boite = stackalloc uint[] { (uint)x, (uint)y, 0, (uint)(x + largeur), (uint)(y + hauteur), 1 };   // D3D11_BOX
            ((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, uint, nint, uint, uint*, void>)F(_contexte, 46))(_contexte, _recadree, 0, 0, 0, 0, texture, 0, boite);
            return _recadree;
        }
    }

    /// <summary>Trouve le moniteur, crée l'appareil D3D11 sur sa carte et la duplication ; déjà fait si c'est le même.</summary>
    private static bool Preparer(Moniteurs.ZoneEcran plein)
    {
        if (_duplication != 0 && _sortie == plein) return true;
        Liberer();
        if (Environment.TickCount64 < _prochainEssai) return false;
        nint fabrique = 0, carte = 0, sortie = 0, sortie1 = 0;
        try
        {
            var iid = IidFabrique;
            if (CreateDXGIFactory1(&iid, &fabrique) < 0) return Echec();
            if (!TrouverSortie(fabrique, plein, out carte, out sortie)) return Echec();
            nint appareil, contexte;
            if (D3D11CreateDevice(carte, 0, 0, AppareilVideo, null, 0, 7, &appareil, null, &contexte) < 0) return Echec();
            (_appareil, _contexte) = (appareil, contexte);
            // Le codeur Media Foundation se sert du même appareil depuis son fil.
            nint multifil;
            iid = IidMultifil;
            if (QueryInterface(_appareil, iid, &multifil) >= 0)
            {
                ((delegate* unmanaged[Stdcall]<nint, int, int>)F(multifil, 5))(multifil, 1);
                Relacher(multifil);
            }
            iid = IidSortie1;
            if (QueryInterface(sortie, iid, &sortie1) < 0) return Echec();
            nint duplication;
            if (((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)F(sortie1, 22))(sortie1, _appareil, &duplication) < 0) return Echec();
            _duplication = duplication;
            if (_gestionnaire == 0)
            {
                uint jeton;
                nint gestionnaire;
                if (MFCreateDXGIDeviceManager(&jeton, &gestionnaire) >= 0) (_gestionnaire, _jetonGestionnaire) = (gestionnaire, jeton);
            }
            if (_gestionnaire != 0)
                ((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)F(_gestionnaire, 7))(_gestionnaire, _appareil, _jetonGestionnaire);
            _sortie = plein;
            Generation++;
            return true;
        }
        finally
        {
            Relacher(sortie1);
            Relacher(sortie);
            Relacher(carte);
            Relacher(fabrique);
        }
    }

    // Après un échec, la carte n'est pas réessayée à chaque image : GDI capture en attendant.
    private static bool Echec()
    {
        Liberer();
        _prochainEssai = Environment.TickCount64 + PauseApresEchec;
        return false;
    }

    /// <summary>La carte et la sortie qui affichent exactement ce moniteur, à l'endroit.</summary>
    private static bool TrouverSortie(nint fabrique, Moniteurs.ZoneEcran plein, out nint carte, out nint sortie)
    {
        (carte, sortie) = (0, 0);
        nint c;
        for (uint i = 0; ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)F(fabrique, 12))(fabrique, i, &c) >= 0; i++)
        {
            nint s;
            for (uint j = 0; ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)F(c, 7))(c, j, &s) >= 0; j++)
            {
                DescriptionSortie d;
                if (((delegate* unmanaged[Stdcall]<nint, DescriptionSortie*, int>)F(s, 7))(s, &d) >= 0 && d.Attachee != 0
                    && d.Rotation <= 1 // DXGI_MODE_ROTATION_IDENTITY (ou non précisée) : l'image dupliquée n'est pas tournée
                    && new Moniteurs.ZoneEcran(d.Gauche, d.Haut, d.Droite - d.Gauche, d.Bas - d.Haut) == plein)
                {
                    (carte, sortie) = (c, s);
                    return true;
                }
                Relacher(s);
            }
            Relacher(c);
        }
        return false;
    }

    /// <summary>Copie l'image dupliquée dans la texture gardée ; faux si elle n'est pas en BGRA 8 bits (HDR),
    /// pas à la taille, ou si la carte refuse les textures.</summary>
    private static bool CopierImage(nint ressource, Moniteurs.ZoneEcran plein)
    {
        nint image;
        var iid = IidTexture;
        if (QueryInterface(ressource, iid, &image) < 0) return false;
        try
        {
            DescriptionTexture d;
            ((delegate* unmanaged[Stdcall]<nint, DescriptionTexture*, void>)F(image, 10))(image, &d);
            if (d.Format != Bgra || d.Largeur != plein.Largeur || d.Hauteur != plein.Hauteur) return false;
            if (_propre == 0)
            {
                try
                {
                    _propre = CreerTexture(plein.Largeur, plein.Hauteur, Bgra, LienCible | LienLecture, 0);
                    _copie = CreerTexture(plein.Largeur, plein.Hauteur, Bgra, LienCible | LienLecture, CompatibleGdi);
                }
                catch (InvalidOperationException) { return false; }
            }
            ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)F(_contexte, 47))(_contexte, _propre, image);
            return true;
        }
        finally { Relacher(image); }
    }

    /// <summary>Note les rectangles salis et déplacés de l'image acquise (les deux côtés d'un déplacement).</summary>
    private static void NoterZones(uint taille)
    {
        if (taille == 0) return;
        var tampon = new byte[taille];
        fixed (byte* p = tampon)
        {
            uint utile;
            if (((delegate* unmanaged[Stdcall]<nint, uint, byte*, uint*, int>)F(_duplication, 10))(_duplication, taille, p, &utile) >= 0)
                for (var d = (int*)p; d < (int*)(p + utile); d += 6)   // DXGI_OUTDUPL_MOVE_RECT : point source, rectangle cible
                {
                    int l = d[4] - d[2], h = d[5] - d[3];
                    Zones.Add((d[0], d[1], l, h));
                    Zones.Add((d[2], d[3], l, h));
                }
            if (((delegate* unmanaged[Stdcall]<nint, uint, byte*, uint*, int>)F(_duplication, 9))(_duplication, taille, p, &utile) >= 0)
                for (var r = (int*)p; r < (int*)(p + utile); r += 4)
                    Zones.Add((r[0], r[1], r[2] - r[0], r[3] - r[1]));
        }
    }

    /// <summary>Dessine le curseur dans la copie par GDI, par la surface compatible de la texture.</summary>
    private static void DessinerCurseur((nint Curseur, int X, int Y) curseur)
    {
        nint surface;
        var iid = IidSurface1;
        if (QueryInterface(_copie, iid, &surface) < 0) return;
        try
        {
            nint hdc;
            if (((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)F(surface, 11))(surface, 0, &hdc) < 0) return;
            try
            {
                if (GetIconInfo(curseur.Curseur, out var icone))
                {
                    if (icone.Masque != 0) DeleteObject(icone.Masque);
                    if (icone.Couleur != 0) DeleteObject(icone.Couleur);
                    DrawIconEx(hdc, curseur.X - icone.PointeX, curseur.Y - icone.PointeY, curseur.Curseur, 0, 0, 0, 0, 3);
                }
            }
            finally { ((delegate* unmanaged[Stdcall]<nint, void*, int>)F(surface, 12))(surface, null); }
        }
        finally { Relacher(surface); }
    }

    /// <summary>Une texture 2D de l'appareil de capture ; une exception que l'appelant prend pour un refus de la carte.</summary>
    private static nint CreerTexture(int largeur, int hauteur, int format, int liens, int divers)
    {
        if (_appareil == 0) throw new InvalidOperationException("carte : pas de capture DXGI en cours");
        var d = new DescriptionTexture
        {
            Largeur = largeur, Hauteur = hauteur, Niveaux = 1, Tableau = 1, Format = format,
            Echantillons = 1, Liens = liens, Divers = divers,
        };
        nint texture;
        var resultat = ((delegate* unmanaged[Stdcall]<nint, DescriptionTexture*, void*, nint*, int>)F(_appareil, 5))(_appareil, &d, null, &texture);
        if (resultat < 0) throw new InvalidOperationException($"carte : texture {largeur}x{hauteur} refusee (0x{resultat:X8})");
        return texture;
    }

    /// <summary>Rend l'appareil, la duplication et les textures ; le gestionnaire reste, reposé sur le prochain appareil.</summary>
    private static void Liberer()
    {
        foreach (var objet in new[] { _recadree, _copie, _propre, _duplication, _contexte, _appareil }) Relacher(objet);
        (_recadree, _copie, _propre, _duplication, _contexte, _appareil) = (0, 0, 0, 0, 0, 0);
        _sortie = null;
        _zonesDe = null;
        Zones.Clear();
        _curseurDessine = default;
    }

    // Entrée n d'une table COM.
    private static nint F(nint objet, int n) => (*(nint**)objet)[n];

    private static int QueryInterface(nint objet, Guid iid, nint* resultat)
        => ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)F(objet, 0))(objet, &iid, resultat);

    private static void Relacher(nint objet)
    {
        if (objet != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)F(objet, 2))(objet);
    }

    /// <summary>
    /// La mise à l'échelle et la conversion BGRA → NV12 par le processeur vidéo de la carte
    /// (ID3D11VideoProcessor), vers trois textures NV12 aux dimensions alignées du codeur, prises
    /// à tour de rôle pendant que le codeur lit la précédente. Les espaces de couleur restent ceux du
    /// processeur par défaut (BT.601, sortie en plage limitée), comme le NV12 de VideoH264.BgraVersNv12.
    /// </summary>
    internal sealed class ConversionNv12 : IDisposable
    {
        private nint _video, _contexteVideo, _enumerateur, _processeur;
        private readonly nint[] _textures = new nint[3], _vues = new nint[3];
        private nint _entree, _vueEntree;

        /// <summary>La génération de l'appareil sur lequel la conversion est faite.</summary>
        public int Generation { get; }

        /// <summary>Largeur et hauteur capturées, largeur et hauteur codées.</summary>
        public (int, int, int, int) Tailles { get; }

        public ConversionNv12(int largeur, int hauteur, int l, int h)
        {
            Tailles = (largeur, hauteur, l, h);
            lock (Verrou)
            {
                Generation = CaptureDxgi.Generation;
                try
                {
                    if (_appareil == 0) throw new InvalidOperationException("carte : pas de capture DXGI en cours");
                    nint video, contexteVideo, enumerateur, processeur;
                    Verifier(QueryInterface(_appareil, IidAppareilVideo, &video), "processeur video absent");
                    _video = video;
                    Verifier(QueryInterface(_contexte, IidContexteVideo, &contexteVideo), "contexte video absent");
                    _contexteVideo = contexteVideo;
                    int lc = VideoH264.Aligner(l), hc = VideoH264.Aligner(h);
                    // D3D11_VIDEO_PROCESSOR_CONTENT_DESC : progressif, 60 i/s, entrée, sortie, lecture normale.
                    var contenu = stackalloc uint[] { 0, 60, 1, (uint)largeur, (uint)hauteur, 60, 1, (uint)lc, (uint)hc, 0 };
                    Verifier(((delegate* unmanaged[Stdcall]<nint, uint*, nint*, int>)F(_video, 10))(_video, contenu, &enumerateur), "enumerateur du processeur video");
                    _enumerateur = enumerateur;
                    Verifier(((delegate* unmanaged[Stdcall]<nint, nint, uint, nint*, int>)F(_video, 4))(_video, _enumerateur, 0, &processeur), "processeur video");
                    _processeur = processeur;
                    var sortie = stackalloc uint[] { 1, 0, 0, 0 };   // D3D11_VPOV_DIMENSION_TEXTURE2D, MipSlice 0
                    for (var i = 0; i < _textures.Length; i++)
                    {
                        _textures[i] = CreerTexture(lc, hc, Nv12, LienCible, 0);
                        nint vue;
                        Verifier(((delegate* unmanaged[Stdcall]<nint, nint, nint, uint*, nint*, int>)F(_video, 9))(_video, _textures[i], _enumerateur, sortie, &vue), "vue NV12");
                        _vues[i] = vue;
                    }
                    // L'image entière de l'entrée vers le coin (0, 0) de la sortie alignée ; la cible reste la
                    // texture entière, dont le surplus prend la couleur de fond du processeur (noir).
                    var source = stackalloc int[] { 0, 0, largeur, hauteur };
                    var cible = stackalloc int[] { 0, 0, l, h };
                    ((delegate* unmanaged[Stdcall]<nint, nint, uint, int, int*, void>)F(_contexteVideo, 30))(_contexteVideo, _processeur, 0, 1, source);
                    ((delegate* unmanaged[Stdcall]<nint, nint, uint, int, int*, void>)F(_contexteVideo, 31))(_contexteVideo, _processeur, 0, 1, cible);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
        }

        /// <summary>Convertit la texture BGRA dans la texture NV12 numéro <paramref name="indice"/> et la rend.</summary>
        public nint Convertir(nint texture, int indice)
        {
            lock (Verrou)
            {
                if (texture != _entree)
                {
                    Relacher(_vueEntree);
                    (_entree, _vueEntree) = (0, 0);
                    var description = stackalloc uint[] { 0, 1, 0, 0 };   // FourCC, D3D11_VPIV_DIMENSION_TEXTURE2D, MipSlice, ArraySlice
                    nint vue;
                    Verifier(((delegate* unmanaged[Stdcall]<nint, nint, nint, uint*, nint*, int>)F(_video, 8))(_video, texture, _enumerateur, description, &vue), "vue de l'image capturee");
                    (_entree, _vueEntree) = (texture, vue);
                }
                var flux = new FluxVideo { Actif = 1, Entree = _vueEntree };
                Verifier(((delegate* unmanaged[Stdcall]<nint, nint, nint, uint, uint, FluxVideo*, int>)F(_contexteVideo, 53))(_contexteVideo, _processeur, _vues[indice], 0, 1, &flux), "conversion NV12");
                return _textures[indice];
            }
        }

        /// <summary>La texture NV12 numéro <paramref name="indice"/>, telle que la dernière conversion l'a laissée.</summary>
        public nint Texture(int indice) => _textures[indice];

        public void Dispose()
        {
            lock (Verrou)
            {
                Relacher(_vueEntree);
                for (var i = 0; i < _textures.Length; i++)
                {
                    Relacher(_vues[i]);
                    Relacher(_textures[i]);
                    (_vues[i], _textures[i]) = (0, 0);
                }
                foreach (var objet in new[] { _processeur, _enumerateur, _contexteVideo, _video }) Relacher(objet);
                (_vueEntree, _entree, _processeur, _enumerateur, _contexteVideo, _video) = (0, 0, 0, 0, 0, 0);
            }
        }

        private static void Verifier(int resultat, string quoi)
        {
            if (resultat < 0) throw new InvalidOperationException($"carte : {quoi} (0x{resultat:X8})");
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoImage   // DXGI_OUTDUPL_FRAME_INFO
    {
        public long DernierePresentation, DerniereSouris;
        public uint ImagesCumulees;
        public int RectanglesFusionnes, ProtegeMasque;
        public int PointeurX, PointeurY, PointeurVisible;
        public uint TailleMeta, TailleFormePointeur;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct DescriptionSortie   // DXGI_OUTPUT_DESC
    {
        public fixed char Nom[32];
        public int Gauche, Haut, Droite, Bas;
        public int Attachee, Rotation;
        public nint Moniteur;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DescriptionTexture   // D3D11_TEXTURE2D_DESC
    {
        public int Largeur, Hauteur, Niveaux, Tableau, Format, Echantillons, Qualite, Usage, Liens, AccesCpu, Divers;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FluxVideo   // D3D11_VIDEO_PROCESSOR_STREAM
    {
        public int Actif;
        public uint IndiceSortie, ImageOuChamp, Passees, Futures;
        public nint SurfacesPassees, Entree, SurfacesFutures, PasseesDroite, EntreeDroite, FuturesDroite;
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

    [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(Guid* iid, nint* fabrique);
    [DllImport("d3d11.dll")] private static extern int D3D11CreateDevice(nint carte, int pilote, nint logiciel, int drapeaux, int* niveaux, int nombre, int version, nint* appareil, int* niveau, nint* contexte);
    [DllImport("mfplat.dll")] private static extern int MFCreateDXGIDeviceManager(uint* jeton, nint* gestionnaire);
    [DllImport("user32.dll")] private static extern bool GetCursorInfo(InfoCurseur* info);
    [DllImport("user32.dll")] private static extern bool GetIconInfo(nint icone, out InfoIcone info);
    [DllImport("user32.dll")] private static extern bool DrawIconEx(nint hdc, int x, int y, nint icone, int l, int h, int pas, nint pinceau, int drapeaux);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint objet);
}
