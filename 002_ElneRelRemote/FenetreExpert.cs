using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using ElneRel.Relais;

namespace ElneRel.Remote;


/// <summary>Mode Expert : une fenêtre distincte. Votre PowerShell à vous, sur les mêmes
/// postes.</summary>
public sealed class FenetreExpert : Window
{
    private const string Hote = "127.0.0.1";

    private static FenetreExpert? _ouverte;

    private readonly Func<IEnumerable<Ordinateur>> _carnet;
    private readonly ExpertVue _vue = new(BibliothequeCommandes.Defauts, BibliothequeCommandes.AvecIntegrees);
    private readonly ObservableCollection<Cible> _cibles = new();
    private readonly ListBox _liste = new() { Background = Brushes.Transparent, Classes = { "Carnet" } };
    private readonly TabControl _onglets = new() { Padding = new Thickness(0) };
    private readonly SelectableTextBlock _console = new()
    {
        FontFamily = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace"),
        FontSize = 12.5,
        TextWrapping = Preferences.ConsoleRetourLigne ? TextWrapping.Wrap : TextWrapping.NoWrap,
        Margin = new Thickness(12, 8),
    };
    private readonly ScrollViewer _defilementConsole;
    private readonly CheckBox _effacerAvant = new()
    {
        Content = "Effacer avant chaque exécution",
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        IsChecked = Preferences.EffacerAvantExecution,
    };
    private readonly CheckBox _retourLigne = new()
    {
        Content = "Retour à la ligne",
        FontSize = 12,
        Margin = new Thickness(0, 0, 10, 0),
        VerticalAlignment = VerticalAlignment.Center,
        IsChecked = Preferences.ConsoleRetourLigne,
    };
    private readonly List<int> _blocs = [];
    private int _longueurConsole;
    private int? _ancre;
    private double? _offsetPose;
    private readonly CheckBox _session = new() { Content = "Session persistante", VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _executer;
    private readonly Button _arreter;
    private readonly TextBlock _etat = new() { Foreground = Brushes.Gray, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _destinataire = new()
    {
        Foreground = Brushes.Gray,
        FontSize = 12,
        MinHeight = 16,
        Margin = new Thickness(16, 0, 16, 8),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly DispatcherTimer _suivi = new() { Interval = TimeSpan.FromSeconds(5) };
    private CancellationTokenSource? _execution;
    private Ordinateur? _enCours;
    private bool _sessionPerdue;
    private readonly TreeView _arbre = new() { Background = Brushes.Transparent };
    private readonly TextBox _recherche = new() { PlaceholderText = "Rechercher une commande", Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextEditor _apercu = new()
    {
        IsReadOnly = true,
        IsVisible = false,
        ShowLineNumbers = false,
        FontSize = 12.5,
        WordWrap = false,
        Background = Brushes.Transparent,
        Padding = new Thickness(6, 4),
        FontFamily = new FontFamily("Cascadia Code, Cascadia Mono, Consolas, DejaVu Sans Mono, monospace"),
        SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PowerShell"),
    };
    private readonly TextBlock _apercuTitre = new() { FontWeight = FontWeight.DemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _apercuDescription = new() { Classes = { "Aide" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
    private Button? _modifier;
    private Button? _supprimer;
    private Button? _copier;
    private readonly CheckBox _voirMasques = new()
    {
        Content = "Afficher les scripts masqués",
        FontSize = 12,
        Margin = new Thickness(4, 0, 0, 6),
        IsChecked = Preferences.AfficherScriptsMasques,
    };
    private int _numero;

    private static readonly IBrush Texte = new SolidColorBrush(Palette.Encre);
    private static readonly IBrush Commande = new SolidColorBrush(Palette.TerracottaFonce);
    private static readonly IBrush Erreur = new SolidColorBrush(Palette.RougeErreur);
    private static readonly IBrush Avertissement = new SolidColorBrush(Palette.Avertissement);
    private static readonly IBrush Discret = new SolidColorBrush(Palette.Gris);
    private static readonly IBrush FondBloc = new SolidColorBrush(Palette.TerracottaPale);
    private static readonly IBrush EnteteBloc = new SolidColorBrush(Palette.TerracottaFonce);

    private static readonly FilePickerFileType TypeScripts = new("Scripts PowerShell") { Patterns = ["*.ps1", "*.psm1", "*.txt"] };

    private static IBrush Ressource(string cle) => (IBrush)Application.Current!.FindResource(cle)!;

    public static void Ouvrir(Window proprietaire, Func<IEnumerable<Ordinateur>> carnet)
    {
        if (_ouverte != null)
        {
            _ouverte.Activate();
            return;
        }
        _ouverte = new FenetreExpert(carnet);
        _ouverte.Closed += (_, _) => _ouverte = null;
        _ouverte.Show(proprietaire);
    }

    private FenetreExpert(Func<IEnumerable<Ordinateur>> carnet)
    {
        _carnet = carnet;
        Title = "ElneRel Remote - Expert " + Identite.Numero;
        Width = 1280;
        Height = 820;
        MinWidth = 820;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Sans son thème, l'éditeur (AvaloniaEdit) n'a pas de modèle : ni texte affiché, ni saisie.
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude((Uri?)null) { Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml") });

        Button Bouton(string texte, string infobulle, Action action, bool principal = false)
        {
            var bouton = new Button { Content = texte, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(12, 6), MinHeight = 0 };
            if (principal)
            {
                bouton.Classes.Add("Principal");
                bouton.HorizontalAlignment = HorizontalAlignment.Left;
            }
            ToolTip.SetTip(bouton, infobulle);
            bouton.Click += (_, _) => action();
            return bouton;
        }

        _executer = Bouton("▶  Exécuter", "Exécuter tout le script sur le client choisi, ou sur les clients cochés (F5)", () => _ = ExecuterAsync(Editeur?.Text ?? ""), true);
        _arreter = Bouton("Arrêter", "Arrêter l'exécution (Ctrl+Pause)", Arreter);
        _arreter.IsEnabled = false;

        var barre = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 10) };
        barre.Children.Add(Bouton("Nouveau", "Nouveau script (Ctrl+N)", () => Nouveau()));
        barre.Children.Add(Bouton("Ouvrir…", "Ouvrir un script (Ctrl+O)", () => _ = OuvrirAsync()));
        barre.Children.Add(Bouton("Enregistrer", "Enregistrer le script (Ctrl+S)", () => _ = EnregistrerAsync()));
        barre.Children.Add(new Border { Width = 1, Background = Brushes.Gainsboro, Margin = new Thickness(6, 4, 12, 4) });
        barre.Children.Add(_executer);
        barre.Children.Add(Bouton("Sélection", "Exécuter la sélection, ou la ligne du curseur (F8)", () => _ = ExecuterAsync(Selection())));
        barre.Children.Add(_arreter);
        barre.Children.Add(new Border { Width = 1, Background = Brushes.Gainsboro, Margin = new Thickness(6, 4, 12, 4) });
        barre.Children.Add(_session);
        ToolTip.SetTip(_session, "Sans : un PowerShell neuf à chaque exécution. Avec : la session du client garde ses variables d'une exécution à l'autre.");

        _liste.ItemsSource = _cibles;
        _liste.ItemTemplate = new FuncDataTemplate<Cible>((_, _) =>
        {
            var caseACocher = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
            caseACocher.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(Cible.Coche)) { Mode = BindingMode.TwoWay });
            caseACocher.Bind(InputElement.IsEnabledProperty, new Binding(nameof(Cible.Cochable)));
            caseACocher.Bind(InputElement.IsHitTestVisibleProperty, new Binding(nameof(Cible.Cochable)));
            caseACocher.Bind(Visual.OpacityProperty, new Binding(nameof(Cible.OpaciteCase)));
            caseACocher.Bind(AutomationProperties.AccessibilityViewProperty, new Binding(nameof(Cible.VueCase)));

            var titre = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            titre.Bind(TextBlock.TextProperty, new Binding(nameof(Cible.Titre)));
            titre.Bind(ToolTip.TipProperty, new Binding(nameof(Cible.Infobulle)));

            var pastille = new Avalonia.Controls.Shapes.Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            pastille.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding(nameof(Cible.Pastille)));

            var badge = new Border
            {
                Background = Ressource("Surface"),
                BorderBrush = Ressource("Terracotta"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 1),
                Margin = new Thickness(6, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "par ID", FontSize = 11, FontWeight = FontWeight.DemiBold, Foreground = Ressource("TerracottaFonce") },
            };
            ToolTip.SetTip(badge, "Assistance par ID : ce PC reçoit le script quand il est choisi, seul, jamais avec les clients cochés");
            badge.Bind(Visual.IsVisibleProperty, new Binding(nameof(Cible.ParId)));

            DockPanel.SetDock(caseACocher, Dock.Left);
            DockPanel.SetDock(pastille, Dock.Left);
            DockPanel.SetDock(badge, Dock.Right);
            return new DockPanel { Children = { caseACocher, pastille, badge, titre } };
        });
        _liste.SelectionChanged += (_, _) => AnnoncerDestinataire();

        var gauche = new DockPanel { Margin = new Thickness(10, 0, 0, 10) };
        var titreClients = new TextBlock { Text = "Clients en ligne", FontWeight = FontWeight.DemiBold, Margin = new Thickness(8, 4, 0, 2) };
        var aideClients = new TextBlock { Text = "Le client choisi, ou tous ceux cochés.", Classes = { "Aide" }, Margin = new Thickness(8, 0, 0, 6) };
        DockPanel.SetDock(titreClients, Dock.Top);
        DockPanel.SetDock(aideClients, Dock.Top);
        gauche.Children.Add(titreClients);
        gauche.Children.Add(aideClients);
        gauche.Children.Add(new Border { Classes = { "Carte" }, Padding = new Thickness(4), Child = _liste });

        _defilementConsole = new ScrollViewer { Content = _console, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };

        _effacerAvant.IsCheckedChanged += (_, _) => Preferences.EffacerAvantExecution = _effacerAvant.IsChecked ?? false;
        _retourLigne.IsCheckedChanged += (_, _) =>
        {
            Preferences.ConsoleRetourLigne = _retourLigne.IsChecked ?? false;
            _console.TextWrapping = Preferences.ConsoleRetourLigne ? TextWrapping.Wrap : TextWrapping.NoWrap;
        };

        Button BoutonConsole(string texte, string infobulle, Action action)
        {
            var bouton = new Button { Content = texte, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 3), MinHeight = 0, FontSize = 12 };
            ToolTip.SetTip(bouton, infobulle);
            bouton.Click += (_, _) => action();
            return bouton;
        }

        var outilsConsole = new WrapPanel { Margin = new Thickness(8, 6, 8, 2) };
        outilsConsole.Children.Add(BoutonConsole("Effacer", "Vider la console (Ctrl+L) ; une exécution en cours continue", EffacerConsole));
        outilsConsole.Children.Add(BoutonConsole("▲ Bloc", "Aller au début de l'exécution précédente", () => AllerAuBloc(-1)));
        outilsConsole.Children.Add(BoutonConsole("▼ Bloc", "Aller au début de l'exécution suivante", () => AllerAuBloc(1)));
        outilsConsole.Children.Add(_retourLigne);
        outilsConsole.Children.Add(_effacerAvant);
        DockPanel.SetDock(outilsConsole, Dock.Top);

        var cadreConsole = new Border
        {
            Classes = { "Carte" },
            Padding = new Thickness(0),
            Child = new DockPanel { Children = { outilsConsole, _defilementConsole } },
            Background = new SolidColorBrush(Palette.FondBloc),
        };

        var centre = new Grid { RowDefinitions = new RowDefinitions("3*,6,2*"), Margin = new Thickness(12, 0, 12, 10) };
        centre.Children.Add(new Border { Classes = { "Carte" }, Padding = new Thickness(0), Child = _onglets, ClipToBounds = true });
        var separateur = new GridSplitter { Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(separateur, 1);
        centre.Children.Add(separateur);
        Grid.SetRow(cadreConsole, 2);
        centre.Children.Add(cadreConsole);

        var grille = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*,330") };
        grille.Children.Add(gauche);
        Grid.SetColumn(centre, 1);
        grille.Children.Add(centre);
        var commandes = Commandes();
        Grid.SetColumn(commandes, 2);
        grille.Children.Add(commandes);

        var pied = new Border { Padding = new Thickness(16, 2, 16, 8), Child = _etat };

        var racine = new DockPanel();
        DockPanel.SetDock(barre, Dock.Top);
        DockPanel.SetDock(_destinataire, Dock.Top);
        DockPanel.SetDock(pied, Dock.Bottom);
        racine.Children.Add(barre);
        racine.Children.Add(_destinataire);
        racine.Children.Add(pied);
        racine.Children.Add(grille);
        Content = racine;

        _ = ChargerCommandesAsync();
        Nouveau();
        Ecrire("Mode Expert : scripts PowerShell sur les PC clients. F5 exécute, F8 la sélection, Ctrl+Pause arrête.\n\n", Discret);
        SuivreCarnet();
        _suivi.Tick += (_, _) => SuivreCarnet();
        _suivi.Start();
        FenetreControle.SessionsParIdChange += SuivreCarnet;
        AddHandler(KeyDownEvent, Touche, RoutingStrategies.Tunnel);
        Closing += (_, _) => Fermeture();
        Closed += (_, _) => FenetreControle.SessionsParIdChange -= SuivreCarnet;
    }

    private void SuivreCarnet()
    {
        var sessions = FenetreControle.SessionsParId();
        var enLigne = _carnet().Where(o => !o.ParId).Concat(sessions)
            .Where(o => RegleCiblesExpert.Visible(o.ParId, o.Connecte, sessions.Contains(o)))
            .OrderBy(o => o.Titre, StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var cible in _cibles.Where(c => !enLigne.Contains(c.Ordinateur)).ToList())
        {
            _cibles.Remove(cible);
            if (cible.Ordinateur.ParId) _vue.Oublier(cible.Ordinateur.Client);
        }

        if (_enCours is { ParId: true } actuel && !sessions.Contains(actuel))
        {
            _sessionPerdue = true;
            _execution?.Cancel();
        }

        foreach (var ordinateur in enLigne.Where(o => _cibles.All(c => c.Ordinateur != o)))
        {
            var nouveau = new Cible(ordinateur);
            nouveau.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(Cible.Coche) or nameof(Cible.Titre)) AnnoncerDestinataire(); };
            _cibles.Add(nouveau);
        }
        foreach (var cible in _cibles)
        {
            cible.Changer(nameof(Cible.Infobulle));
            cible.Changer(nameof(Cible.Titre));
            cible.Changer(nameof(Cible.Pastille));
        }
        AnnoncerDestinataire();
    }

    private List<Ordinateur> Cibles() =>
        RegleCiblesExpert.Cibles(_cibles, c => c.Ordinateur.ParId, c => c.Coche, _liste.SelectedItem as Cible).Select(c => c.Ordinateur).ToList();

    private Ordinateur? ParIdNonInclus(List<Ordinateur> cibles) =>
        _liste.SelectedItem is Cible { Ordinateur.ParId: true } choisi && !cibles.Contains(choisi.Ordinateur) ? choisi.Ordinateur : null;

    private void AnnoncerDestinataire()
    {
        var annonce = "";
        if (_execution == null)
        {
            var cibles = Cibles();
            annonce = RegleCiblesExpert.Annonce(cibles.Select(o => o.Titre).ToList(), ParIdNonInclus(cibles)?.Titre);
        }
        _destinataire.Text = annonce;
        ToolTip.SetTip(_destinataire, annonce.Length > 0 ? annonce : null);
    }

    #region Exécution

    private async Task ExecuterAsync(string script)
    {
        if (string.IsNullOrWhiteSpace(script)) return;
        if (_execution != null)
        {
            _etat.Text = "une exécution est déjà en cours (Arrêter pour l'interrompre)";
            return;
        }
        var cibles = Cibles();
        if (cibles.Count == 0) return;
        if (_effacerAvant.IsChecked ?? false) EffacerConsole();
        var exclu = ParIdNonInclus(cibles);
        if (exclu != null)
            Ecrire(exclu.Titre + " n'est pas inclus : un PC par ID s'exécute choisi, seul, sans autre client coché.\n\n", Avertissement);
        var session = _session.IsChecked ?? false;
        _execution = new CancellationTokenSource();
        _ancre = null;
        _offsetPose = null;
        AnnoncerDestinataire();
        _arreter.IsEnabled = true;
        _executer.IsEnabled = false;
        try
        {
            foreach (var cible in cibles)
            {
                if (cible.ParId && !FenetreControle.SessionsParId().Contains(cible))
                {
                    Ecrire(cible.Titre + " : la session par ID est terminée, rien n'a été exécuté.\n\n", Avertissement);
                    continue;
                }
                _enCours = cible;
                _sessionPerdue = false;
                DebutBloc(cible.Titre, session, script);
                _etat.Text = "exécution sur " + cible.Titre + "…";
                var chrono = Stopwatch.StartNew();
                JournalSessions.Noter(cible.Titre);
                try
                {
                    await using var liaison = await LiaisonConsole.OuvrirAsync(Hote, Serveur.Port, _execution.Token, 3, false, cible.Client);
                    var requete = session
                        ? new Requete { Op = "session-exec", Session = _vue.Session(cible.Client), Commande = script }
                        : new Requete { Op = "exec", Shell = "powershell", Commande = script };
                    var reponse = await liaison.EchangerAsync(requete, _execution.Token);
                    AfficherResultat(reponse, chrono.Elapsed);
                }
                catch (OperationCanceledException) { Ecrire(ExpertVue.Arrete(_sessionPerdue), Avertissement); break; }
                catch (Exception e) when (cible.ParId) { Ecrire(ExpertVue.ErreurParId(e.Message, AssistancePonctuelle.CodeRefuse(e.Message)), Erreur); }
                catch (Exception e) { Ecrire($"ERREUR : {e.Message}\n\n", Erreur); }
            }
        }
        finally
        {
            _enCours = null;
            _execution.Dispose();
            _execution = null;
            _arreter.IsEnabled = false;
            _executer.IsEnabled = true;
            _etat.Text = "";
            AnnoncerDestinataire();
        }
    }

    private void Arreter() => _execution?.Cancel();

    private void AfficherResultat(Reponse r, TimeSpan duree)
    {
        foreach (var (texte, genre) in ExpertVue.Resultat(r, duree))
        {
            var couleur = genre switch
            {
                ExpertVue.Genre.Erreur => Erreur,
                ExpertVue.Genre.Avertissement => Avertissement,
                ExpertVue.Genre.Discret => Discret,
                _ => Texte,
            };
            Ecrire(texte, couleur);
        }
    }

    /// <summary>Chaque exécution ouvre un bloc à elle dans la console, avec son en-tête daté.</summary>
    private void DebutBloc(string titre, bool persistante, string script)
    {
        _blocs.Add(_longueurConsole);
        _ancre ??= _longueurConsole;
        Ecrire(new string('─', 40) + "\n", Discret);
        Ecrire(ExpertVue.EnteteBloc(DateTime.Now, titre, persistante), EnteteBloc, true, FondBloc);
        Ecrire(" " + ExpertVue.Resume(script) + " \n", EnteteBloc, false, FondBloc);
    }

    private void Ecrire(string texte, IBrush couleur, bool gras = false, IBrush? fond = null)
    {
        if (_execution == null) _ancre = null;
        _console.Inlines ??= [];
        _console.Inlines.Add(new Run(texte) { Foreground = couleur, FontWeight = gras ? FontWeight.DemiBold : FontWeight.Normal, Background = fond });
        _longueurConsole += texte.Length;
        Dispatcher.UIThread.Post(Defiler, DispatcherPriority.Background);
    }

    /// <summary>Le nouveau s'inscrit en bas ; pendant une exécution, la console reste à la
    /// position qu'elle a prise quand on l'a commencée : ce qu'on était en train de lire ne
    /// bouge pas.</summary>
    private void Defiler()
    {
        if (_ancre is not { } ancre) { _defilementConsole.ScrollToEnd(); return; }
        // L'utilisateur a déplacé la vue : elle n'est plus où on l'avait posée, le texte n'a pas
        // bougé sous lui, il lit déjà.
        if (_offsetPose is { } pose && Math.Abs(_defilementConsole.Offset.Y - pose) > 1)
            return;
        _defilementConsole.UpdateLayout();
        _defilementConsole.Offset = new Vector(0, PositionDans(ancre));
        _offsetPose = _defilementConsole.Offset.Y;
    }

    /// <summary>La ligne du texte est une mise en page : sa disposition dit où elle est.</summary>
    private double PositionDans(int indice) => _console.TextLayout.HitTestTextPosition(Math.Min(indice, _longueurConsole)).Y + _console.Margin.Top;

    private void AllerAuBloc(int sens)
    {
        var ici = _defilementConsole.Offset.Y;
        var cibles = _blocs.Select(PositionDans).ToList();
        var cible = sens > 0
            ? cibles.Where(y => y > ici + 2).Cast<double?>().FirstOrDefault()
            : cibles.Where(y => y < ici - 2).Cast<double?>().LastOrDefault();
        if (cible is { } y) _defilementConsole.Offset = new Vector(0, y);
    }

    private void EffacerConsole()
    {
        _console.ClearSelection();
        _console.Inlines?.Clear();
        _blocs.Clear();
        _longueurConsole = 0;
        _ancre = _execution != null ? 0 : null;
        _offsetPose = null;
    }

    private void Fermeture()
    {
        _suivi.Stop();
        _execution?.Cancel();
        foreach (var (client, session) in _vue.Sessions)
            _ = Task.Run(async () =>
            {
                try { await using var liaison = await LiaisonConsole.OuvrirAsync(Hote, Serveur.Port, CancellationToken.None, 2, false, client); await liaison.EchangerAsync(new Requete { Op = "session-fin", Session = session }, CancellationToken.None); }
                catch { }
            });
    }
    #endregion

    #region Éditeur

    private Script? Actuel => (_onglets.SelectedItem as TabItem)?.Tag as Script;

    private TextEditor? Editeur => Actuel?.Editeur;

    private static string DossierScripts
    {
        get
        {
            var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElneRel Remote", "Scripts");
            Directory.CreateDirectory(dossier);
            return dossier;
        }
    }

    private Script Nouveau(string? fichier = null, string texte = "")
    {
        var editeur = new TextEditor
        {
            Text = texte,
            ShowLineNumbers = true,
            FontSize = 13.5,
            WordWrap = false,
            FontFamily = new FontFamily("Cascadia Code, Cascadia Mono, Consolas, DejaVu Sans Mono, monospace"),
            SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PowerShell"),
            Padding = new Thickness(6, 4),
            Background = Brushes.White,
        };
        editeur.Options.ConvertTabsToSpaces = true;
        editeur.Options.IndentationSize = 4;
        editeur.Options.HighlightCurrentLine = true;
        var titre = new TextBlock();
        var onglet = new TabItem { Header = titre, Content = editeur, FontSize = 13 };
        var script = new Script { Editeur = editeur, Onglet = onglet, Fichier = fichier };
        onglet.Tag = script;
        if (fichier == null) _numero++;
        var numero = _numero;

        void Rafraichir() =>
            titre.Text = (script.Nom ?? (script.Fichier == null ? $"Script {numero}" : Path.GetFileName(script.Fichier))) + (script.Modifie ? " •" : "");

        Rafraichir();
        editeur.TextChanged += (_, _) =>
        {
            if (script.Modifie) return;
            script.Modifie = true;
            Rafraichir();
        };
        script.Rafraichir = Rafraichir;
        _onglets.Items.Add(onglet);
        _onglets.SelectedItem = onglet;
        Dispatcher.UIThread.Post(() => editeur.Focus(), DispatcherPriority.Background);
        return script;
    }

    private string Selection()
    {
        var editeur = Editeur;
        if (editeur == null) return "";
        if (editeur.SelectionLength > 0) return editeur.SelectedText;
        var ligne = editeur.Document.GetLineByOffset(editeur.CaretOffset);
        return editeur.Document.GetText(ligne.Offset, ligne.Length);
    }

    private async Task OuvrirAsync()
    {
        var depart = await StorageProvider.TryGetFolderFromPathAsync(DossierScripts);
        var fichiers = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Ouvrir un script",
            AllowMultiple = true,
            SuggestedStartLocation = depart,
            FileTypeFilter = [TypeScripts, FilePickerFileTypes.All],
        });
        foreach (var fichier in fichiers)
        {
            if (fichier.TryGetLocalPath() is not { } chemin) continue;
            var script = Nouveau(chemin, await File.ReadAllTextAsync(chemin));
            script.Modifie = false;
            script.Rafraichir();
        }
    }

    private async Task EnregistrerAsync()
    {
        var script = Actuel;
        if (script == null) return;
        if (script.Lien.HasValue || script.Origine != null)
        {
            await EnregistrerDansBibliothequeAsync(script);
            return;
        }
        if (script.Fichier == null)
        {
            var depart = await StorageProvider.TryGetFolderFromPathAsync(DossierScripts);
            var fichier = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Enregistrer le script",
                SuggestedStartLocation = depart,
                DefaultExtension = "ps1",
                SuggestedFileName = "script.ps1",
                FileTypeChoices = [TypeScripts],
            });
            var chemin = fichier?.TryGetLocalPath();
            if (chemin == null) return;
            script.Fichier = chemin;
        }
        await File.WriteAllTextAsync(script.Fichier, script.Editeur.Text, new UTF8Encoding(true));
        script.Modifie = false;
        script.Rafraichir();
        _etat.Text = "enregistré : " + script.Fichier;
    }

    private async Task FermerOngletAsync()
    {
        var script = Actuel;
        if (script == null) return;
        if (script.Modifie && script.Editeur.Text.Length > 0
            && !await Dialogue.ConfirmerAsync(this, "Fermer " + (script.Fichier == null ? "ce script" : Path.GetFileName(script.Fichier)) + " sans l'enregistrer ?", "Fermer", "Annuler", Icone.Avertissement))
            return;
        _onglets.Items.Remove(script.Onglet);
        if (_onglets.ItemCount == 0) Nouveau();
    }

    private async Task OuvrirFichierAsync(string fichier)
    {
        var script = Nouveau(fichier, await File.ReadAllTextAsync(fichier));
        script.Modifie = false;
        script.Rafraichir();
    }
    #endregion

    #region Commandes

    private Control Commandes()
    {
        Button Bouton(string texte, string infobulle, Action action)
        {
            var bouton = new Button { Content = texte, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5), MinHeight = 0, FontSize = 12.5 };
            ToolTip.SetTip(bouton, infobulle);
            bouton.Click += (_, _) => action();
            return bouton;
        }

        _recherche.TextChanged += (_, _) => RemplirArbre();
        _voirMasques.IsCheckedChanged += (_, _) =>
        {
            Preferences.AfficherScriptsMasques = _voirMasques.IsChecked ?? false;
            RemplirArbre();
        };
        _arbre.DoubleTapped += (_, _) =>
        {
            if ((_arbre.SelectedItem as TreeViewItem)?.Tag is string fichier)
            {
                _ = OuvrirFichierAsync(fichier);
                return;
            }
            _ = ExecuterChoisiAsync();
        };

        var boutons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        boutons.Children.Add(Bouton("Exécuter", "Exécuter la commande choisie sur le ou les clients", () => _ = ExecuterChoisiAsync()));
        boutons.Children.Add(Bouton("Insérer", "Insérer la commande dans l'éditeur, au curseur", () => _ = InsererAsync()));
        boutons.Children.Add(_copier = Bouton("Créer une copie", "Ouvrir une copie modifiable dans un nouvel onglet ; l'original ne change pas. Ctrl+S l'enregistre dans Scripts personnalisés", CreerCopie));
        boutons.Children.Add(_modifier = Bouton("Modifier", "Ouvrir cette commande dans un onglet ; Ctrl+S la met à jour", ModifierChoisie));
        boutons.Children.Add(Bouton("Enregistrer comme commande", "Le script de l'éditeur (ou sa sélection) rejoint Scripts personnalisés", () => _ = EnregistrerCommandeAsync()));
        boutons.Children.Add(_supprimer = Bouton("Supprimer", "Supprimer ou masquer la commande choisie", () => _ = RetirerChoisieAsync()));
        boutons.Children.Add(Bouton("Recharger", "Relire les bibliothèques du serveur et le dossier des scripts", () => _ = ChargerCommandesAsync()));

        var panneau = new DockPanel { Margin = new Thickness(0, 0, 12, 10) };
        var titre = new TextBlock { Text = "Commandes", FontWeight = FontWeight.DemiBold, Margin = new Thickness(4, 4, 0, 6) };
        DockPanel.SetDock(titre, Dock.Top);
        DockPanel.SetDock(_recherche, Dock.Top);
        DockPanel.SetDock(_voirMasques, Dock.Top);
        DockPanel.SetDock(boutons, Dock.Bottom);
        panneau.Children.Add(titre);
        panneau.Children.Add(_recherche);
        panneau.Children.Add(_voirMasques);
        panneau.Children.Add(boutons);

        var entete = new StackPanel
        {
            Children =
            {
                _apercuTitre,
                new ScrollViewer { MaxHeight = 56, Content = _apercuDescription },
            },
        };
        DockPanel.SetDock(entete, Dock.Top);
        var cadreApercu = new Border
        {
            Classes = { "Carte" },
            Padding = new Thickness(8),
            Background = new SolidColorBrush(Palette.FondBloc),
            Child = new DockPanel { Children = { entete, _apercu } },
        };
        Grid.SetRow(cadreApercu, 2);
        var separateur = new GridSplitter { Background = Brushes.Transparent, ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(separateur, 1);
        panneau.Children.Add(new Grid
        {
            RowDefinitions = new RowDefinitions("*,6,*"),
            Children =
            {
                new Border { Classes = { "Carte" }, Padding = new Thickness(4), Child = _arbre },
                separateur,
                cadreApercu,
            },
        });

        _arbre.SelectionChanged += (_, _) => MontrerChoisie();
        MontrerChoisie();
        return panneau;
    }

    private async Task ChargerCommandesAsync()
    {
        try
        {
            var json = await LiaisonConsole.AdministrerAsync(Hote, Serveur.Port, new Requete { Op = "commandes" }, CancellationToken.None);
            var bibliotheques = JsonSerializer.Deserialize<Bibliotheques>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            _vue.Recevoir(bibliotheques.Entreprise, bibliotheques.Personnelles, bibliotheques.EntrepriseModifiable);
            if (_vue.Personnelles.Count == 0 && File.Exists(BibliothequeCommandes.Fichier))
            {
                var locales = BibliothequeCommandes.Charger();
                if (locales.Count > 0)
                {
                    _vue.Personnelles = locales;
                    await EnvoyerAsync(false);
                    Ecrire($"{locales.Count} commandes de ce poste copiées dans vos commandes, sur le serveur : elles vous suivent sur vos autres postes.\n\n", Discret);
                }
            }
            BibliothequeCommandes.Enregistrer(_vue.Personnelles);
        }
        catch (Exception e)
        {
            _vue.HorsLigne(BibliothequeCommandes.Charger());
            _etat.Text = "bibliothèques du serveur indisponibles (" + e.Message + ") : commandes de ce poste";
        }
        RemplirArbre();
    }

    private async Task<bool> EnvoyerAsync(bool entreprise)
    {
        var commandes = (entreprise ? _vue.Entreprise : _vue.Personnelles)
            .Select(c => new CommandePartagee(c.Categorie, c.Nom, c.Script, c.Description)).ToList();
        if (!entreprise) BibliothequeCommandes.Enregistrer(_vue.Personnelles);
        if (!_vue.EnLigne)
        {
            _etat.Text = "hors ligne : enregistré sur ce poste seulement";
            return true;
        }
        try
        {
            _etat.Text = await LiaisonConsole.AdministrerAsync(Hote, Serveur.Port, new Requete
            {
                Op = "commandes-ecrire",
                Action = entreprise ? "entreprise" : "personnel",
                Arguments = JsonSerializer.Serialize(commandes),
            }, CancellationToken.None);
            return true;
        }
        catch (Exception e)
        {
            await Dialogue.MessageAsync(this, "Bibliothèque non enregistrée sur le serveur : " + e.Message, Icone.Info);
            return false;
        }
    }

    private void RemplirArbre()
    {
        TreeViewItem Item(ExpertVue.Noeud n)
        {
            var item = new TreeViewItem { Header = n.Titre, FontWeight = n.Gras ? FontWeight.DemiBold : FontWeight.Normal };
            if (n.Tag != null) item.Tag = n.Tag;
            if (n.Enfants != null)
            {
                item.ItemsSource = n.Enfants.Select(Item).ToList();
                item.IsExpanded = n.Ouvert;
            }
            if (n.Discret) item.Foreground = Discret;
            if (n.Infobulle != null) ToolTip.SetTip(item, n.Infobulle);
            return item;
        }

        _arbre.ItemsSource = _vue.Arbre(_recherche.Text, Preferences.ScriptsMasques, _voirMasques.IsChecked ?? false, Directory.EnumerateFiles(DossierScripts, "*.ps1"))
            .Select(Item).ToList();
    }

    private static LigneCommande Ligne(Commande c) => ExpertVue.Ligne(c);

    private ExpertVue.Source? SourceChoisie()
    {
        switch ((_arbre.SelectedItem as TreeViewItem)?.Tag)
        {
            case ExpertVue.Choix choix:
                var commande = choix.Commande;
                return new ExpertVue.Source(commande.Categorie, commande.Nom, commande.Script, commande.Description, commande, choix.Entreprise);
            case string fichier:
                try
                {
                    return new FileInfo(fichier).Length > 1_000_000
                        ? new ExpertVue.Source("Divers", Path.GetFileNameWithoutExtension(fichier), "", "Fichier trop volumineux pour l'aperçu.", null, false)
                        : new ExpertVue.Source("Divers", Path.GetFileNameWithoutExtension(fichier), File.ReadAllText(fichier), fichier, null, false);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    return new ExpertVue.Source("Divers", Path.GetFileNameWithoutExtension(fichier), "", "Illisible : " + e.Message, null, false);
                }
            default:
                return null;
        }
    }

    private RetraitCommande Retrait(ExpertVue.Source? s) => _vue.Retrait(s, Preferences.ScriptsMasques);

    private async Task RetirerChoisieAsync()
    {
        var source = SourceChoisie();
        switch (Retrait(source))
        {
            case RetraitCommande.Masquer:
                Preferences.ScriptsMasques = RegleBibliotheque.Masquer(Preferences.ScriptsMasques, Ligne(source!.Commande!));
                RemplirArbre();
                _etat.Text = "masquée sur ce poste : " + source.Nom + " (« Afficher les scripts masqués » pour la revoir)";
                break;
            case RetraitCommande.Reafficher:
                Preferences.ScriptsMasques = RegleBibliotheque.Reafficher(Preferences.ScriptsMasques, Ligne(source!.Commande!));
                RemplirArbre();
                _etat.Text = "de nouveau affichée : " + source.Nom;
                break;
            case RetraitCommande.Supprimer:
                await SupprimerCommandeAsync();
                break;
        }
    }

    private bool Modifiable(ExpertVue.Source? s) => _vue.Modifiable(s, BibliothequeCommandes.Integrees);

    private void MontrerChoisie()
    {
        var source = SourceChoisie();
        _apercu.IsVisible = source != null;
        _apercu.Document.Text = source?.Script ?? "";
        _apercuTitre.Text = source?.Nom ?? "";
        _apercuTitre.IsVisible = source != null;
        _apercuDescription.Text = source == null ? "Choisissez une commande pour voir son script." : source.Description;
        _apercuDescription.IsVisible = source == null || source.Description.Length > 0;
        ToolTip.SetTip(_apercuTitre, source?.Nom);
        if (_copier != null && _modifier != null && _supprimer != null)
        {
            _copier.IsEnabled = source?.Script is { Length: > 0 };
            _modifier.IsEnabled = Modifiable(source);
            var retrait = Retrait(source);
            _supprimer.IsEnabled = retrait != RetraitCommande.Aucun;
            _supprimer.Content = ExpertVue.LibelleRetrait(retrait);
            ToolTip.SetTip(_supprimer, ExpertVue.InfobulleRetrait(retrait));
        }
    }

    private void CreerCopie()
    {
        var source = SourceChoisie();
        if (source?.Script is not { Length: > 0 })
        {
            _etat.Text = "choisissez d'abord une commande à droite";
            return;
        }
        var script = Nouveau(null, source.Script);
        script.Origine = source;
        script.Nom = _vue.NomDeCopie(source.Nom);
        script.Rafraichir();
        _etat.Text = "copie ouverte : modifiez-la, Ctrl+S l'enregistre dans Scripts personnalisés";
    }

    private void ModifierChoisie()
    {
        var source = SourceChoisie();
        if (source?.Commande == null || !Modifiable(source)) return;
        var script = Nouveau(null, source.Script);
        script.Lien = (source.Categorie, source.Nom, source.Entreprise);
        script.Nom = source.Nom;
        script.Rafraichir();
        _etat.Text = "Ctrl+S met à jour cette commande";
    }

    private async Task EnregistrerDansBibliothequeAsync(Script script)
    {
        if (script.Lien is { } lien)
        {
            var existante = (lien.Entreprise ? _vue.Entreprise : _vue.Personnelles)
                .FirstOrDefault(c => c.Categorie == lien.Categorie && c.Nom == lien.Nom);
            if (existante != null)
            {
                existante.Script = script.Editeur.Text;
                if (await EnvoyerAsync(lien.Entreprise))
                {
                    script.Modifie = false;
                    script.Rafraichir();
                    RemplirArbre();
                    _etat.Text = "commande mise à jour : " + lien.Nom;
                }
                return;
            }
            script.Origine = new ExpertVue.Source(lien.Categorie, lien.Nom, script.Editeur.Text, "", null, false);
            script.Lien = null;
        }
        var origine = script.Origine!;
        var valeurs = await Dialogue.DemanderAsync(this, "Enregistrer dans Scripts personnalisés",
            [("Catégorie", origine.Categorie), ("Nom", script.Nom ?? origine.Nom), ("Description (facultatif)", origine.Description)]);
        if (valeurs == null || valeurs["Nom"].Length == 0) return;
        var commande = new Commande
        {
            Categorie = valeurs["Catégorie"],
            Nom = valeurs["Nom"],
            Description = valeurs["Description (facultatif)"],
            Script = script.Editeur.Text,
        };
        if (!await AjouterAsync(_vue.Personnelles, commande)) return;
        if (await EnvoyerAsync(false))
        {
            script.Origine = null;
            script.Lien = (commande.Categorie, commande.Nom, false);
            script.Nom = commande.Nom;
            script.Modifie = false;
            script.Rafraichir();
            RemplirArbre();
            _etat.Text = "enregistré dans Scripts personnalisés : " + commande.Nom;
        }
    }

    private async Task<bool> AjouterAsync(List<Commande> liste, Commande commande)
    {
        if (RegleBibliotheque.Ecraserait(commande.Categorie, commande.Nom, liste.Select(Ligne)))
        {
            if (!await Dialogue.ConfirmerAsync(this, $"« {commande.Nom} » existe déjà dans {commande.Categorie}. La remplacer ?", "Remplacer", "Annuler", Icone.Avertissement))
                return false;
            liste.RemoveAll(c => RegleBibliotheque.Ecraserait(commande.Categorie, commande.Nom, [Ligne(c)]));
        }
        liste.Add(commande);
        return true;
    }

    private async Task<string?> ScriptChoisiAsync()
    {
        switch ((_arbre.SelectedItem as TreeViewItem)?.Tag)
        {
            case ExpertVue.Choix choix:
                var commande = choix.Commande;
                var parametres = BibliothequeCommandes.Parametres(commande.Script);
                if (parametres.Count == 0) return commande.Script;
                var valeurs = await Dialogue.DemanderAsync(this, commande.Nom, parametres);
                return valeurs == null ? null : BibliothequeCommandes.Remplir(commande.Script, valeurs);
            case string fichier:
                return await File.ReadAllTextAsync(fichier);
            default:
                _etat.Text = "choisissez d'abord une commande à droite";
                return null;
        }
    }

    private async Task ExecuterChoisiAsync()
    {
        var script = await ScriptChoisiAsync();
        if (script != null) await ExecuterAsync(script);
    }

    private async Task InsererAsync()
    {
        var script = await ScriptChoisiAsync();
        if (script == null || Editeur is not { } editeur) return;
        editeur.Document.Insert(editeur.CaretOffset, script + "\n");
        editeur.Focus();
    }

    private async Task EnregistrerCommandeAsync()
    {
        var editeur = Editeur;
        if (editeur == null) return;
        var texte = editeur.SelectionLength > 0 ? editeur.SelectedText : editeur.Text;
        if (string.IsNullOrWhiteSpace(texte))
        {
            _etat.Text = "rien à enregistrer : écrivez ou sélectionnez un script dans l'éditeur";
            return;
        }
        var categorie = ((_arbre.SelectedItem as TreeViewItem)?.Tag as ExpertVue.Choix)?.Commande.Categorie ?? "Divers";
        var valeurs = await Dialogue.DemanderAsync(this, "Enregistrer comme commande",
            [("Catégorie", categorie), ("Nom", ""), ("Description (facultatif)", "")]);
        if (valeurs == null || valeurs["Nom"].Length == 0) return;
        var entreprise = _vue.EnLigne && _vue.EntrepriseModifiable
            && await Dialogue.ConfirmerAsync(this, "Pour qui est cette commande ?", "Toute l'entreprise", "Moi seulement", Icone.Question);
        var commande = new Commande
        {
            Categorie = valeurs["Catégorie"],
            Nom = valeurs["Nom"],
            Description = valeurs["Description (facultatif)"],
            Script = texte.Trim(),
        };
        if (entreprise) _vue.EntrepriseDepuisDefauts();
        if (!await AjouterAsync(entreprise ? _vue.Entreprise : _vue.Personnelles, commande)) return;
        if (await EnvoyerAsync(entreprise))
        {
            RemplirArbre();
            _etat.Text = "commande enregistrée ; {{nom}} ou {{nom=défaut}} dans le script en fait un paramètre";
        }
    }

    private async Task SupprimerCommandeAsync()
    {
        if ((_arbre.SelectedItem as TreeViewItem)?.Tag is not ExpertVue.Choix choix)
        {
            _etat.Text = "choisissez d'abord une commande à droite";
            return;
        }
        if (choix.Entreprise && !_vue.EntrepriseModifiable)
        {
            await Dialogue.MessageAsync(this, "Les commandes de l'entreprise sont modifiées par ses administrateurs.", Icone.Info);
            return;
        }
        if (!await Dialogue.ConfirmerAsync(this, "Supprimer la commande « " + choix.Commande.Nom + " » ?", "Supprimer", "Annuler", Icone.Avertissement))
            return;
        if (choix.Entreprise)
            _vue.Entreprise.RemoveAll(c => c.Nom == choix.Commande.Nom && c.Categorie == choix.Commande.Categorie);
        else
            _vue.Personnelles.Remove(choix.Commande);
        if (await EnvoyerAsync(choix.Entreprise)) RemplirArbre();
    }
    #endregion

    private void Touche(object? sender, KeyEventArgs e)
    {
        var ctrl = e.KeyModifiers == KeyModifiers.Control;
        switch (e.Key)
        {
            case Key.F5 when e.KeyModifiers == KeyModifiers.None:
                _ = ExecuterAsync(Editeur?.Text ?? "");
                break;
            case Key.F8 when e.KeyModifiers == KeyModifiers.None:
                _ = ExecuterAsync(Selection());
                break;
            case Key.Cancel or Key.Pause when ctrl:
                Arreter();
                break;
            case Key.N when ctrl:
                Nouveau();
                break;
            case Key.O when ctrl:
                _ = OuvrirAsync();
                break;
            case Key.S when ctrl:
                _ = EnregistrerAsync();
                break;
            case Key.W when ctrl:
                _ = FermerOngletAsync();
                break;
            case Key.L when ctrl:
                EffacerConsole();
                break;
            case Key.K when ctrl:
                _recherche.Focus();
                _recherche.SelectAll();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private sealed class Cible : INotifyPropertyChanged
    {
        private bool _coche;
        private static readonly IBrush SessionOuverte = new SolidColorBrush(Palette.VertActif);

        public Cible(Ordinateur ordinateur) => Ordinateur = ordinateur;

        public Ordinateur Ordinateur { get; }
        public string Titre => Ordinateur.Titre;

        public string Infobulle => Ordinateur.ParId ? RegleTransferts.Pc(Ordinateur.Client, Ordinateur.Titre) : Ordinateur.Titre;
        public IBrush Pastille => Ordinateur.ParId ? SessionOuverte : Ordinateur.Pastille;
        public bool ParId => Ordinateur.ParId;
        public bool Cochable => RegleCiblesExpert.Cochable(Ordinateur.ParId);
        public double OpaciteCase => Cochable ? 1 : 0;
        public AccessibilityView VueCase => Cochable ? AccessibilityView.Default : AccessibilityView.Raw;

        public bool Coche
        {
            get => _coche;
            set { _coche = value && Cochable; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Coche))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void Changer([System.Runtime.CompilerServices.CallerMemberName] string? nom = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));
    }

    private sealed class Script
    {
        public required TextEditor Editeur { get; init; }
        public required TabItem Onglet { get; init; }
        public string? Fichier { get; set; }
        public bool Modifie { get; set; }
        public ExpertVue.Source? Origine { get; set; }
        public (string Categorie, string Nom, bool Entreprise)? Lien { get; set; }
        public string? Nom { get; set; }
        public Action Rafraichir { get; set; } = () => { };
    }

    private sealed record Bibliotheques(List<Commande> Entreprise, List<Commande> Personnelles, bool EntrepriseModifiable);
}
