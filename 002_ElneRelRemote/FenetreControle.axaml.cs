using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElneRel.Protocole;
using ElneRel.Relais;
using ElneRel.Remote.Modeles;
using ElneRel.Support;
using Brushes = Avalonia.Media.Brushes;

namespace ElneRel.Remote;

public partial class FenetreControle : Window
{
    private const string Hote = "127.0.0.1";
    /// <summary>Touches virtuelles Windows : Ctrl gauche, Ctrl droit, Alt droit (AltGr).</summary>
    private const int VkCtrlG = 0xA2, VkCtrlD = 0xA3, VkAltD = 0xA5;
    /// <summary>Côté des tuiles de la vidéo, comme l'agent les découpe (EcranTuiles.cs).</summary>
    private const int CoteTuile = 128;
    /// <summary>Les flèches du haut passent sous la barre d'outils.</summary>
    private const double MargeHautBoutons = 56;

    /// <summary>Une session par ID vient de s'ouvrir ou de se fermer.</summary>
    public static event Action? SessionsParIdChange;

    /// <summary>Vrai tant qu'une fenêtre de contrôle est ouverte.</summary>
    public static bool SessionOuverte => Ouvertes.Count > 0;

    /// <summary>Les PC ouverts par ID (et code) dans une fenêtre de contrôle.</summary>
    public static List<Ordinateur> SessionsParId() =>
        Ouvertes.Values.Select(f => f._ordinateur).Where(o => o.ParId).ToList();

    /// <summary>Ouvre la fenêtre de contrôle du PC, ou ramène devant celle déjà ouverte.</summary>
    public static void Ouvrir(Ordinateur ordinateur)
    {
        if (Ouvertes.TryGetValue(ordinateur.Client, out var ouverte))
        {
            ouverte.Activate();
            return;
        }
        var fenetre = new FenetreControle(ordinateur);
        Ouvertes[ordinateur.Client] = fenetre;
        fenetre.Show();
        SessionsParIdChange?.Invoke();
    }

    private readonly Ordinateur _ordinateur;
    private readonly ControleVue _vue = new(() => DateTime.Now, () => DateTime.UtcNow);
    private readonly CancellationTokenSource _fin = new();
    private CancellationTokenSource? _session;
    private readonly Channel<Requete> _entrees = Channel.CreateUnbounded<Requete>(new UnboundedChannelOptions { SingleReader = true });
    private readonly JournalMesures _journalMesures = new(System.IO.Path.Combine(ModeSupport.DossierDonnees, JournalMesures.NomFichier));
    private readonly SynchroPressePapiers _synchro = new();
    private readonly AvaloniaList<MessageChat> _messages = new();
    private readonly SemaphoreSlim _uneLiaisonChat = new(1, 1);
    private readonly object _verrouCode = new();
    private readonly DispatcherTimer _minuterieAccord = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private DispatcherTimer _minuterieCopie = null!;
    private DispatcherTimer? _minuterieVue;

    // Écran du client et image affichée.
    private WriteableBitmap? _image;
    private int _ecran, _ecranLargeur, _ecranHauteur, _moniteurs;
    private string? _resolution;
    private ZoneVue? _zoneVue;
    private bool _vueComprise;
    private LiaisonFlux? _fluxVue;
    private bool _fluxCoupe;
    private int _finClient;
    private DateTime _finA;
    private (DateTime, bool?)? _redemarrage;
    private readonly Queue<ZoneVue?> _vuesDecodeur = new();
    private HashSet<int>? _tuilesAPoser;
    private IDecodeurVideo? _decodeur;
    private bool _attenteCle, _cleConnue;
    private int _demanderCle;
    private Codec _codec;
    private bool _sansVideo;
    private int _qualite = 1;
    private bool _avecFond, _sansCurseur;
    // Réglages de la demande d'image ponctuelle (ecran-image).
    private bool _clientTexte, _ecranDehors, _virgule444, _postdecodage, _qualiteFixe, _appliquerCurseur, _montrerCurseur;
    private int _ecrans, _etalonnage, _latence;

    // Vue en taille réelle et pilotage au bord.
    private bool _tailleReelle, _barresVue;
    private readonly List<(Button, bool, int)> _boutonsVue = [];
    private Point? _pointeurVue;
    private double _vueX, _vueY;
    private long _dernierPasVue, _dernierDeplacement;
    private bool _sourisEnRetard;
    private readonly RampeBord _rampeX = new(), _rampeY = new();
    private readonly Cadence _cadenceZone = new(100), _cadenceSouris = new(16);

