using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ElneRel.Relais;

/// Capture et curseur X11 (l'écran affiché à l'utilisateur) — lecture seule,
/// aucun compositeur : XShm, flèche XFixes, géométrie XRandr.
[SupportedOSPlatform("linux")]
internal sealed partial class EcranX11 : IDisposable
{
    private readonly nint _affichage;
    private readonly nint _racine;
    private readonly bool _xshm;
    private readonly bool _xfixes;
    private readonly bool _xrandr;
    private nint _image;

    private const int ZPixmap = 2;
    private const string X11 = "libX11.so.6";
    private const string Xext = "libXext.so.6";
    private const string Xrandr = "libXrandr.so.2";
    private const string Xfixes = "libXfixes.so.3";
    private const string Libc = "libc";

    /// Cause du dernier `Instance == null` — à remonter au pairage pour la
    /// raison qui s'affiche.
    public static string Raison
    {
        get
        {
            if (Partage.Value != null)
                return EstWayland ? "session Wayland : seules les fenetres X11 (XWayland) sont visibles" : "";
            Ouvrir(out var raison);
            return raison;
        }
    }

    private static readonly Lazy<EcranX11?> Partage = new(() => Ouvrir(out _));

    /// Session Wayland : XOpenDisplay réussit quand même — XWayland —, mais le
    /// curseur et les applis natives y sont invisibles ; on le sait tôt.
    public static bool EstWayland
        => Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") == "wayland"
           || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    /// Une Display X n'est pas thread-safe : la capture et le suivi curseur
    /// partagent cette instance, tout appel passe par un seul fil à la fois
    /// grâce à ce verrou.
    private readonly Lock _verrou = new();
    private readonly unsafe InfoSegment* _segment = (InfoSegment*)NativeMemory.AllocZeroed((nuint)sizeof(InfoSegment));

    private unsafe EcranX11(nint affichage)
    {
        _affichage = affichage;
        _racine = XDefaultRootWindow(affichage);
        _xshm = Essayer(() => XShmQueryExtension(affichage) != 0) && Environment.GetEnvironmentVariable("ELNEREL_SANS_XSHM") != "1";
        _xfixes = Essayer(() => XFixesQueryExtension(affichage, out _, out _) != 0);
        _xrandr = Essayer(() => XRRQueryExtension(affichage, out _, out _) != 0);
    }

