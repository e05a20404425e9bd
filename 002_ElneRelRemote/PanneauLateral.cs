/*
 * Shows a topmost, borderless window that does not take focus, pinned to the right edge of the
 * screen, listing the technicians connected to this machine with their chat, session time and
 * buttons to end sessions, stop the black screen or block connections. Installer subscribes to the
 * technician list and to incoming messages. Actualiser then keeps a single static window alive
 * only while the list is non-empty. PanneauLateralVue decides which of the three forms (full
 * panel, compact card, thin tab) is visible and what the unread badges say, and the window copies
 * its PropertyChanged values onto the controls. A one-second timer calls Seconde, and dragging any
 * handle stores a vertical position that Placer reuses.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using ElneRel.Relais;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ElneRel.Remote;

// Le panneau de l'hôte pendant une prise en main.

public sealed class PanneauLateral : Window
{
    /// <summary>
    /// The one window in use, or null when no technician is connected. Only Actualiser creates or
    /// drops it.
    /// </summary>
    static PanneauLateral? _actuel;

    // La poignée tirée par l'hôte : null retombe sur l'emplacement par défaut.
    static int? _hauteur;

    /// <summary>
    /// Holds the display decisions. This class builds controls and mirrors the view's properties
    /// onto them.
    /// </summary>
    readonly PanneauLateralVue _vue;

    // Les conversations, une par technicien. La clé est le Cle du
    // TechnicienConnecte.
    readonly Dictionary<string, (StackPanel Co, ScrollViewer Zone, TextBox Saisie)> _chats = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The badge shown on the compact card. _nonLusLanguette is its twin on the tab, and Compteur
    /// updates both with the same text.
    /// </summary>
    readonly Border _nonLus;
    readonly Border _nonLusLanguette;
    /// <summary>
    /// Drives Seconde once per second while the window exists. The Closed handler stops it.
    /// </summary>
    readonly DispatcherTimer _seconde = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Holds one stacked entry per technician. Remplir rebuilds it on every list change.
    /// </summary>
    readonly StackPanel _lignes = new() { Spacing = 10 };
    /// <summary>
    /// Pairs each listed technician with the text block showing its session time. Remplir refills
    /// it and Seconde rewrites every text each tick.
    /// </summary>
    readonly List<(TechnicienConnecte T, TextBlock Zone)> _durees = [];
    /// <summary>
    /// Shown only while InterfaceClient.EcranNoirActif is true, as checked each second by Seconde.
    /// </summary>
    readonly Button _ecranNoir;
    readonly StackPanel _boutons;
    /// <summary>
    /// Takes the place of _boutons while a question is asked. Confirmer and ConfirmerBlocage show
    /// one and hide the other, and Retour reverses that.
    /// </summary>
    readonly StackPanel _confirmation = new() { Spacing = 8, IsVisible = false };
    /// <summary>
    /// The three forms are stacked in one Panel. Their IsVisible values come from the view's
    /// PanneauVisible, CompactVisible and LanguetteVisible.
    /// </summary>
    readonly Border _panneau;
    readonly Border _compact;
    readonly Border _languette;
    readonly Button _choixFormat;
    readonly Border _vignetteLanguette;
    readonly Border _vignetteCompact;
    readonly ContentControl _compactPhoto;
    readonly TextBlock _compactNom;
    readonly TextBlock _compactNature;
    /// <summary>
    /// Every dot made by Pastille, so Seconde can pulse them together.
    /// </summary>
    readonly List<Ellipse> _pastilles = [];
    /// <summary>
    /// Flips on each tick to alternate the dots between opacity 0.6 and 1.
    /// </summary>
    bool _battement;

    /// <summary>
    /// Both use the same dark colour 0x1F1E1C: at 0.78 the alpha is 198, and at 0.95 it is 242.
    /// Opacite switches between them.
    /// </summary>
    static readonly IBrush FondCompact = Fond(0.78);
    static readonly IBrush FondSurvol = Fond(0.95);

    /// <summary>
    /// Each call adds one more pair of subscriptions. The closing Actualiser shows the panel at
    /// once if technicians are already connected.
    /// </summary>
    public static void Installer()
    {
        // Post makes Actualiser run on the UI thread whatever thread raises Change.
        TechniciensConnectes.Change += () => Dispatcher.UIThread.Post(Actualiser);
        // La conversation arrive déjà relayée sur le fil d'interface : un
        // abonné, et il n'a plus rien à marshaler.
        Conversations.Nouveau += (cle, message) => _actuel?.Nouveau(cle, message);
        // Covers technicians already present before any Change event fires.
        Actualiser();
    }

    /// <summary>
    /// An empty list closes the window and forgets it, so the next non-empty list builds a fresh
    /// one. Chat then replays each conversation from Conversations.De, so earlier messages
    /// reappear.
    /// </summary>
    static void Actualiser()
    {
        var liste = TechniciensConnectes.Liste();
        if (liste.Count == 0)
        {
            _actuel?.Close();
            _actuel = null;
            return;
        }
        // The same window is reused across list changes, so open chat boxes and their typed text
        // survive.
        _actuel ??= new PanneauLateral();
        _actuel.Remplir(liste);
        // Show only when hidden, so repeated refreshes do not reopen it.
        if (!_actuel.IsVisible) _actuel.Show();
    }

    /// <summary>
    /// Builds all three forms up front and shows only the one the view selects. Subscribing to the
    /// view happens before Afficher so the first visibility change reaches the controls.
    /// </summary>
    PanneauLateral()
    {
        _nonLus = CompteurNonLus();
        _nonLusLanguette = CompteurNonLus();

        // La languette fine est permanente mais translucide au repos : oubliée,
        // mais toujours atteignable d'un pointeur.
        _vignetteLanguette = Vignette(FormatReduit.Languette);
        _vignetteCompact = Vignette(FormatReduit.Compact);
        _compactPhoto = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        _compactNom = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Couleur(0xFFFFFF), MaxWidth = 130, TextTrimming = TextTrimming.CharacterEllipsis };
        _compactNature = new TextBlock { FontSize = 10.5, FontWeight = FontWeight.SemiBold };

        // The view gets the saved reduced format and clocks for local and UTC time. It also gets
        // the unread total, the action that marks all as read, and setters that save the enlarged
        // flag and the chosen format.
        _vue = new PanneauLateralVue(
            Preferences.PanneauReduit,
            () => DateTime.Now,
            () => DateTime.UtcNow,
            () => Conversations.NonLusTotal,
            Conversations.ToutLu,
            agrandi => Preferences.PanneauAgrandi = agrandi,
            format => Preferences.PanneauReduit = format);

        Title = _vue.TitreFenetre;
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false; // la saisie du code, juste en-dessous, garde le focus
        CanResize = false;
        // The window follows the size of whichever form is visible, and SizeChanged then places it
        // again.
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = Brushes.Transparent;
        // Transparency lets the rounded corners and shadow of each form show the desktop behind.
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ElneRel-Remote/elnerel-remote.ico"), null));

        // The size cursor shows that this strip drags the window vertically.
        var titre = new DockPanel { Margin = new Thickness(0, 0, 0, 12), Cursor = new Cursor(StandardCursorType.SizeNorthSouth) };
        var reduire = new Button { Classes = { "Fantome" }, Padding = new Thickness(6), Cursor = new Cursor(StandardCursorType.Hand),
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = Avalonia.Media.Geometry.Parse("M9 5 L16 12 L9 19"), Width = 12, Height = 12,
                Stretch = Avalonia.Media.Stretch.Uniform, Stroke = Pinceau("Gris"),
                StrokeThickness = 2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round
            } };
        ToolTip.SetTip(reduire, "Réduire");
        AutomationProperties.SetName(reduire, "Réduire");
        // Passes true to Choisir. The compact card and tab pass false, which their tooltips
        // describe as enlarging.
        reduire.Click += (_, _) => _vue.Choisir(true);
        // Right-docked children are placed in the order they are added, so this button sits at the
        // far right and the format switch sits to its left.
        DockPanel.SetDock(reduire, Dock.Right);
        titre.Children.Add(reduire);
        _choixFormat = new Button
        {
            Classes = { "Fantome" },
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 4, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { _vignetteLanguette, _vignetteCompact },
            }
        };
        // Switches between the tab and compact formats. The handler for InfobulleFormat repaints
        // the thumbnails through MontrerFormat.
        _choixFormat.Click += (_, _) => _vue.BasculerFormat();
        DockPanel.SetDock(_choixFormat, Dock.Right);
        titre.Children.Add(_choixFormat);
        // Paints the thumbnails for the starting format, since no PropertyChanged fires for it.
        MontrerFormat();
        titre.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Pastille(),
                new TextBlock { Text = "Session d'assistance", FontWeight = FontWeight.Bold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center },
            },
        });
        // Seule la fine bande du dessus tire la fenêtre : les Boutons qui sont
        // en dessous gardent leur propre geste.
        Tirer(titre);

        // Only visible while the black screen is active.
        _ecranNoir = Bouton("Arrêter l'écran noir", "IconeEcran", "Fantome");
        _ecranNoir.Click += async (_, _) =>
        {
            // Disabled during the call so it cannot be sent twice. Task.Run keeps the UI
            // responsive while it runs.
            _ecranNoir.IsEnabled = false;
            await Task.Run(InterfaceClient.ArreterEcranNoir);
            _ecranNoir.IsEnabled = true;
            // Refreshes button visibility at once instead of waiting up to a second for the tick.
            Seconde();
        };
        var terminer = Bouton("Terminer", "IconeQuitter", "Danger");
        // A null technician means the question and the cut cover every session.
        terminer.Click += (_, _) => Confirmer(null);
        // Ferme toutes les sessions ET bloque les connexions 15 minutes.
        var bloquer = new Button
        {
            Classes = { "Lien" },
            Padding = new Thickness(4, 6),
            Margin = new Thickness(0, 6, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = (Avalonia.Media.Geometry)Application.Current!.FindResource("IconeBouclier")!,
                        Width = 14, Height = 14, Stretch = Avalonia.Media.Stretch.Uniform,
                        Stroke = Pinceau("Gris"), StrokeThickness = 1.8,
                        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round
                    },
                    new TextBlock { Text = "Bloquer les connexions 15 min", FontSize = 12, Foreground = Pinceau("Gris"), VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        AutomationProperties.SetName(bloquer, "Bloquer les connexions 15 min");
        ToolTip.SetTip(bloquer, "Sécurité : déconnecte tous les techniciens et refuse toute connexion pendant 15 minutes, même avec le code");
        bloquer.Click += (_, _) => ConfirmerBlocage();
        // The normal buttons, swapped with _confirmation during a question.
        _boutons = new StackPanel
        {
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _ecranNoir, terminer } },
                bloquer,
            }
        };

        // No right border and no right corners because Placer puts the window flush against the
        // right edge of the working area.
        var corps = new Border
        {
            Background = Pinceau("Surface"),
            BorderBrush = Pinceau("Trait"),
            BorderThickness = new Thickness(1, 1, 0, 1),
            CornerRadius = new CornerRadius(16, 0, 0, 16),
            Padding = new Thickness(16, 12, 14, 14),
            Margin = new Thickness(14, 10, 0, 14),
            BoxShadow = BoxShadows.Parse($"0 6 24 0 {Palette.Texte(Palette.Noir20)}"),
            Width = 320,
            Child = new StackPanel { Children = { titre, _lignes, new Border { Height = 1, Background = Pinceau("Trait"), Margin = new Thickness(0, 12) }, _boutons, _confirmation } },
        };
        _panneau = corps;
        // Hover entering and leaving the full panel is reported to the view.
        _panneau.PointerEntered += (_, _) => _vue.EntrerPanneau();
        _panneau.PointerExited += (_, _) => _vue.SortirPanneau();
        _nonLus.VerticalAlignment = VerticalAlignment.Center;

        var terminerCompact = new Button
        {
            Classes = { "Principal" },
            Padding = new Thickness(6),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Palette.RougeVif),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = (Avalonia.Media.Geometry)Application.Current!.FindResource("IconeQuitter")!,
                Width = 13, Height = 13, Stretch = Avalonia.Media.Stretch.Uniform,
                Stroke = Brushes.White, StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round
            }
        };
        ToolTip.SetTip(terminerCompact, "Terminer la session");
        AutomationProperties.SetName(terminerCompact, "Terminer la session");
        // The confirmation lives inside the full panel, so the panel is opened first, without
        // recording a format choice, for the question to be seen.
        terminerCompact.Click += (_, _) =>
        {
            _vue.OuvrirSansChoix();
            Confirmer(null);
        };

        // Starts hidden. Its background fades over 150 ms between FondCompact and FondSurvol as
        // Opacite switches them.
        var carte = new Border
        {
            CornerRadius = new CornerRadius(14, 0, 0, 14),
            Padding = new Thickness(10, 6, 8, 6),
            Margin = new Thickness(10, 8, 0, 10),
            Background = FondCompact,
            Cursor = new Cursor(StandardCursorType.Hand),
            IsVisible = false,
            Transitions = new Transitions
            {
                new BrushTransition { Property = Border.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(150) }
            },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    Pastille(),
                    _compactPhoto,
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { _compactNom, _compactNature }
                    },
                    _nonLus,
                    terminerCompact,
                }
            }
        };
        _compact = carte;
        // Hover is reported so the view can decide when the card should look vivid.
        _compact.PointerEntered += (_, _) => _vue.Survoler(true);
        _compact.PointerExited += (_, _) => _vue.Survoler(false);
        ToolTip.SetTip(_compact, "Session d'assistance en cours : cliquez pour agrandir");
        AutomationProperties.SetName(_compact, "Session d'assistance en cours");
        AutomationProperties.SetAutomationId(_compact, "PanneauCompact");
        // A press and release that moves less than 4 px counts as a click and enlarges the panel.
        // A longer move drags the window.
        Tirer(_compact, () => _vue.Choisir(false));

        // Sits at opacity 0.65 at rest and goes to 1 when the view reports Vive, fading over 150
        // ms.
        var languette = new Border
        {
            Width = 30,
            CornerRadius = new CornerRadius(10, 0, 0, 10),
            Padding = new Thickness(0, 7),
            Margin = new Thickness(10, 8, 0, 10),
            Background = new SolidColorBrush(Palette.Terracotta),
            Cursor = new Cursor(StandardCursorType.Hand),
            IsVisible = false,
            Opacity = 0.65,
            Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(150) }
            },
            Child = new StackPanel
            {
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = (Avalonia.Media.Geometry)Application.Current!.FindResource("IconeEchange")!,
                        Width = 13, Height = 13, Stretch = Avalonia.Media.Stretch.Uniform,
                        Stroke = Brushes.White, StrokeThickness = 2,
                        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new Border
                    {
                        Width = 12, Height = 12, CornerRadius = new CornerRadius(6),
                        Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                        Child = Pastille()
                    },
                    _nonLusLanguette,
                }
            }
        };
        _languette = languette;
        _languette.PointerEntered += (_, _) => _vue.Survoler(true);
        _languette.PointerExited += (_, _) => _vue.Survoler(false);
        ToolTip.SetTip(_languette, "Session d'assistance en cours : cliquez pour agrandir");
        AutomationProperties.SetName(_languette, "Session d'assistance en cours");
        AutomationProperties.SetAutomationId(_languette, "Languette");
        Tirer(_languette, () => _vue.Choisir(false));

        // All three forms share the same cell. Only the visible one takes up space, so
        // SizeToContent follows it.
        Content = new Panel { Children = { _panneau, _compact, _languette } };

        // Any of the three visibility properties copies all three together, so the forms never
        // disagree with the view.
        _vue.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(PanneauLateralVue.PanneauVisible):
                case nameof(PanneauLateralVue.CompactVisible):
                case nameof(PanneauLateralVue.LanguetteVisible):
                    _panneau.IsVisible = _vue.PanneauVisible;
                    _compact.IsVisible = _vue.CompactVisible;
                    _languette.IsVisible = _vue.LanguetteVisible;
                    break;
                case nameof(PanneauLateralVue.TexteNonLus):
                    Compteur();
                    break;
                case nameof(PanneauLateralVue.Vive):
                    // Vive changes how prominent the compact card and tab look.
                    Opacite();
                    break;
                case nameof(PanneauLateralVue.InfobulleFormat):
                    MontrerFormat();
                    break;
            }
        };
        // Starts reduced unless the panel was last left enlarged. This runs after the subscription
        // above so the controls receive the first state.
        _vue.Afficher(!Preferences.PanneauAgrandi);

        // Re-placing on every size change keeps the right edge against the screen when the content
        // grows or shrinks.
        SizeChanged += (_, _) => Placer();
        Opened += (_, _) => Placer();

        _seconde.Tick += (_, _) => Seconde();
        _seconde.Start();
        Closed += (_, _) => { _seconde.Stop(); };
    }

    // Un pinceau de la Palette, lu dans les ressources de l'application.
    static IBrush Pinceau(string cle) => (IBrush)Application.Current!.FindResource(cle)!;

    /// <summary>
    /// Forces full alpha: 0xFFFFFF becomes 0xFFFFFFFF, opaque white.
    /// </summary>
    static SolidColorBrush Couleur(uint rgb) => new(Avalonia.Media.Color.FromUInt32(0xFF000000 | rgb));

    /// <summary>
    /// The alpha is opacite × 255 truncated into the top byte. For example, 0.78 gives 198.9, which
    /// truncates to 198 (0xC6), so the colour is 0xC61F1E1C.
    /// </summary>
    static SolidColorBrush Fond(double opacite) => new(
        Avalonia.Media.Color.FromUInt32(((uint)(opacite * 255) << 24) | 0x1F1E1C));

    /// <summary>
    /// Hidden until Compteur sets it. MinWidth equals Height with half-height corners, so one digit
    /// draws a circle and longer text stretches into a pill.
    /// </summary>
    static Border CompteurNonLus()
    {
        var resultat = new Border
        {
            IsVisible = false,
            MinWidth = 16,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4, 0),
            Background = new SolidColorBrush(Palette.RougeVif),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }
        };
        return resultat;
    }

    /// <summary>
    /// A miniature of a reduced form with an inner bar on its right edge: tall and narrow (4×9) for
    /// the tab, wide and flat (12×5) for the compact card. MontrerFormat sets the colours.
    /// </summary>
    static Border Vignette(FormatReduit format) => new()
    {
        Width = 20,
        Height = 16,
        CornerRadius = new CornerRadius(3),
        BorderThickness = new Thickness(1.5),
        Child = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Width = format == FormatReduit.Languette ? 4 : 12,
            Height = format == FormatReduit.Languette ? 9 : 5,
            CornerRadius = new CornerRadius(1.5, 0, 0, 1.5),
        },
    };

    /// <summary>
    /// "Danger" is not used as a style class. It becomes "Principal" with a red background and a
    /// white icon, while any other class is applied as given with an Encre icon.
    /// </summary>
    static Button Bouton(string texte, string icone, string classe)
    {
        var danger = classe == "Danger";
        var bouton = new Button
        {
            Classes = { danger ? "Principal" : classe },
            Padding = new Thickness(10, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = (Avalonia.Media.Geometry)Application.Current!.FindResource(icone)!,
                        Width = 14, Height = 14, Stretch = Avalonia.Media.Stretch.Uniform,
                        Stroke = danger ? Brushes.White : Pinceau("Encre"),
                        StrokeThickness = 1.8,
                        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round
                    },
                    new TextBlock { Text = texte, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        if (danger) bouton.Background = new SolidColorBrush(Palette.RougeVif);
        AutomationProperties.SetName(bouton, texte);
        return bouton;
    }

    /// <summary>
    /// An instance method because each dot is registered in _pastilles. The constructor calls it
    /// three times: title, compact card and tab. The 900 ms transition turns the one-second flip
    /// into a slow pulse.
    /// </summary>
    Ellipse Pastille()
    {
        var pastille = new Ellipse
        {
            Width = 8,
            Height = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Fill = new SolidColorBrush(Palette.VertActif),
            VerticalAlignment = VerticalAlignment.Center,
            Transitions = new Transitions
            {
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(900) }
            }
        };
        _pastilles.Add(pastille);
        return pastille;
    }

    /// <summary>
    /// Highlights the thumbnail of the current format, dims the other to 0.55, and copies the
    /// view's tooltip text onto the switch button.
    /// </summary>
    void MontrerFormat()
    {
        void Allumer(Border vignette, bool choisie)
        {
            var couleur = Pinceau(choisie ? "TerracottaFonce" : "Gris");
            vignette.BorderBrush = couleur;
            vignette.Background = choisie ? Pinceau("TerracottaPale") : Brushes.Transparent;
            vignette.Opacity = choisie ? 1 : 0.55;
            ((Border)vignette.Child!).Background = couleur;
        }

        Allumer(_vignetteLanguette, _vue.Format == FormatReduit.Languette);
        Allumer(_vignetteCompact, _vue.Format == FormatReduit.Compact);
        var message = _vue.InfobulleFormat;
        ToolTip.SetTip(_choixFormat, message);
        AutomationProperties.SetName(_choixFormat, message);
    }

    /// <summary>
    /// Rebuilds every row from the view's list. Each technician's chat controls are reused rather
    /// than recreated.
    /// </summary>
    void Remplir(IReadOnlyList<TechnicienConnecte> liste)
    {
        // Les conversations déjà ouvertes sont conservées : fermer le panneau
        // effacerait la discussion en cours, et le technicien verrait des
        // réponses arriver à une zone vide.
        foreach (var chat in _chats.Values)
        {
            (chat.Zone.Parent as Panel)?.Children.Remove(chat.Zone);
            (chat.Saisie.Parent as Panel)?.Children.Remove(chat.Saisie);
        }
        _lignes.Children.Clear();
        _durees.Clear();
        // The view must be filled first, because CompactNom, Lignes and Plusieurs are read from it
        // below.
        _vue.Remplir(liste);

        // Actualiser only calls this with a non-empty list, so the first entry exists. The compact
        // card shows that technician.
        var premier = liste[0];
        _compactPhoto.Content = Photos.Rond(premier.Nom, premier.Photo, 26);
        _compactNom.Text = _vue.CompactNom;
        _compactNature.Text = _vue.CompactNature;
        // Pale grey when CompactVoir is true, otherwise light green, matching the grey and green
        // badges in the rows.
        _compactNature.Foreground = Couleur(_vue.CompactVoir ? 0xE0DED6u : 0x8CE6B0u);

        foreach (var ligne in _vue.Lignes)
        {
            var t = ligne.Technicien;
            var duree = new TextBlock { FontSize = 11.5, Foreground = Pinceau("Gris") };
            _durees.Add((t, duree));

            // Voir rows get a grey badge on a soft surface, and the others a green badge on pale
            // green.
            var pastelNature = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 1),
                Child = new TextBlock { Text = ligne.Nature, FontSize = 11, FontWeight = FontWeight.SemiBold,
                    Foreground = ligne.Voir ? Pinceau("Gris") : Pinceau("Vert") },
                VerticalAlignment = VerticalAlignment.Center,
                Background = ligne.Voir ? Pinceau("SurfaceDouce") : Pinceau("VertPale")
            };

            var textes = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = ligne.Nom, FontWeight = FontWeight.SemiBold, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock
                    {
                        // Caché et non retiré : quand rien ne l'occupe, sa
                        // ligne reste vide et sans hauteur, et la rangée ne se
                        // cale pas sur son contenu.
                        Text = ligne.SousTitre,
                        FontSize = 11.5,
                        Foreground = Pinceau("Gris"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        IsVisible = ligne.SousTitre.Length > 0,
                    },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 3, 0, 0),
                        Children = { pastelNature, duree } },
                },
            };

            var portee = new DockPanel
            {
                Children =
                {
                    Avatar(t),
                },
            };
            // A per-technician close button appears only when several are connected. With one, the
            // general Terminer button does the same job.
            if (_vue.Plusieurs)
            {
                var fin = new Button
                {
                    Classes = { "Fantome" },
                    Padding = new Thickness(6),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Content = new Avalonia.Controls.Shapes.Path
                    {
                        Data = Avalonia.Media.Geometry.Parse("M6 6 L18 18 M18 6 L6 18"),
                        Width = 10, Height = 10, Stretch = Avalonia.Media.Stretch.Uniform,
                        Stroke = new SolidColorBrush(Palette.RougeVif),
                        StrokeThickness = 2, StrokeLineCap = PenLineCap.Round
                    }
                };
                ToolTip.SetTip(fin, $"Terminer la session de {t.Nom}");
                AutomationProperties.SetName(fin, $"Terminer la session de {t.Nom}");
                fin.Click += (_, _) => Confirmer(t);
                DockPanel.SetDock(fin, Dock.Right);
                portee.Children.Add(fin);
            }
            // Added last so that, as the DockPanel's last child, the texts fill the space between
            // avatar and close button.
            portee.Children.Add(textes);

            // Returns the existing chat for this technician or creates it, then stacks it under
            // the row.
            var (co, zone, saisie) = Chat(t);
            _lignes.Children.Add(new StackPanel
            {
                Spacing = 6,
                Children = { portee, zone, saisie },
            });
        }
        // Fills the session times at once instead of leaving them blank until the next tick.
        Seconde();
    }

    /// <summary>
    /// La conversation de ce technicien, créée à la première apparition : son
    /// entrée s'affiche à l'ouverture du panneau, pas seulement quand un
    /// message arrive.
    /// </summary>
    (StackPanel Co, ScrollViewer Zone, TextBox Saisie) Chat(TechnicienConnecte t)
    {
        // Chats are keyed by Cle, compared without regard to case.
        if (_chats.TryGetValue(t.Cle, out var existant)) return existant;

        var co = new StackPanel { Spacing = 4 };
        // Hidden until the first bubble. The left margin of 52 is the 40 px avatar plus its 12 px
        // right margin, so the chat lines up with the name.
        var zone = new ScrollViewer { Content = co, MaxHeight = 180, IsVisible = false, Margin = new Thickness(52, 2, 0, 0) };
        var saisie = new TextBox { PlaceholderText = "Écrire au technicien…", FontSize = 12.5, Margin = new Thickness(52, 0, 0, 0), MinHeight = 32 };
        AutomationProperties.SetName(saisie, $"Écrire à {t.Nom}");
        var cle = t.Cle;
        // Only Enter sends, and text that is empty after trimming is ignored. The box is cleared
        // before sending, and Handled is set only when something was sent.
        saisie.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            var texte = saisie.Text?.Trim();
            if (string.IsNullOrEmpty(texte)) return;
            saisie.Text = "";
            // The key is captured instead of the technician, so sending does not depend on the
            // current list.
            Conversations.Envoyer(cle, texte);
            e.Handled = true;
        };
        // Écrire, c'est renoncer à l'invisibilité : le panneau grandit.
        saisie.GotFocus += (_, _) => { Activate(); _vue.Ecrire(); };
        // Un panneau non-focusable ne reçoit pas le focus d'un simple clic :
        // cliquer dans la zone de saisie l'activait sans y poser le curseur,
        // et taper partait dans le vide. L'activation explicite corrige.
        saisie.PointerPressed += (_, _) => Activate();
        // Registered before the history replay, so the map already holds this chat when Bulle
        // fills it.
        var chat = (co, zone, saisie);
        _chats[cle] = chat;
        // Replays earlier messages, for example after the window was closed and built again.
        foreach (var message in Conversations.De(cle)) Bulle(chat, message);
        return chat;
    }

    /// <summary>
    /// Technician messages sit left on pale terracotta with a sharp bottom-left corner. Host
    /// messages sit right on a soft surface with a sharp bottom-right corner. Corner radii run
    /// top-left, top-right, bottom-right, bottom-left.
    /// </summary>
    static void Bulle((StackPanel Co, ScrollViewer Zone, TextBox Saisie) chat, Conversations.Message m)
    {
        chat.Co.Children.Add(new Border
        {
            Background = m.DuTechnicien ? Pinceau("TerracottaPale") : Pinceau("SurfaceDouce"),
            CornerRadius = m.DuTechnicien ? new CornerRadius(10, 10, 10, 3) : new CornerRadius(10, 10, 3, 10),
            Padding = new Thickness(9, 5),
            HorizontalAlignment = m.DuTechnicien ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Margin = m.DuTechnicien ? new Thickness(0, 0, 24, 0) : new Thickness(24, 0, 0, 0),
            Child = new SelectableTextBlock { Text = m.Texte, FontSize = 12.5, TextWrapping = TextWrapping.Wrap },
        });
        chat.Zone.IsVisible = true;
        // Posted at Background priority so the scroll runs after layout has measured the new
        // bubble.
        Dispatcher.UIThread.Post(() => chat.Zone.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Finds the sender in the current list. If the session has ended, only the view is told.
    /// Otherwise the bubble is added, creating the chat if needed, and the view gets the sender
    /// flag.
    /// </summary>
    void Nouveau(string cle, Conversations.Message message)
    {
        var t = TechniciensConnectes.Liste().FirstOrDefault(t =>
            string.Equals(t.Cle, cle, StringComparison.OrdinalIgnoreCase));
        if (t is null) // la session s'est terminée entre-temps
        {
            _vue.Message();
            return;
        }
        Bulle(Chat(t), message);
        _vue.Nouveau(message.DuTechnicien);
    }

    /// <summary>
    /// Both badges show the same count and text and hide when NonLus is zero.
    /// </summary>
    void Compteur()
    {
        foreach (var pastille in new[] { _nonLus, _nonLusLanguette })
        {
            pastille.IsVisible = _vue.NonLus > 0;
            ((TextBlock)pastille.Child!).Text = _vue.TexteNonLus;
        }
        // Run here as well as on Vive changes, so the card and tab emphasis follows the unread
        // state.
        Opacite();
    }

    /// <summary>
    /// Vive picks the brighter card background and a fully opaque tab. Otherwise the card uses
    /// FondCompact and the tab 0.65.
    /// </summary>
    void Opacite()
    {
        var vive = _vue.Vive;
        _compact.Background = vive ? FondSurvol : FondCompact;
        _languette.Opacity = vive ? 1 : 0.65;
    }

    /// <summary>
    /// La photo, ou les initiales à défaut.
    /// </summary>
    internal static Control Avatar(TechnicienConnecte t, double cote = 40)
    {
        var photo = Photos.Rond(t.Nom, t.Photo, cote);
        photo.Margin = new Thickness(0, 0, 12, 0);
        return photo;
    }

    /// <summary>
    /// Rafraîchit durées, pastilles et bouton d'écran noir.
    /// </summary>
    void Seconde()
    {
        // The text for each duration comes from the view.
        foreach (var (t, zone) in _durees) zone.Text = _vue.Duree(t);
        _battement = !_battement;
        foreach (var pastille in _pastilles) pastille.Opacity = _battement ? 0.6 : 1;

        _ecranNoir.IsVisible = InterfaceClient.EcranNoirActif;

        // True when any chat box holds text, or when one has focus while this window is active.
        // This and the confirmation visibility are reported to the view on every tick.
        var saisie = _chats.Values.Any(c => (c.Saisie.Text is { Length: > 0 } || (IsActive && c.Saisie.IsFocused)));
        _vue.Seconde(saisie, _confirmation.IsVisible);
    }

    /// <summary>
    /// A null technician asks about and cuts every session, and the question text depends on the
    /// name and the current count. The buttons are rebuilt on each call, so earlier handlers do not
    /// pile up.
    /// </summary>
    void Confirmer(TechnicienConnecte? qui)
    {
        var question = PanneauLateralVue.QuestionTerminer(qui?.Nom, TechniciensConnectes.Liste().Count);

        void Retour() { _confirmation.IsVisible = false; _boutons.IsVisible = true; }
        var non = new Button { Content = "Annuler", Classes = { "Fantome" }, Padding = new Thickness(12, 6) };
        var oui = new Button { Content = "Terminer", Classes = { "Principal" }, Padding = new Thickness(12, 6), Background = new SolidColorBrush(Palette.RougeVif) };
        non.Click += (_, _) => Retour();
        oui.Click += (_, _) =>
        {
            Retour();
            // A null key is passed through when every session is meant.
            TechniciensConnectes.Couper(qui?.Cle);
        };
        _vue.Question();
        _confirmation.Children.Clear();
        _confirmation.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold });
        _confirmation.Children.Add(new TextBlock { Text = "Le technicien est déconnecté. Il pourra vous redemander l'accès (avec le nouveau code s'il est entré par le code).", FontSize = 11.5, Foreground = Pinceau("Gris"), TextWrapping = TextWrapping.Wrap });
        _confirmation.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Children = { non, oui } });
        _confirmation.IsVisible = true;
        _boutons.IsVisible = false;
        // The window opens without activation, so it is activated here to take input for the
        // question.
        Activate();
    }

    /// <summary>
    /// Same swap as Confirmer. The detail text is built by the view from the current
    /// TechniciensConnectes.Blocage value, and confirming calls TechniciensConnectes.Bloquer.
    /// </summary>
    void ConfirmerBlocage()
    {
        void Retour() { _confirmation.IsVisible = false; _boutons.IsVisible = true; }
        var non = new Button { Content = "Annuler", Classes = { "Fantome" }, Padding = new Thickness(12, 6) };
        var oui = new Button { Content = "Bloquer", Classes = { "Principal" }, Padding = new Thickness(12, 6), Background = new SolidColorBrush(Palette.RougeVif) };
        non.Click += (_, _) => Retour();
        oui.Click += (_, _) =>
        {
            Retour();
            TechniciensConnectes.Bloquer();
        };
        _confirmation.Children.Clear();
        _confirmation.Children.Add(new TextBlock { Text = "Bloquer les connexions pendant 15 minutes ?", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold });
        _confirmation.Children.Add(new TextBlock { Text = _vue.TexteBlocage(TechniciensConnectes.Blocage), FontSize = 11.5, Foreground = Pinceau("Gris"), TextWrapping = TextWrapping.Wrap });
        _confirmation.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Children = { non, oui } });
        _confirmation.IsVisible = true;
        _boutons.IsVisible = false;
        Activate();
    }

    // ---- clics et survol ------------------------------------------------

    [DllImport("user32.dll")] static extern bool GetCursorPos(out PointEcran point);
    /// <summary>
    /// Two consecutive ints, the layout GetCursorPos fills in.
    /// </summary>
    struct PointEcran { public int X, Y; }

    /// <summary>
    /// Puts the window against the right edge of the working area of its screen, or the primary
    /// one. It does nothing if neither exists.
    /// </summary>
    void Placer()
    {
        var ecran = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (ecran is null) return;
        var zone = ecran.WorkingArea;
        // Dimensions physiques : Position et WorkingArea le sont tous deux.
        var largeur = (int)Math.Ceiling(Bounds.Width * ecran.Scaling);
        var hauteur = (int)Math.Ceiling(Bounds.Height * ecran.Scaling);
        // Without a dragged height, the window starts 80 units below the top of the working area,
        // which is 120 px at scaling 1.5.
        var y = _hauteur ?? zone.Y + (int)(80 * ecran.Scaling);
        // Keeps the window fully inside vertically. With Y 0, Bottom 1040 and height 300, y stays
        // within 0 to 740. Math.Max keeps the upper bound from dropping below the lower one when
        // the window is taller than the area.
        Position = new PixelPoint(zone.Right - largeur, Math.Clamp(y, zone.Y, Math.Max(zone.Y, zone.Bottom - hauteur)));
    }

    /// <summary>
    /// Makes a control drag the window vertically, with an optional action for a plain click.
    /// Pressing records the screen cursor and window Y, moving past 4 px starts a drag, and
    /// releasing without a drag runs the click.
    /// </summary>
    void Tirer(Control poignee, Action? clic = null)
    {
        (int x, int y)? appui = null;
        var hauteurAppui = 0;
        var tire = false;

        poignee.PointerPressed += (_, e) =>
        {
            // Only the left button starts a press.
            if (!e.GetCurrentPoint(poignee).Properties.IsLeftButtonPressed) return;
            appui = Curseur();
            hauteurAppui = Position.Y;
            tire = false;
            // Capture keeps move and release events coming even when the pointer leaves the
            // handle.
            e.Pointer.Capture(poignee);
            e.Handled = true;
        };
        poignee.PointerMoved += (_, _) =>
        {
            if (appui is not { } depart) return;
            // Screen coordinates are used so the offset does not shift as the window moves under
            // the pointer.
            var dy = Curseur().Y - depart.y;
            // For example, a 3 px move is still treated as a click. At −5 px the drag starts and
            // the window Y becomes the start value minus 5.
            if (!tire && Math.Abs(dy) < 4) return;
            tire = true;
            // Stored in the static field, so every form and later windows reuse this position.
            _hauteur = hauteurAppui + dy;
            Placer();
        };
        poignee.PointerReleased += (_, e) =>
        {
            if (appui is null) return;
            appui = null;
            e.Pointer.Capture(null);
            // A release without a drag counts as a click.
            if (!tire) clic?.Invoke();
        };
        // Losing capture ends the press without running the click.
        poignee.PointerCaptureLost += (_, _) => appui = null;
    }

    /// <summary>
    /// Falls back to (0, 0) when the cursor position cannot be read.
    /// </summary>
    static (int X, int Y) Curseur() =>
        GetCursorPos(out var point) ? (point.X, point.Y) : (0, 0);
}