    // Flèche du client.
    private Reponse? _reponseFleche;
    private Bitmap? _flecheImage;
    private PixelPoint _flechePointe;
    private Cursor? _flecheCurseur;
    private (double X, double Y) _curseur = (-1, -1);
    private Border? _cadreUac;

    // Clavier.
    private bool _scancodes, _clavierTexte;
    private readonly HashSet<int> _touchesEnvoyees = [];
    private readonly Dictionary<int, (int, bool)> _scanDe = [];
    private readonly HashSet<Key> _enTexte = [];
    private bool _ctrlEnAttente, _ctrlFantome, _vEnAttente, _toucheSansVk;
    private bool _raccourcisDistants, _raccourcisRendus;
    private CrochetRaccourcis? _crochet;

    // Presse-papiers et collage.
    private bool _texteAuto, _synchroEnCours;
    private uint? _copieClient;
    private CancellationTokenSource? _collage;

    // Dessin.
    private bool _dessin, _dessinEnvoye;
    private Outil _outil = Outil.Main;
    private readonly List<Point> _trait = [];
    private Point? _debutForme;
    private Task _fileDessin = Task.CompletedTask;

    // Enregistrement vidéo.
    private Enregistreur? _enregistreur;
    private bool _enregistrementDemande, _enregistrementEnCours, _voix, _halo;
    private int _hauteurVideo;

    // Session.
    private bool _voirSeulement, _confidentialite, _installationAdmin, _fermetureConfirmee;
    private Task<bool>? _demandeCode;
    private CancellationTokenSource? _son;
    private LiaisonConsole? _liaisonChat;
    private int _nonLus;

    // Affichage de la fenêtre et ligne d'état.
    private bool _pleinEcran, _statistiques, _mesureEnCours;
    private WindowState _etatAvant;
    private string? _alerte;
    private DateTime _alerteJusqua, _messageJusqua;