    /// Bibliothèque X11 absente (image minimale sans libXfixes/libXrandr) :
    /// chaque extension se désactive seule.
    private static bool Essayer(Func<bool> appel)
    {
        try { return appel(); } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// Diagnostic du dernier XOpenDisplay raté (champ « code » d'un XErrorEvent),
    /// pour la raison du pairage côté master.
    internal static int DerniereErreur;

    [UnmanagedCallersOnly]
    private static unsafe int ErreurX(nint affichage, nint evenement)
    {
        DerniereErreur = ((byte*)evenement)[32];
        return 0;
    }

    public static EcranX11? Instance => Partage.Value;

    /// Ouvre l'affichage de DISPLAY ; null avec la raison quand il n'y en a pas.
    private static unsafe EcranX11? Ouvrir(out string raison)
    {
        var nom = Environment.GetEnvironmentVariable("DISPLAY");
        try
        {
            XInitThreads();
            XSetErrorHandler(&ErreurX);
            DerniereErreur = 0;
            // DISPLAY lu côté .NET : une valeur posée par le processus lui-même n'atteint pas getenv.
            var chaine = string.IsNullOrEmpty(nom) ? 0 : Marshal.StringToCoTaskMemUTF8(nom);
            var affichage = XOpenDisplay(chaine);
            Marshal.FreeCoTaskMem(chaine);
            if (affichage == 0)
            {
                raison = string.IsNullOrEmpty(nom)
                    ? "aucun affichage X11 (DISPLAY vide)"
                    : $"affichage X11 {nom} injoignable" + (DerniereErreur != 0 ? $" (erreur X {DerniereErreur})" : "");
                return null;
            }
            raison = "";
            return new EcranX11(affichage);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            raison = "libX11 absente : " + e.Message;
            return null;
        }
    }

    /// Détache et libère l'image XShm en cours (sans effet s'il n'y en a pas).
    private unsafe void LibererXShm()
    {
        if (_image == 0)
            return;
        if (_segment->Adresse != 0)
        {
            XShmDetach(_affichage, _segment);
            XSync(_affichage, 0);
            shmdt(_segment->Adresse);
            _segment->Adresse = 0;
        }
        DetruireImage(_image);
        _image = 0;
        _tailleImage = default;
    }

    /// XDestroyImage est une macro : on appelle la fonction de destruction de l'image.
    private static unsafe void DetruireImage(nint image)
        => ((delegate* unmanaged<nint, int>)((XImage*)image)->Detruire)(image);

    public ZoneEcran Zone(int numero)
    {
        var moniteurs = Moniteurs();
        // Infos serveur ou moniteur inconnu : la racine (numéro 0 ou out-of-range).
        if (numero >= 1 && numero <= moniteurs.Count)
            return moniteurs[numero - 1];
        lock (_verrou)
        {
            var ecran = XDefaultScreen(_affichage);
            return new ZoneEcran(0, 0, XDisplayWidth(_affichage, ecran), XDisplayHeight(_affichage, ecran));
        }
    }

    /// Moniteurs du serveur via XRandr, primaire en premier puis gauche-droite
    /// (même ordre que le chemin Windows).
    public unsafe List<ZoneEcran> Moniteurs()
    {
        var liste = new List<(ZoneEcran zone, bool principal)>();
        if (!_xrandr)
            return [];
        lock (_verrou)
        {
            nint moniteurs;
            int nombre;
            try { moniteurs = XRRGetMonitors(_affichage, _racine, 1, out nombre); }
            catch (EntryPointNotFoundException) { return []; }   // pas l'extension 1.5
            if (moniteurs == 0)
                return [];
            for (var i = 0; i < nombre; i++)
            {
                var m = ((InfoMoniteur*)moniteurs)[i];
                liste.Add((new ZoneEcran(m.X, m.Y, m.Largeur, m.Hauteur), m.Principal != 0));
            }
            XRRFreeMonitors(moniteurs);
        }
        return liste.OrderByDescending(t => t.principal).ThenBy(t => t.zone.X).Select(t => t.zone).ToList();
    }

    /// Coordonnée 0..1 (fraction du moniteur destination) -> point du bureau X11.
    public (int x, int y) VersBureau(int numero, double x, double y)
    {
        var zone = Zone(numero);
        return (
            zone.X + (int)Math.Round(Math.Clamp(x, 0, 1) * (zone.Largeur - 1)),
            zone.Y + (int)Math.Round(Math.Clamp(y, 0, 1) * (zone.Hauteur - 1)));
    }

    /// Capture BGRA de la zone (XShm si possible, XGetImage sinon).
    public byte[] Capturer(ZoneEcran zone, bool dessinerFleche, out (double X, double Y) curseur)
    {
        lock (_verrou)
        {
            var pixels = _xshm ? CapturerXShm(zone) : null;
            pixels ??= CapturerXGetImage(zone);
            curseur = Fleche(zone, dessinerFleche ? pixels : null);
            return pixels;
        }
    }

    private byte[]? _tampon;

    /// Même tampon réutilisé à chaque capture (taille de zone fixe en pratique) :
    /// les appelants — encodeur sur copie, compression du suivi — consomment
    /// les octets de façon synchrone, sans garder de référence.
    private byte[] Tampon(int octets)
        => _tampon is {} t && t.Length == octets ? t : _tampon = new byte[octets];

    private ValueTuple<int, int> _tailleImage;

    private unsafe byte[]? CapturerXShm(ZoneEcran zone)
    {
        if (_image == 0 || _tailleImage != (zone.Largeur, zone.Hauteur))
        {
            LibererXShm();
            var ecran = XDefaultScreen(_affichage);
            var segment = _segment;
            _image = XShmCreateImage(_affichage, XDefaultVisual(_affichage, ecran), (uint)XDefaultDepth(_affichage, ecran),
                                     ZPixmap, 0, segment, (uint)zone.Largeur, (uint)zone.Hauteur);
            if (_image == 0)
                return null;
            var image = (XImage*)_image;
            _segment->Id = shmget(0, (nuint)(image->OctetsParLigne * image->Hauteur), 0x380 /* IPC_CREAT | 0600 */);
            if (_segment->Id < 0)
            {
                DetruireImage(_image);
                _image = 0;
                return null;
            }
            _segment->Adresse = shmat(_segment->Id, 0, 0);
            image->Donnees = _segment->Adresse;
            _segment->LectureSeule = 0;
            var attache = XShmAttach(_affichage, segment) != 0;
            XSync(_affichage, 0);
            // Marquer le segment pour suppression : il disparaît tout seul à
            // l'arrêt du relais même si la libération échoue.
            shmctl(_segment->Id, 0 /* IPC_RMID */, 0);
            if (!attache)
            {
                LibererXShm();
                return null;
            }
            _tailleImage = (zone.Largeur, zone.Hauteur);
        }
        return XShmGetImage(_affichage, _racine, _image, zone.X, zone.Y, ulong.MaxValue) != 0
            ? Copier((XImage*)_image, zone)
            : null;
    }

    private unsafe byte[] CapturerXGetImage(ZoneEcran zone)
    {
        var image = XGetImage(_affichage, _racine, zone.X, zone.Y, (uint)zone.Largeur, (uint)zone.Hauteur, ulong.MaxValue, ZPixmap);
        if (image == 0)
            throw new InvalidOperationException("capture X11 refusee (XGetImage)");
        try { return Copier((XImage*)image, zone); }
        finally { DetruireImage(image); }
    }

    private unsafe byte[] Copier(XImage* image, ZoneEcran zone)
    {
        if (image->BitsParPixel != 32)
            throw new InvalidOperationException($"ecran X11 en {image->BitsParPixel} bits par pixel : seul 24/32 bits est pris en charge");
        var lignePixels = zone.Largeur * 4;
        var pixels = Tampon(lignePixels * zone.Hauteur);
        fixed (byte* dest = pixels)
        {
            var source = (byte*)image->Donnees;
            if (image->OctetsParLigne == lignePixels)
                Buffer.MemoryCopy(source, dest, pixels.Length, pixels.Length);
            else
                for (var ligne = 0; ligne < zone.Hauteur; ligne++)
                    Buffer.MemoryCopy(source + ligne * image->OctetsParLigne, dest + ligne * lignePixels, lignePixels, lignePixels);
        }
        return pixels;
    }

    private unsafe (double X, double Y) Fleche(ZoneEcran zone, byte[]? pixels)
    {
        // La vraie image du curseur (XFixes), composée au-dessus de la capture
        // avant l'envoi ; sans elle, la position vient de XQueryPointer.
        XFixesImage* curseurImage = null;
        if (_xfixes)
            curseurImage = (XFixesImage*)XFixesGetCursorImage(_affichage);
        try
        {
            int x, y;
            if (curseurImage != null)
                (x, y) = (curseurImage->X, curseurImage->Y);
            else if (XQueryPointer(_affichage, _racine, out _, out _, out x, out y, out _, out _, out _) == 0)
                return (-1, -1);
            var (fx, fy) = ((double)(x - zone.X) / zone.Largeur, (double)(y - zone.Y) / zone.Hauteur);
            if (fx is < 0 or > 1 || fy is < 0 or > 1)
                return (-1, -1);
            if (pixels != null && curseurImage != null)
                Dessiner(curseurImage, pixels, zone);
            return (fx, fy);
        }
        finally
        {
            if (curseurImage != null)
                XFree((nint)curseurImage);
        }
    }

    /// Composition alpha (source prémultipliée) sur les pixels BGRA.
    private static unsafe void Dessiner(XFixesImage* image, byte[] pixels, ZoneEcran zone)
    {
        var depart = image->X - image->PointeX - zone.X;
        var hautDepart = image->Y - image->PointeY - zone.Y;
        var image32 = (nuint*)image->Pixels;
        for (var ligne = 0; ligne < image->Hauteur; ligne++)
        {
            var rangee = hautDepart + ligne;
            if (rangee < 0 || rangee >= zone.Hauteur)
                continue;
            for (var colonne = 0; colonne < image->Largeur; colonne++)
            {
                var x = depart + colonne;
                var pixel = (uint)image32[ligne * image->Largeur + colonne];
                var alpha = pixel >> 24;
                if (x < 0 || x >= zone.Largeur || alpha == 0)
                    continue;
                var deb = (rangee * zone.Largeur + x) * 4;
                for (var canal = 0; canal < 3; canal++)
                {
                    var c = pixel >> 8 * canal & 0xFF;
                    pixels[deb + canal] = (byte)Math.Min(255, c + pixels[deb + canal] * (255 - alpha) / 255);
                }
            }
        }
    }

    /// Nom standardisé de la forme du curseur système (null si inconnue).
    public unsafe string? FormeCurseur()
    {
        if (!_xfixes)
            return null;
        lock (_verrou)
        {
            var image = (XFixesImage*)XFixesGetCursorImage(_affichage);
            if (image == null)
                return null;
            try
            {
                return Marshal.PtrToStringUTF8(image->Nom) switch
                {
                    "xterm" or "ibeam" or "text" => "texte",
                    "hand1" or "hand2" or "pointer" or "pointing_hand" => "main",
                    "watch" or "wait" => "attente",
                    "left_ptr_watch" or "progress" => "attente-fleche",
                    "cross" or "crosshair" or "tcross" => "croix",
                    "nw-resize" or "se-resize" or "nwse-resize" or "top_left_corner" or "bottom_right_corner" or "size_fdiag" => "redim-nwse",
                    "ne-resize" or "sw-resize" or "nesw-resize" or "size_bdiag" or "top_right_corner" or "bottom_left_corner" => "redim-nesw",
                    "e-resize" or "w-resize" or "size_hor" or "ew-resize" or "col-resize" or "sb_h_double_arrow" => "redim-we",
                    "s-resize" or "size_ver" or "n-resize" or "ns-resize" or "row-resize" or "sb_v_double_arrow" => "redim-ns",
                    "fleur" or "move" or "size_all" or "all-scroll" => "redim-tout",
                    "crossed_circle" or "forbidden" or "not-allowed" => "interdit",
                    "help" or "question_arrow" or "whats_this" => "aide",
                    _ => null,
                };
            }
            finally
            {
                XFree((nint)image);
            }
        }
    }

    /// Image complète du curseur (PNG, alpha non prémultiplié) uniquement si
    /// elle a changé depuis `connue` — le suivi la relaie ainsi (une forme = une
    /// image, pas une par mouvement). Série | 1 : jamais 0.
    public unsafe (nint serie, string? argbBase64, int pointeX, int pointeY) FlecheAPart(nint connue)
    {
        if (!_xfixes)
            return (0, null, 0, 0);
        lock (_verrou)
        {
            var image = (XFixesImage*)XFixesGetCursorImage(_affichage);
            if (image == null)
                return (0, null, 0, 0);
            try
            {
                var serie = (nint)image->Serie | 1;
                if (serie == connue || image->Largeur == 0 || image->Hauteur == 0)
                    return (serie, null, 0, 0);
                var pixels = new byte[image->Largeur * image->Hauteur * 4];
                var image32 = (nuint*)image->Pixels;
                for (var i = 0; i < image->Largeur * image->Hauteur; i++)
                {
                    var pixel = (uint)image32[i];
                    var alpha = pixel >> 24;
                    for (var j = 0; j < 3; j++)
                    {
                        var canal = pixel >> (16 - 8 * j) & 0xFF;
                        pixels[i * 4 + j] = (byte)(alpha == 0 ? 0 : Math.Min(255, canal * 255 / alpha));
                    }
                    pixels[i * 4 + 3] = (byte)alpha;
                }
                return (serie, Convert.ToBase64String(ImagePng.Ecrire(image->Largeur, image->Hauteur, pixels)), image->PointeX, image->PointeY);
            }
            finally
            {
                XFree((nint)image);
            }
        }
    }

    /// Les fenêtres de premier niveau, la plus haute d'abord : la pile du gestionnaire de fenêtres
    /// (_NET_CLIENT_LIST_STACKING), ou sans lui les enfants de la racine. Sans `toutes`, seules les
    /// fenêtres affichées ou réduites, hors menus et bulles (override-redirect).
    public unsafe List<FenetresBureau.Fenetre> Fenetres(bool toutes)
    {
        lock (_verrou)
        {
            var pile = Longs(_racine, "_NET_CLIENT_LIST_STACKING") is { Length: > 0 } clients
                ? clients.Select(c => (nint)c).ToArray() : Enfants(_racine);
            var active = Longs(_racine, "_NET_ACTIVE_WINDOW") is [var a, ..] ? (nint)a : 0;
            if (active == 0) XGetInputFocus(_affichage, out active, out _);
            var cachee = (long)Atome("_NET_WM_STATE_HIDDEN");
            var liste = new List<FenetresBureau.Fenetre>();
            foreach (var haut in pile.Reverse())
            {
                // Sous un gestionnaire qui encadre les fenêtres, celle de l'application porte WM_STATE.
                var w = Client(haut) is var c && c != 0 ? c : haut;
                AttributsFenetre attributs;
                if (XGetWindowAttributes(_affichage, w, &attributs) == 0) continue;
                var visible = attributs.EtatCarte == 2;   // IsViewable
                var reduite = Longs(w, "WM_STATE") is [3, ..] || Longs(w, "_NET_WM_STATE")?.Contains(cachee) == true;
                if (!toutes && (!visible && !reduite || attributs.SansGestionnaire != 0)) continue;
                XTranslateCoordinates(_affichage, w, _racine, 0, 0, out var x, out var y, out _);
                var pid = Longs(w, "_NET_WM_PID") is [var p, ..] ? (int)p : 0;
                liste.Add(new FenetresBureau.Fenetre(Texte(w, "_NET_WM_NAME") ?? Texte(w, "WM_NAME") ?? "",
                    Texte(w, "WM_CLASS")?.Split('\0') is [_, var classe, ..] ? classe : "", pid, NomProcessus(pid),
                    x, y, attributs.Largeur, attributs.Hauteur, visible, reduite, active != 0 && (active == w || active == haut)));
            }
            return liste;
        }
    }

    /// La fenêtre de l'application sous `fenetre` (elle-même ou un descendant) : celle qui porte WM_STATE ; 0 sinon.
    private nint Client(nint fenetre)
        => Longs(fenetre, "WM_STATE") is not null ? fenetre : Enfants(fenetre).Select(Client).FirstOrDefault(c => c != 0);

    private unsafe nint[] Enfants(nint fenetre)
    {
        if (XQueryTree(_affichage, fenetre, out _, out _, out var enfants, out var nombre) == 0) return [];
        var liste = new ReadOnlySpan<nint>((void*)enfants, (int)nombre).ToArray();
        if (enfants != 0) XFree(enfants);
        return liste;
    }

    /// Le nom du processus, lu dans /proc comme pour « ps » ; vide sans pid ou s'il a fini.
    private static string NomProcessus(int pid)
    {
        if (pid <= 0) return "";
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return ""; }
    }

