/*
 * Sets up the main window: the constructor loads the layout, fits and decorates the window, shows
 * the version label in three places, then attaches the event handlers and timers the window
 * depends on. A five-second poll refreshes data and then the recent list, and activating the
 * window refreshes again. The fields hold the state those handlers share, such as the chosen
 * computer and its interventions, and flags for confirmations, closing and limit warnings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

public partial class FenetreAccueil : Window
{
    /// <summary>
    /// Loopback address, so the host is always this machine.
    /// </summary>
    private const string Hote = "127.0.0.1";

    private readonly List<Ordinateur> _ordinateurs = [];
    private readonly ObservableCollection<object> _lignes = [];
    private readonly DispatcherTimer _sondage = new() { Interval = TimeSpan.FromSeconds(5) };
    private bool _sondageEnCours;
    private readonly AccueilVue _vue = new();
    /// <summary>
    /// The clock is passed in as a delegate, giving the card the current UTC time on each call.
    /// </summary>
    private readonly CarteAccordVue _carte = new(() => DateTime.UtcNow);
    private bool _aideSansCompte;
    private PanneauAide _panneauAide = new();
    private bool _administrateur;
    private readonly CacheLogo _cacheLogo = new(ModeSupport.DossierDonnees);
    private readonly DispatcherTimer _minuteurLimite = new() { Interval = TimeSpan.FromSeconds(20) };
    private bool _limiteAvertie;
    private bool _fermetureConfirmee;
    private bool _fermee;
    private DateTime? _injoignableDepuis;
    private Ordinateur? _choix;
    private List<Intervention> _interventionsChoix = [];
    private bool _accordAffiche;
    private bool _confirmationMaMachine;
    private readonly Queue<DateTime> _clicsExpert = new();
    private CancellationTokenSource? _annulerJoindre;
    private readonly DispatcherTimer _minuterieCarte = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// MinValue stands for "recent list never read yet".
    /// </summary>
    private DateTime _recentsLus = DateTime.MinValue;
    private List<FicheClient> _recentsParId = [];
    private readonly DispatcherTimer _versions = new() { Interval = TimeSpan.FromHours(6) };
    private string? _versionRefusee;

    public FenetreAccueil()
    {
        // Must run first: every later line uses controls this call creates.
        InitializeComponent();
        TailleFenetre.TenirDansLEcran(this);
        AssistancePonctuelle.ActiverCodesGardes();
        Copie.Rendre(TexteEtat);
        Chrome.Integrer(this, BarreTitre);
        Title = $"ElneRel Remote {ElneRel.Relais.Identite.Libelle}";
        TexteTitreFenetre.Text = Title;
        TexteVersionConnexion.Text = $"Version {ElneRel.Relais.Identite.Libelle}";
        TexteVersionPied.Text = $"Version {ElneRel.Relais.Identite.Libelle}";
        // All three update controls share one callback, which uses only the published version and
        // ignores the first argument.
        foreach (var m in new[] { MiseAJourConnexion, MiseAJourPied, MiseAJourReglages })
            m.Proposer = (_, publiee) => CarteVersionAsync(publiee);
        Liste.ItemsSource = _lignes;
        // The recent list is fetched only after the refresh has completed, never alongside it.
        _sondage.Tick += async (_, _) =>
        {
            await RafraichirAsync();
            await AfficherRecentsAsync(false);
        };
        Activated += async (_, _) => await RafraichirAsync();
        Activated += (_, _) => ProposerSiPrete();
        // Both losing focus and every text change re-run the same adjustment, so the code field
        // follows the email as it is typed.
        SaisieEmail.LostFocus += (_, _) => AjusterCode();
        CaseMaMachine.IsCheckedChanged += async (_, _) => await ConfirmerMaMachineAsync();
        SaisieEmail.TextChanged += (_, _) => AjusterCode();
        Opened += (_, _) => Ouvrir();
        PoserPoigneeCarnet();
        Infobulles.Suivre(TexteQui);
        Infobulles.Suivre(TexteEtat);
        CaseAccordPc.IsCheckedChanged += async (_, _) => await EnregistrerAccordPcAsync();
        DureeAccordPc.SelectionChanged += async (_, _) => await EnregistrerAccordPcAsync();
        SansReponsePc.SelectionChanged += async (_, _) => await EnregistrerAccordPcAsync();
        // Advances the card every 200 ms.
        _minuterieCarte.Tick += (_, _) => AvancerCarteAccord();
        // These events are reached through type names rather than this window; Closed is also
        // wired to Desabonner.
        ConnexionTechnicien.SessionLimiteeFinie += SurSessionLimiteeFinie;
        FenetreFichiers.ReconnexionDemandee += SurReconnexionDemandee;
        Closed += Desabonner;
        // Every 20 seconds the limit timer re-runs the state-change handler.
        _minuteurLimite.Tick += SurEtatChange;
        // Ctrl+Maj+K : fiche technicien.
        AddHandler(KeyDownEvent, SurToucheExpert, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Both brand marks get the same ten-click handler.
        DixClics(MarqueRail);
        DixClics(MarqueConnexion);
        PropertyChanged += SurProprieteChangee;
        Closing += SurFermeture;
        FenetreFichiers.TransfertsChange += SuivreTransferts;
        Closed += SurFermee;
        SaisieId.PastingFromClipboard += CollerDansChamp;
        SaisieCode.PastingFromClipboard += CollerDansChamp;
        // Entrée dans le code valide l'accès, comme le bouton.
        SaisieCode.KeyDown += SurToucheEntree;
    }
}
