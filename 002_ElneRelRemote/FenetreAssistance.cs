using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using ElneRel.Relais;
using ElneRel.Remote.Modeles;

namespace ElneRel.Remote;

/// <summary>
/// L'écran de l'assistance : le PC du patient devient manipulable par le technicien via ElneRel.
///
/// Sur le PC du PATIENT (ModeClient.Interface), la fenêtre se cache au lieu de se fermer :
/// l'accès continue. Ailleurs, elle démarre l'aide si le service ne la tient pas déjà.
/// Elle offre la recherche de mise à jour et le bouton de coupure de l'accès.
/// </summary>
public sealed class FenetreAssistance : Window
{
    private readonly TextBlock _information = new TextBlock
    {
        FontSize = 12, Foreground = new SolidColorBrush(Palette.Gris), VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly Button _miseAJour;

    /// <summary>Vérifie les mises à jour à la demande ; raconte la suite dans le bandeau.</summary>
    public async Task ChercherMiseAJourAsync()
    {
        if (_miseAJour is { IsEnabled: false }) return;
        _miseAJour?.SetValue(IsEnabledProperty, false);
        if (System.OperatingSystem.IsWindows())
            await MiseAJourClient.VerifierMaintenantAsync(m => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => _information.Text = m));
        _miseAJour?.SetValue(IsEnabledProperty, true);
    }

    public FenetreAssistance()
    {
        Title = "ElneRel - assistance " + Identite.Numero;
        Width = 980; Height = 730;
        MinWidth = 900; MinHeight = 710;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        TailleFenetre.TenirDansLEcran(this);
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ElneRel-Remote/elnerel-remote.ico")));
        var titreBarre = new StackPanel { Orientation = Orientation.Horizontal, Height = 36, Margin = new Thickness(14, 0, 0, 0), IsVisible = false, IsHitTestVisible = false,
            Children = { new TextBlock { Text = Title, FontSize = 12, Foreground = new SolidColorBrush(Palette.Gris), VerticalAlignment = VerticalAlignment.Center } } };
        Chrome.Integrer(this, titreBarre);

        var entete = new DockPanel { Margin = new Thickness(24, 6, 24, 12) };
        var logo = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 0, 12, 0),
            Background = new SolidColorBrush(Palette.Terracotta),
            Child = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M4 8 H18 M14 4 L18 8 L14 12 M20 16 H6 M10 12 L6 16 L10 20"),
                Width = 18, Height = 18, Stretch = Stretch.Uniform, Stroke = Brushes.White, StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center } };
        DockPanel.SetDock(logo, Dock.Left);
        entete.Children.Add(logo);
        entete.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children =
        {
            new TextBlock { Text = "Assistance ElneRel", FontSize = 16, FontWeight = FontWeight.Bold },
            new TextBlock { Text = "Version " + Identite.Libelle, FontSize = 11.5, Foreground = new SolidColorBrush(Palette.Gris) },
        } });
        var aide = new Button { Content = "Rechercher une mise à jour", Classes = { "Lien" } };
        _miseAJour = aide;
        aide.Click += async (_, _) => await ChercherMiseAJourAsync();

        var fermer = new Button
        {
            Content = "Fermer l'accès", Classes = { "Principal" }, HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(20, 0),
        };
        ToolTip.SetTip(fermer, "Coupe l'accès : plus aucun technicien ne peut se connecter à ce PC");
        fermer.Click += (_, _) =>
        {
            if (ModeClient.Interface) Hide();   // chez le patient : on rend la main, le programme ElneRel continue
            else ZoneClient.FermerAcces();
        };

        var pied = new DockPanel { Margin = new Thickness(24, 0, 24, 16) };
        DockPanel.SetDock(fermer, Dock.Right);
        DockPanel.SetDock(aide, Dock.Left);
        pied.Children.Add(fermer);
        pied.Children.Add(aide);
        pied.Children.Add(_information);
        var corps = new PanneauAide { Margin = new Thickness(24, 0) };

        // Le service tient déjà l'accès : le bouton ferme seulement la fenêtre.
        if (ModeClient.ServiceDejaActif)
        {
            fermer.Content = "Fermer";
            ToolTip.SetTip(fermer, "Ferme cette fenêtre : le service ElneRel garde l'accès ouvert");
        }

        var racine = new DockPanel();
        DockPanel.SetDock(titreBarre, Dock.Top);
        DockPanel.SetDock(entete, Dock.Top);
        DockPanel.SetDock(pied, Dock.Bottom);
        racine.Children.Add(titreBarre);
        racine.Children.Add(entete);
        racine.Children.Add(pied);
        racine.Children.Add(corps);
        Content = racine;
        bool fermee = false;
        void changer()
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (fermee) return;
                corps.Arreter();  // libère les écouteurs de l'ancien contenu
                racine.Children.Remove(corps);
                corps = new PanneauAide { Margin = new Thickness(24, 0) };
                racine.Children.Add(corps);
                // Le service ne tient plus l'accès : cette fenêtre le redémarre elle-même.
                if (!Aide.ParLeService && !ModeClient.Interface)
                    Aide.Demarrer(ModeClient.Ligne);
            });
        }
        Aide.ServiceChange += changer;
        Aide.Surveiller();
        if (!ModeClient.ServiceDejaActif)
            Aide.Demarrer(ModeClient.Ligne);

        // Chez le patient, la croix cache seulement la fenêtre. Ailleurs, on cache aussi,
        // sauf si le service tient l'accès ou si l'application se ferme.
        Closing += (_, e) =>
        {
            if (ModeClient.Interface && !ZoneClient.Fermeture)
            {
                e.Cancel = true; Hide();
                return;
            }
            if (ModeClient.ServiceDejaActif || ZoneClient.Fermeture) return;
            e.Cancel = true;
            ZoneClient.Cacher(this);
        };
        Closed += (_, _) =>
        {
            fermee = true;
            Aide.ServiceChange -= changer;
            corps.Arreter();
            ZoneClient.FermerAcces();
        };
    }
}