    private nint Atome(string nom) => XInternAtom(_affichage, nom, 0);

    /// Une propriété de la fenêtre (jusqu'à 4 Ko) : ses octets et son type ; null si elle n'y est pas.
    private (byte[] Octets, nint Type)? Propriete(nint fenetre, string nom)
    {
        if (XGetWindowProperty(_affichage, fenetre, Atome(nom), 0, 1024, 0, 0, out var type, out var format,
                out var nombre, out _, out var donnees) != 0 || type == 0)
            return null;
        try
        {
            // Format 32 : des long C, 8 octets en 64 bits.
            var octets = new byte[(int)nombre * (format == 8 ? 1 : format == 16 ? 2 : 8)];
            Marshal.Copy(donnees, octets, 0, octets.Length);
            return (octets, type);
        }
        finally { XFree(donnees); }
    }

    private long[]? Longs(nint fenetre, string nom)
        => Propriete(fenetre, nom) is { } p ? MemoryMarshal.Cast<byte, long>(p.Octets).ToArray() : null;

    /// Une propriété texte : UTF8_STRING, ou STRING en Latin-1.
    private string? Texte(nint fenetre, string nom)
        => Propriete(fenetre, nom) is { } p ? (p.Type == 31 ? Encoding.Latin1 : Encoding.UTF8).GetString(p.Octets).TrimEnd('\0') : null;

