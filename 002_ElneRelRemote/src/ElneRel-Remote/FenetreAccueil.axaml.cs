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
    private const string Hote = "127.0.0.1";

    private readonly List<Ordinateur> _ordinateurs = [];
    private readonly ObservableCollection<object> _lignes = [];
    private readonly DispatcherTimer _sondage = new() { Interval = TimeSpan.FromSeconds(5) };
    private bool _sondageEnCours;
    private readonly AccueilVue _vue = new();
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
    private DateTime _recentsLus = DateTime.MinValue;
    private List<FicheClient> _recentsParId = [];
    private readonly DispatcherTimer _versions = new() { Interval = TimeSpan.FromHours(6) };
    private string? _versionRefusee;

    public FenetreAccueil()
    {
        InitializeComponent();
        TailleFenetre.TenirDansLEcran(this);
        AssistancePonctuelle.ActiverCodesGardes();
        Copie.Rendre(TexteEtat);
        Chrome.Integrer(this, BarreTitre);
        Title = $"ElneRel Remote {ElneRel.Relais.Identite.Libelle}";
        TexteTitreFenetre.Text = Title;
        TexteVersionConnexion.Text = $"Version {ElneRel.Relais.Identite.Libelle}";
        TexteVersionPied.Text = $"Version {ElneRel.Relais.Identite.Libelle}";
        foreach (var m in new[] { MiseAJourConnexion, MiseAJourPied, MiseAJourReglages })
            m.Proposer = (_, publiee) => CarteVersionAsync(publiee);
        Liste.ItemsSource = _lignes;
        _sondage.Tick += async (_, _) =>
        {
            await SonderAsync();
            await AfficherRecentsAsync(false);
        };
        Activated += async (_, _) => await SonderAsync();
        Activated += (_, _) => ProposerSiPrete();
        SaisieEmail.LostFocus += (_, _) => AjusterCode();
        CaseMaMachine.IsCheckedChanged += async (_, _) => await ConfirmerMaMachineAsync();
        SaisieEmail.TextChanged += (_, _) => AjusterCode();
        Opened += (_, _) => Ouvrir();
        PoserPoigneeCarnet();
        Infobulles.Suivre(TexteQui);
        Infobulles.Suivre(TexteEtat);
        CaseAccordPc.IsCheckedChanged += async (_, _) => await ChangerAccordPcAsync();
        DureeAccordPc.SelectionChanged += async (_, _) => await ChangerAccordPcAsync();
        SansReponsePc.SelectionChanged += async (_, _) => await ChangerAccordPcAsync();
        _minuterieCarte.Tick += (_, _) => AvancerCarteAccord();
        ConnexionTechnicien.SessionLimiteeFinie += SessionLimiteeFinie;
        FenetreFichiers.ReconnexionDemandee += ReconnecterDepuisTransfert;
        Closed += (_, _) =>
        {
            ConnexionTechnicien.SessionLimiteeFinie -= SessionLimiteeFinie;
            FenetreFichiers.ReconnexionDemandee -= ReconnecterDepuisTransfert;
        };
        _minuteurLimite.Tick += (_, _) => SuivreLimite();
        // Ctrl+Maj+K : fiche technicien.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.K && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift)
                && ConnexionTechnicien.Technicien != null && !ConnexionTechnicien.SessionLimiteeActive)
            {
                e.Handled = true;
                FenetreExpert.Ouvrir(this, () => _ordinateurs);
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
        DixClics(MarqueRail);
        DixClics(MarqueConnexion);
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty
                && WindowState == WindowState.Minimized && Preferences.ZoneNotification)
                Hide();
        };
        Closing += async (_, e) =>
        {
            if (!_fermetureConfirmee && RegleTransferts.ConfirmationRequise(FenetreFichiers.TransfertsActifs))
            {
                e.Cancel = true;
                var choix = await Dialogue.TransfertEnCoursAsync(
                    this, FenetreFichiers.Resume(), "Arrêter et fermer", mentionArrierePlan: true);
                if (choix == Dialogue.ChoixTransfert.Arreter)
                {
                    FenetreFichiers.ArreterTout(null);
                    _fermetureConfirmee = true;
                    Close();
                }
                else if (choix == Dialogue.ChoixTransfert.ArrierePlan)
                    WindowState = WindowState.Minimized;
                return;
            }
            Fermeture();
        };
        FenetreFichiers.TransfertsChange += SuivreTransferts;
        Closed += (_, _) =>
        {
            _fermee = true;
            FenetreFichiers.TransfertsChange -= SuivreTransferts;
        };
        SaisieId.PastingFromClipboard += CollerDansChamp;
        SaisieCode.PastingFromClipboard += CollerDansChamp;
        // Entrée dans le code valide l'accès, comme le bouton.
        SaisieCode.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                Controler_Click(this, new Avalonia.Interactivity.RoutedEventArgs());
        };
    }
}