    public FenetreControle(Ordinateur ordinateur)
    {
        _ordinateur = ordinateur;
        InitializeComponent();
        Title = "ElneRel Remote - " + ordinateur.Titre;
        _raccourcisDistants = Preferences.RaccourcisDistants;
        _clavierTexte = Preferences.ClavierTexte;
        _voix = Preferences.VideoVoix;
        _halo = Preferences.VideoHalo;
        _hauteurVideo = Preferences.VideoHauteur;
        _texteAuto = Preferences.TexteCopieAuto;
        _statistiques = Preferences.Statistiques;
        CaseStatistiques.IsChecked = _statistiques;
        ListeChat.ItemsSource = _messages;
        InitialiserVue();
        Raccourcis();
        Clavier();
        InitialiserTexteCopie();
        TexteEtat.PropertyChanged += Etat_Change;
        PropertyChanged += Fenetre_Changee;
        // Bandeau d'accord : la personne devant le PC doit accepter la connexion.
        ChiffrementBout.AttenteAccord += SurAttenteAccord;
        ChiffrementBout.FinAccord += SurFinAccord;
        _minuterieAccord.Tick += Accord_Tick;
        // Badge de la session limitée, et code gardé tant que le flux vit.
        var badge = new MinuteurBadge { fenetre = this, minuteBadge = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) } };
        badge.minuteBadge.Tick += badge.Tic;
        ConnexionTechnicien.AdminChange += BadgeAJour;
        Closed += badge.Fermeture;
        var code = new MinuteurCode { codeGarde = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) } };
        code.codeGarde.Tick += Prolongation_Tick;
        Opened += code.Demarrer;
        Closed += code.Arreter;
        MettreAJourBadge();
        badge.minuteBadge.Start();
        Opened += Ouverte;
        Opened += (_, _) => _ = BoucleChatAsync(_fin.Token);
        Closing += FermerAvecTransferts;
        Closed += Desabonner;
        Closed += Arret_Demande;
        DragDrop.SetAllowDrop(CadreImage, true);
        CadreImage.AddHandler(DragDrop.DragOverEvent, Image_Survol);
        CadreImage.AddHandler(DragDrop.DropEvent, Image_Depot);
        _ = VerifierVoirSeulementAsync(_fin.Token);
    }

    /// <summary>Lance les boucles de la session : liaison directe, images et entrées.</summary>
    private void Demarrer()
    {
        _session?.Dispose();
        _session = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
        _ = new LancementBoucles { fenetre = this, jeton = _session.Token }.Demarrer();
    }

    /// <summary>Termine la session en cours avant une reconnexion ; faux si la fenêtre se ferme.</summary>
    private async Task<bool> FinirSessionAsync()
    {
        try { _session?.Cancel(); } catch (ObjectDisposedException) { }
        _decodeur?.Dispose();
        _decodeur = null;
        _image = null;
        await Task.Yield();
        return !_fin.IsCancellationRequested;
    }

    /// <summary>Envoie au client, dans l'ordre, les entrées de la souris et du clavier.</summary>
    private async Task BoucleEntreesAsync(CancellationToken jeton)
    {
        int echecs = 0;
        while (!jeton.IsCancellationRequested)
        {
            try
            {
                await using var liaison = await OuvrirLiaisonAsync(jeton, 12, "entrees");
                echecs = 0;
                while (await _entrees.Reader.WaitToReadAsync(jeton))
                    while (_entrees.Reader.TryRead(out var requete))
                    {
                        var rep = await liaison.EchangerAsync(requete, jeton);
                        if (!rep.Ok && FinParLeClient(rep.Erreur))
                            return;
                    }
                return;
            }
            catch (OperationCanceledException) { return; }
            catch (ChannelClosedException) { return; }
            catch (Exception ex)
            {
                if (FinParLeClient(ex.Message) || Refus(ex))
                    return;
                try { await Task.Delay(DelaiReprise(++echecs), jeton); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>Ouvre l'explorateur de fichiers entre ce PC et le client.</summary>
    private Task OuvrirGestionFichiersAsync()
    {
        var fenetre = new FenetreFichiers(_ordinateur.Titre, _ordinateur.Client,
            jeton => OuvrirLiaisonAsync(jeton, 3, "fichiers"), _ordinateur.ParId);
        fenetre.Show(this);
        return Task.CompletedTask;
    }

    /// <summary>La première image est arrivée : le clavier va à l'image.</summary>
    private void PremiereImage() => CadreImage.Focus();

    /// <summary>Bandeau de coupure : décompte avant le nouvel essai, puis annonce du retour.</summary>
    private void MontrerCoupure(int reste, int depuis, bool redemarre, string? raison = null)
    {
        var reconnexion = new ic { bek = this, depuisEssai = depuis, raison = raison };
        if (reste > 0)
            new AttenteEssai { depuis = depuis, reste = reste, reconnexion = reconnexion }.AfficherAttente();
        else if (_fluxCoupe)
            reconnexion.AfficherDepuis();
        else
            new AnnonceReconnexion { redemarre = redemarre, duree = depuis,
                contexte = new ContexteAffichage { reconnexion = reconnexion } }.Annoncer();
    }

    /// <summary>Le flux est revenu : l'écran noir est remis si la confidentialité était active.</summary>
    private Task RetablirAsync() => ReactiverConfidentialiteAsync();

    /// <summary>Colle le texte du presse-papiers local chez le client (Ctrl+V par le menu).</summary>
    private Task CollerAsync() => CollerPuisToucheAsync('V');

    /// <summary>Écrit un texte sur l'image, demandé au technicien.</summary>
    private async Task EcrireAsync(Point ou)
    {
        var texte = await Dialogue.TexteAsync(this, "Texte sur l'écran", "Texte à écrire sur l'écran du client", "");
        if (string.IsNullOrWhiteSpace(texte)) { CadreImage.Focus(); return; }
        var (x, y) = Relatif(ou);
        EnvoyerDessin(new Requete { Op = "dessin", Action = "texte", Texte = texte,
            X = x, Y = y });
        CadreImage.Focus();
    }

    /// <summary>Démarre ou arrête l'enregistrement vidéo.</summary>
    private async Task AlternerEnregistrementAsync(bool demarrer)
    {
        if (demarrer != Enregistrement)
            BasculerEnregistrement();
        await Task.CompletedTask;
    }

    private void Rec_Click(object? sender, RoutedEventArgs e) => BasculerEnregistrement();

    private void EnvoyerChat_Click(object? sender, RoutedEventArgs e)
    {
        var texte = SaisieChat.Text;
        if (string.IsNullOrWhiteSpace(texte)) return;
        SaisieChat.Text = "";
        Ajouter(texte, true);
        _ = EnvoyerChatAsync(texte);
    }

    private async Task EnvoyerChatAsync(string texte)
    {
        try
        {
            var r = await ChatAsync(texte, _fin.Token);
            if (!r.Ok) Alerter("message non remis : " + r.Erreur);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Alerter("message non remis : " + ex.Message); }
    }

    private void CopierMessages() => _ = Copie.VersAsync(this, _vue.TexteMessages(_ordinateur.Titre));

    /// <summary>Envoie un fichier du collage dans le dossier d'attente du client, en annonçant
    /// l'avancée ; rend le refus du client, ou null.</summary>
    private async Task<string?> EnvoyerPourCollerAsync(CollageFichiers.Fichier fichier, long dejaEnvoyes, long total,
        Stopwatch chrono, CancellationToken jeton)
    {
        var progres = new ProgresCollage
        {
            contexte = new ContexteCollage { dejaEnvoyes = dejaEnvoyes, chrono = chrono, total = total, fenetre = this,
                nom = System.IO.Path.GetFileName(fichier.Ici) },
        };
        await using var liaison = await OuvrirLiaisonAsync(jeton, 3, "fichiers");
        await using var source = new FluxCompte(System.IO.File.OpenRead(fichier.Ici), progres.Avancer);
        var r = await liaison.EnvoyerAsync(new Requete { Op = "put", Chemin = fichier.Labas, Taille = fichier.Taille }, source, jeton);
        return r.Ok ? null : r.Erreur ?? "refusé";
    }

    /// <summary>Envoie des fichiers de ce PC sur le Bureau du client.</summary>
    private async Task EnvoyerFichiersAsync(List<string> fichiers)
    {
        if (fichiers.Count == 0 || _voirSeulement) return;
        NoterDossier(System.IO.Path.GetDirectoryName(fichiers[0])!);
        foreach (var fichier in fichiers.Where(System.IO.File.Exists))
        {
            var nom = System.IO.Path.GetFileName(fichier);
            try
            {
                Alerter("envoi de " + nom + "...");
                var taille = new System.IO.FileInfo(fichier).Length;
                await using var liaison = await OuvrirLiaisonAsync(_fin.Token, 3, "fichiers");
                await using var source = System.IO.File.OpenRead(fichier);
                // Le Bureau : %USERPROFILE%\Desktop sous Windows, ~/Desktop ailleurs (le PC développe les variables).
                var info = await liaison.EchangerAsync(new Requete { Op = "info" }, _fin.Token);
                var bureau = RegleTransferts.AccesDistants(info.Ok ? info.Systeme : null)?.Separateur == "/" ? "%HOME%/Desktop/" : "%USERPROFILE%\\Desktop\\";
                var r = await liaison.EnvoyerAsync(new Requete { Op = "put", Chemin = bureau + nom, Taille = taille }, source, _fin.Token);
                Alerter(r.Ok ? nom + " envoyé sur le Bureau de " + _ordinateur.Titre : nom + " : " + r.Erreur);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Alerter(nom + " : " + ex.Message);
            }
        }
        CadreImage.Focus();
    }

    [LibraryImport("user32.dll")]
    private static partial short GetKeyState(int touche);

    [LibraryImport("user32.dll")]
    private static partial uint GetClipboardSequenceNumber();

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint RegisterClipboardFormatW(string format);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsClipboardFormatAvailable(uint format);

    /// <summary>Une zone de vue est suivie : l'image n'est que la portion cadrée.</summary>
    private bool ZoneActive => _zoneVue is not null;

    private sealed partial class ic
    {
        public FenetreControle bek = null!;
        public CancellationTokenSource coupure = null!;
        public CancellationToken lien;
        public Exception? erreurAffichage;
        public string? raison;
        public int depuisEssai;
    }

    void InitialiserVue()
    {
        _tailleReelle = Preferences.TailleReelle;
        _barresVue = Preferences.BarresVue;
        CreerBoutonsVue();
        AppliquerVue();
        // Pilotage au bord : la progression vient du survol du cadre d'image.
        CadreImage.AddHandler(PointerMovedEvent, Vue_Pointeur, RoutingStrategies.Tunnel, handledEventsToo: true);
        CadreImage.PointerExited += (_, e) =>
        {
            if (!e.GetCurrentPoint(CadreImage).Properties.IsLeftButtonPressed)
                _pointeurVue = null;
        };
        Defilement.ScrollChanged += (_, _) =>
        {
            ActualiserZone();
            MontrerBoutonsVue();
            // La flèche est reposée à sa position dans la nouvelle vue.
            if (FlecheClient.IsVisible && _reponseFleche is { } f)
                PoserFleche(f);
        };
    }

    void ChoisirTailleReelle(bool reelle)
    {
        Preferences.TailleReelle = _tailleReelle = reelle;
        AppliquerVue();
        if (reelle)
            Alerter("taille réelle : amenez la souris au bord de l'image pour vous déplacer");
    }

    void ChoisirBarresVue(bool barres)
    {
        Preferences.BarresVue = _barresVue = barres;
        AppliquerVue();
    }

    void AppliquerVue()
    {
        var defilement = _tailleReelle
            ? (_barresVue ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden)
            : ScrollBarVisibility.Disabled;
        Defilement.HorizontalScrollBarVisibility = defilement;
        Defilement.VerticalScrollBarVisibility = defilement;
        ImageEcran.Stretch = _tailleReelle ? Stretch.Fill : Stretch.Uniform;
        if (!_tailleReelle)
            _pointeurVue = null;
        AjusterTailleReelle();
        ActualiserZone();
        // La marge laisse la place des barres de défilement quand elles sont montrées.
        foreach (var (bouton, horizontal, sens) in _boutonsVue)
        {
            double marge = _barresVue ? 18 : 8;
            bouton.Margin = horizontal
                ? (sens < 0 ? new Thickness(marge, 0, 0, 0) : new Thickness(0, 0, marge, 0))
                : (sens < 0 ? new Thickness(0, MargeHautBoutons, 0, 0) : new Thickness(0, 0, 0, marge));
        }
        MontrerBoutonsVue();
    }

    /// <summary>
    /// Quatre petites flèches en itinéraire libre, invisibles au repos : elles ne se montrent
    /// que quand il y a du défilement à actionner sur cet axe.
    /// </summary>
    void CreerBoutonsVue()
    {
        var concept = (Panel)CadreImage.Child!;
        int index = concept.Children.IndexOf(FlecheClient) + 1;
        (string Nom, string Geometrie, bool Horizontal, int Sens)[] boutons =
        [
            ("Aller tout à gauche", "M15 5 L8 12 L15 19", true, -1),
            ("Aller tout à droite", "M9 5 L16 12 L9 19", true, 1),
            ("Aller tout en haut", "M5 15 L12 8 L19 15", false, -1),
            ("Aller tout en bas", "M5 9 L12 16 L19 9", false, 1),
        ];
        foreach (var (nom, geometrie, horizontal, sens) in boutons)
        {
            var bouton = new Button
            {
                Focusable = false,
                IsVisible = false,
                Opacity = 0.35,
                Padding = new Thickness(0),
                Width = horizontal ? 26 : 56,
                Height = horizontal ? 56 : 26,
                CornerRadius = new CornerRadius(8),
                Background = FondBoutonVue,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = !horizontal ? HorizontalAlignment.Center :
                    sens < 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = horizontal ? VerticalAlignment.Center :
                    sens < 0 ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                Content = new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse(geometrie),
                    Width = 16,
                    Height = 16,
                    Stretch = Stretch.Uniform,
                    Stroke = Brushes.White,
                    StrokeThickness = 2.4,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                },
            };
            bouton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
            { Setters = { new Setter(ContentPresenter.BackgroundProperty, FondBoutonVue) } });
            bouton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>())
            { Setters = { new Setter(ContentPresenter.BackgroundProperty, FondBoutonVue) } });
            ToolTip.SetTip(bouton, nom);
            AutomationProperties.SetName(bouton, nom);
            bouton.PointerEntered += (_, _) => bouton.Opacity = 0.95;
            bouton.PointerExited += (_, _) => bouton.Opacity = 0.35;
            bouton.Click += (_, _) => SauterVue(horizontal, sens);
            concept.Children.Insert(index++, bouton);
            _boutonsVue.Add((bouton, horizontal, sens));
        }
    }

    /// <summary>
    /// Montre les boutons sur les seuls axes qui ont encore du défilement à actionner ; un axe
    /// qui tient en entier reste sans bouton.
    /// </summary>
    void MontrerBoutonsVue()
    {
        var vue = Defilement.Viewport;
        var etendue = Defilement.Extent;
        var position = Defilement.Offset;
        foreach (var (bouton, horizontal, sens) in _boutonsVue)
            bouton.IsVisible = horizontal
                ? VueEcran.BoutonUtile(sens, _tailleReelle, position.X, etendue.Width, vue.Width)
                : VueEcran.BoutonUtile(sens, _tailleReelle, position.Y, etendue.Height, vue.Height);
    }

    void SauterVue(bool horizontal, int sens)
    {
        var vue = Defilement.Viewport;
        var etendue = Defilement.Extent;
        var position = Defilement.Offset;
        if (!horizontal)
            (_vueX, _vueY) = (position.X, VueEcran.Bout(sens, etendue.Height, vue.Height));
        else
            (_vueX, _vueY) = (VueEcran.Bout(sens, etendue.Width, vue.Width), position.Y);
        PoserVue(new Vector(VueEcran.AuPixel(_vueX, RenderScaling), VueEcran.AuPixel(_vueY, RenderScaling)), position);
        ActualiserZone(forcer: true);
        MontrerBoutonsVue();
        CadreImage.Focus();
    }

    /// <summary>Maintient la zone observée du client sur la portion cadrée : elle suit
    /// le défilement commandé en local. La vue partielle n'est
    /// envoyée qu'à un client qui la comprend (ecran-vue) ; un poste plus ancien garde l'image
    /// entière.</summary>
    void ActualiserZone(bool forcer = false)
    {
        ZoneVue? zone = null;
        if (_tailleReelle && !Enregistrement && _ecranLargeur > 0
            && Defilement.Viewport is { Width: > 0, Height: > 0 } vue)
        {
            double facteur = RenderScaling;
            var position = Defilement.Offset;
            var brute = new ZoneVue((int)Math.Floor(position.X * facteur), (int)Math.Floor(position.Y * facteur),
                (int)Math.Ceiling(vue.Width * facteur) + 1, (int)Math.Ceiling(vue.Height * facteur) + 1);
            zone = VueEcran.Suivre(_zoneVue, brute, _ecranLargeur, _ecranHauteur);
        }
        if (zone == _zoneVue)
            return;
        // Pendant le pilotage au bord, la cadence espace les envois de zone.
        if (!forcer && (_minuterieVue?.IsEnabled ?? false) && !_cadenceZone.Permis(Environment.TickCount64))
            return;
        _zoneVue = zone;
        if (_vueComprise && _fluxVue is { } flux)
            _ = EnvoyerZoneAsync(flux, zone);
    }

    async Task EnvoyerZoneAsync(LiaisonFlux flux, ZoneVue? zone)
    {
        try
        {
            await flux.EnvoyerAsync(new Requete { Op = "ecran-vue", Vue = zone }, _fin.Token);
        }
        catch (Exception) { }
    }

    bool PreparerImage(Reponse r, bool nouvelle)
    {
        var (largeur, hauteur) = r.Vue is not null ? (r.Largeur, r.Hauteur) : (r.LargeurImage, r.HauteurImage);
        if (!nouvelle && _image != null
            && _image.PixelSize.Width == largeur && _image.PixelSize.Height == hauteur)
            return false;
        var ancienne = _image;
        _image = new WriteableBitmap(new PixelSize(largeur, hauteur), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Opaque);
        if (ancienne is null)
            Dispatcher.UIThread.Post(PremiereImage);
        // Vue partielle : le cadre part d'un fond noir hors de la zone reçue.
        if (r.Vue is not null)
        {
            using var cadre = _image.Lock();
            var vide = new byte[largeur * 4];
            for (int ligne = 0; ligne < hauteur; ligne++)
                Marshal.Copy(vide, 0, cadre.Address + ligne * cadre.RowBytes, largeur * 4);
        }
        ImageEcran.Source = _image;
        ancienne?.Dispose();
        TexteAttente.IsVisible = false;
        return true;
    }

    /// <summary>Écrit un bloc reçu dans le cadre affiché, ramené à l'échelle de la zone de vue.</summary>
    static void Coller(ILockedFramebuffer cadre, byte[] pixels, int debut, int pas,
        int x, int y, int l, int h, int imageL, int imageH, ZoneVue? vue)
    {
        ZoneVue zone = vue ?? new ZoneVue(0, 0, imageL, imageH);
        // Le bloc et la zone doivent partir de l'intérieur du cadre.
        if (x < 0 || y < 0 || l <= 0 || h <= 0 || imageL <= 0 || imageH <= 0
            || zone.L <= 0 || zone.H <= 0 || zone.X < 0 || zone.Y < 0
            || zone.X > cadre.Size.Width || zone.Y > cadre.Size.Height)
            return;
        // Même taille que l'image : un collage par rang, sans mise à l'échelle.
        if (zone.L == imageL && zone.H == imageH)
        {
            int largeurUtile = Math.Min(l, cadre.Size.Width - x - zone.X);
            int h1 = Math.Min(h, cadre.Size.Height - y - zone.Y);
            for (int ligne = 0; ligne < h1 && largeurUtile > 0; ligne++)
            {
                Marshal.Copy(pixels, debut + ligne * pas,
                    cadre.Address + (y + zone.Y + ligne) * cadre.RowBytes + (x + zone.X) * 4, largeurUtile * 4);
            }
            return;
        }
        // Portion du cadre couverte par le bloc, bornée au cadre.
        int colonne0 = (int)Math.Min((long)x * zone.L / imageL, cadre.Size.Width - zone.X);
        int colonne1 = (int)Math.Min((((long)x + l) * zone.L + imageL - 1) / imageL, cadre.Size.Width - zone.X);
        int ligne0 = (int)Math.Min((long)y * zone.H / imageH, cadre.Size.Height - zone.Y);
        int ligne1 = (int)Math.Min((((long)y + h) * zone.H + imageH - 1) / imageH, cadre.Size.Height - zone.Y);
        if (colonne1 <= colonne0)
            return;
        int[] colonnes = new int[colonne1 - colonne0];
        var mots = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, int>((ReadOnlySpan<byte>)pixels);
        for (int ecranLigne = ligne0; ecranLigne < ligne1; ecranLigne++)
        {
            // La ligne source est bornée au bloc reçu.
            int rangee = Math.Clamp(VueEcran.DansImage(ecranLigne, imageH, zone.H), y, y + h - 1) - y;
            int source = (debut + rangee * pas) / 4;
            for (int ecranColonne = colonne0; ecranColonne < colonne1; ecranColonne++)
            {
                // La colonne source est bornée au bloc reçu, comme la ligne.
                int col = Math.Clamp(VueEcran.DansImage(ecranColonne, imageL, zone.L), x, x + l - 1) - x;
                colonnes[ecranColonne - colonne0] = mots[source + col];
            }
            Marshal.Copy(colonnes, 0, cadre.Address + (ecranLigne + zone.Y) * cadre.RowBytes + (colonne0 + zone.X) * 4, colonnes.Length);
        }
    }

    /// <summary>L'image occupe ses pixels réels (taille réelle) ou le cadre (mise à l'échelle).</summary>
    void AjusterTailleReelle()
    {
        if (_tailleReelle && _image != null)
        {
            var (u, v) = _ecranLargeur > 0 ? (_ecranLargeur, _ecranHauteur) : (_image.PixelSize.Width, _image.PixelSize.Height);
            ImageEcran.Width = u / RenderScaling;
            ImageEcran.Height = v / RenderScaling;
        }
        else
        {
            ImageEcran.Width = double.NaN;
            ImageEcran.Height = double.NaN;
        }
    }

    void Vue_Pointeur(object? sender, PointerEventArgs e)
    {
        if (!_tailleReelle)
            return;
        // Le pilotage au bord s'interrompt au-dessus du panneau flottant, d'une barre de
        // défilement ou d'un bouton de bord.
        bool exclu = Flottant.IsPointerOver
            || e.Source is Visual source
                && (source.FindAncestorOfType<ScrollBar>(includeSelf: true) is not null
                    || source.FindAncestorOfType<Button>(includeSelf: true) is { } bouton
                        && _boutonsVue.Any(b => b.Item1 == bouton));
        _pointeurVue = exclu ? null : e.GetPosition(Defilement);
        if (_pointeurVue is not null && _minuterieVue?.IsEnabled != true && SurLeBord())
        {
            _minuterieVue ??= CreerMinuterieVue();
            _dernierPasVue = Stopwatch.GetTimestamp();
            (_vueX, _vueY) = (Defilement.Offset.X, Defilement.Offset.Y);
            _minuterieVue.Start();
        }
    }

    DispatcherTimer CreerMinuterieVue() =>
        new(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => PasVue());

    /// <summary>Le pointeur est près d'un bord sur un axe qui a encore du défilement.</summary>
    bool SurLeBord()
    {
        if (_pointeurVue is not { } e || !IsActive || !_tailleReelle)
            return false;
        var vue = Defilement.Viewport;
        var etendue = Defilement.Extent;
        return etendue.Width > vue.Width && VueEcran.PartBord(e.X, vue.Width) != 0
            || etendue.Height > vue.Height && VueEcran.PartBord(e.Y, vue.Height) != 0;
    }

    /// <summary>
    /// Un pas du pilotage : avance la vue selon la position du pointeur et
    /// s'arrête dès qu'il quitte le bord.
    /// </summary>
    void PasVue()
    {
        if (!SurLeBord())
        {
            _rampeX.Remettre();
            _rampeY.Remettre();
            _minuterieVue?.Stop();
            FinirEnvoisVue();
            return;
        }
        double dt = Math.Min(Stopwatch.GetElapsedTime(_dernierPasVue).TotalSeconds, 0.25);
        _dernierPasVue = Stopwatch.GetTimestamp();
        var vue = Defilement.Viewport;
        var etendue = Defilement.Extent;
        var position = Defilement.Offset;
        var e = _pointeurVue!.Value;
        // La vitesse suit la rampe du bord (RampeBord).
        double vitesseX = etendue.Width > vue.Width ? _rampeX.Vitesse(e.X, vue.Width, dt, RenderScaling) : 0;
        double vitesseY = etendue.Height > vue.Height ? _rampeY.Vitesse(e.Y, vue.Height, dt, RenderScaling) : 0;
        // La molette ou le clavier bougent la vue hors des flèches : si la position suivie a
        // dérivé, on repart d'elle.
        if (Math.Abs(_vueX - position.X) > 1)
            _vueX = position.X;
        if (Math.Abs(_vueY - position.Y) > 1)
            _vueY = position.Y;
        _vueX = VueEcran.Avancer(_vueX, vitesseX, dt, etendue.Width, vue.Width);
        _vueY = VueEcran.Avancer(_vueY, vitesseY, dt, etendue.Height, vue.Height);
        var cible = new Vector(VueEcran.AuPixel(_vueX, RenderScaling), VueEcran.AuPixel(_vueY, RenderScaling));
        if (cible == position)
        {
            FinirEnvoisVue();
            return;
        }
        PoserVue(cible, position);
    }

    /// <summary>
    /// Envoie ce que la cadence a retenu : la zone d'abord, puis le déplacement retenu,
    /// à la position définitive.
    /// </summary>
    void FinirEnvoisVue()
    {
        ActualiserZone(forcer: true);
        if (_sourisEnRetard)
        {
            _sourisEnRetard = false;
            EnvoyerPositionVue();
        }
    }

    void PoserVue(Vector cible, Vector avant)
    {
        if (cible == avant)
            return;
        Defilement.Offset = cible;
        if (Controle && !_dessin)
        {
            // De l'ordre du cycle de rafraîchissement : un défilement rapide ne sature pas le canal
            // ni le poste. Retenu, le déplacement repart plus tard (FinirEnvoisVue).
            if (_pointeurVue is not null)
            {
                bool ouverte = _cadenceSouris.Permis(Environment.TickCount64);
                _sourisEnRetard = !ouverte;
                if (ouverte)
                    EnvoyerPositionVue();
            }
        }
    }

    void EnvoyerPositionVue()
    {
        if (!Controle || _dessin || _pointeurVue is not { } e)
            return;
        var vue = Defilement.Viewport;
        var etendue = Defilement.Extent;
        var position = Defilement.Offset;
        Envoyer(new Requete
        {
            Op = "entree",
            Action = "deplace",
            // Position du pointeur en fraction de l'écran (fonction pure, VueEcran.cs).
            X = VueEcran.Fraction(e.X, position.X, etendue.Width, vue.Width),
            Y = VueEcran.Fraction(e.Y, position.Y, etendue.Height, vue.Height),
        });
        _dernierDeplacement = Stopwatch.GetTimestamp();
    }
}