    public unsafe void Dispose()
    {
        lock (_verrou)
        {
            LibererXShm();
            XCloseDisplay(_affichage);
            NativeMemory.Free(_segment);
        }
    }

    [LibraryImport(X11)]
    private static partial int XInitThreads();

    [LibraryImport(X11)]
    private static partial nint XOpenDisplay(nint nom);

    [LibraryImport(X11)]
    private static unsafe partial nint XSetErrorHandler(delegate* unmanaged<nint, nint, int> gestionnaire);

    [LibraryImport(X11)]
    private static partial int XCloseDisplay(nint affichage);

    [LibraryImport(X11)]
    private static partial nint XDefaultRootWindow(nint affichage);

    [LibraryImport(X11)]
    private static partial int XDefaultScreen(nint affichage);

    [LibraryImport(X11)]
    private static partial nint XDefaultVisual(nint affichage, int ecran);

    [LibraryImport(X11)]
    private static partial int XDefaultDepth(nint affichage, int ecran);

    [LibraryImport(X11)]
    private static partial int XDisplayWidth(nint affichage, int ecran);

    [LibraryImport(X11)]
    private static partial int XDisplayHeight(nint affichage, int ecran);

    [LibraryImport(X11)]
    private static partial int XSync(nint affichage, int jeter);

    [LibraryImport(X11)]
    private static partial int XFree(nint donnees);

    [LibraryImport(X11)]
    private static partial nint XGetImage(nint affichage, nint dessin, int x, int y, uint l, uint h, ulong plans, int format);

    [LibraryImport(X11)]
    private static partial int XQueryTree(nint affichage, nint fenetre, out nint racine, out nint parent, out nint enfants, out uint nombre);

    [LibraryImport(X11)]
    private static unsafe partial int XGetWindowAttributes(nint affichage, nint fenetre, AttributsFenetre* attributs);

    [LibraryImport(X11)]
    private static partial int XTranslateCoordinates(nint affichage, nint source, nint destination, int x, int y,
                                                     out int xDestination, out int yDestination, out nint enfant);

    [LibraryImport(X11)]
    private static partial int XGetInputFocus(nint affichage, out nint fenetre, out int retour);

    [LibraryImport(X11, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint XInternAtom(nint affichage, string nom, int seulementSiExiste);

    [LibraryImport(X11)]
    private static partial int XGetWindowProperty(nint affichage, nint fenetre, nint propriete, nint decalage, nint longueur,
                                                  int supprimer, nint type, out nint typeRendu, out int format,
                                                  out nuint nombre, out nuint restant, out nint donnees);

    [LibraryImport(X11)]
    private static partial int XQueryPointer(nint affichage, nint fenetre, out nint racine, out nint enfant,
                                             out int xRacine, out int yRacine, out int x, out int y, out uint masque);

    [LibraryImport(Xext)]
    private static partial int XShmQueryExtension(nint affichage);

    [LibraryImport(Xext)]
    private static unsafe partial nint XShmCreateImage(nint affichage, nint visuel, uint profondeur, int format, nint donnees, InfoSegment* segment, uint l, uint h);

    [LibraryImport(Xext)]
    private static unsafe partial int XShmAttach(nint affichage, InfoSegment* segment);

    [LibraryImport(Xext)]
    private static unsafe partial int XShmDetach(nint affichage, InfoSegment* segment);

    [LibraryImport(Xext)]
    private static partial int XShmGetImage(nint affichage, nint dessin, nint image, int x, int y, ulong plans);

    [LibraryImport(Xrandr)]
    private static partial int XRRQueryExtension(nint affichage, out int evenement, out int erreur);

    [LibraryImport(Xrandr)]
    private static partial nint XRRGetMonitors(nint affichage, nint fenetre, int actifs, out int nombre);

    [LibraryImport(Xrandr)]
    private static partial void XRRFreeMonitors(nint moniteurs);

    [LibraryImport(Xfixes)]
    private static partial int XFixesQueryExtension(nint affichage, out int evenement, out int erreur);

    [LibraryImport(Xfixes)]
    private static partial nint XFixesGetCursorImage(nint affichage);

    [LibraryImport(Libc)]
    private static partial int shmget(int cle, nuint taille, int drapeaux);

    [LibraryImport(Libc)]
    private static partial nint shmat(int id, nint adresse, int drapeaux);

    [LibraryImport(Libc)]
    private static partial int shmdt(nint adresse);

    [LibraryImport(Libc)]
    private static partial int shmctl(int id, int commande, nint tampon);

    public sealed record ZoneEcran(int X, int Y, int Largeur, int Hauteur);

    private struct InfoMoniteur
    {
        public nuint Nom;
        public int Principal;
        public int Automatique;
        public int Sorties;
        public int X;
        public int Y;
        public int Largeur;
        public int Hauteur;
        public int LargeurMm;
        public int HauteurMm;
        public nint ListeSorties;
    }

    private struct InfoSegment
    {
        public nuint Segment;      // XShmSegmentInfo (SysV) : shmseg, shmid, shmaddr, readOnly
        public int Id;
        public nint Adresse;
        public int LectureSeule;
    }

    private struct XFixesImage
    {
        public short X;
        public short Y;
        public ushort Largeur;
        public ushort Hauteur;
        public ushort PointeX;
        public ushort PointeY;
        public nuint Serie;
        public nint Pixels;
        public nuint Atome;
        public nint Nom;
    }

    /// XWindowAttributes (64 bits Linux), les seuls champs lus.
    [StructLayout(LayoutKind.Explicit, Size = 136)]
    private struct AttributsFenetre
    {
        [FieldOffset(8)] public int Largeur;
        [FieldOffset(12)] public int Hauteur;
        [FieldOffset(92)] public int EtatCarte;           // map_state
        [FieldOffset(120)] public int SansGestionnaire;   // override_redirect
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct XImage
    {
        // 64 bits Linux : pointeurs et unsigned long sur 8 octets.
        [FieldOffset(0)] public int Largeur;
        [FieldOffset(4)] public int Hauteur;
        [FieldOffset(16)] public nint Donnees;
        [FieldOffset(40)] public int Profondeur;
        [FieldOffset(44)] public int OctetsParLigne;
        [FieldOffset(48)] public int BitsParPixel;
        [FieldOffset(96)] public nint Detruire;        // f (XImage*) -> int
    }
}
