/*
 * Builds a single-instance window that lists open-source components and their licences, backed by
 * a LicencesVue that reads the notices and holds the search filter. The constructor creates one
 * expandable card per component only once. After that, each change to the view's Visibles shows or
 * hides those cards rather than rebuilding them. Typing in the search box writes into the view,
 * which raises that change. If reading fails, only the header and the error text are shown. Each
 * card's full licence text is built when the card is first expanded.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>Fenêtre « À propos et licences » de ElneRel Remote : recherche d'un composant
/// libre dans la liste, aperçu de sa licence, texte complet dépliable.</summary>
/// <remarks>Une seule instance à la fois : un nouvel appel à <see cref="Montrer(Window?)"/>
/// réactive la fenêtre déjà ouverte au lieu d'en empiler une autre.</remarks>
public sealed class FenetreLicences : Window
{
    /// <summary>
    /// Shared by every caller of Montrer; it is non-null only while a window is open.
    /// </summary>
    private static FenetreLicences? _ouverte;

    readonly LicencesVue _vue;
    readonly StackPanel _liste;
    readonly TextBlock _compte;
    /// <summary>
    /// Keeps each component paired with its card, so Filtrer can match cards against Visibles by
    /// model without recreating any controls.
    /// </summary>
    readonly List<(AvisLicences.Composant C, Control Carte)> _cartes = [];

    /// <summary>Ouvre la fenêtre, rattachée à <paramref name="proprietaire"/>.
    /// <paramref name="proprietaire"/> <c>null</c> ou invisible : repli sur une fenêtre libre centrée.</summary>
    public static void Montrer(Window? proprietaire)
    {
        if (_ouverte is null)
        {
            _ouverte = new FenetreLicences();
            // Clearing the slot on close lets the next Montrer create a new window; without it,
            // Activate would be called on a window that is already closed.
            _ouverte.Closed += (_, _) => _ouverte = null;
            if (proprietaire is not null && proprietaire.IsVisible)
                _ouverte.Show(proprietaire);
            else
            {
                _ouverte.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _ouverte.Show();
            }
        }
        // Runs for both new and existing windows, so a repeated call brings the open window to the
        // front.
        _ouverte.Activate();
    }

    /// <summary>Identifiant du programme pour la lecture des licences.</summary>
    private static string Programme =>
        OperatingSystem.IsWindows() ? "remote-windows" : "remote-linux";

    /// <summary>
    /// Requires a current Application whose resources define each key used here as a brush.
    /// </summary>
    static IBrush Pinceau(string cle) =>
        (IBrush)global::Avalonia.Application.Current!.FindResource(cle)!;

    FenetreLicences()
    {
        // Passes the reader as a method group so LicencesVue does the reading itself; Programme
        // picks the notice set for the current operating system.
        _vue = new LicencesVue(AvisLicences.Lire, Programme, Identite.Libelle);
        _liste = new StackPanel { Spacing = 8 };
        _compte = new TextBlock { Classes = { "Aide" } };

        Title = _vue.TitreFenetre;
        Width = 760;
        Height = 640;
        MinWidth = 480;
        MinHeight = 360;
        // This is the default when an owner is given; Montrer switches it to CenterScreen when
        // there is no visible owner.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Pinceau("Fond");

        var recherche = new TextBox
        {
            PlaceholderText = "Rechercher un composant, une licence…",
            Margin = new Thickness(0, 12, 0, 6)
        };
        AutomationProperties.SetName(recherche, "Rechercher");
        // A null text is sent as an empty string, so the view never receives null as a search
        // term.
        recherche.TextChanged += (_, _) => _vue.Recherche = recherche.Text ?? "";

        var entete = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 0),
            Children =
            {
                new TextBlock { Text = "À propos et licences", Classes = { "GrandTitre" } },
                new TextBlock { Text = _vue.Version, Classes = { "Aide" }, Margin = new Thickness(0, 2, 0, 0) },
                new TextBlock
                {
                    Classes = { "Aide" },
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 10, 0, 0),
                    Text = "ElneRel Remote utilise les composants libres ci-dessous. Chacun garde sa"
                           + " licence et son copyright ; dépliez un composant pour lire le texte complet"
                           + " de sa licence."
                },
                recherche,
                _compte
            }
        };
        DockPanel.SetDock(entete, Dock.Top);

        // Un fichier de licences défectueux ne laisse pas une fenêtre vide : c'est dit en clair.
        if (_vue.ErreurLecture is { } erreur)
        {
            // Returns before any card is built and before subscribing to PropertyChanged, so
            // Filtrer never runs and the count line stays empty.
            Content = new Avalonia.Controls.DockPanel { Children =
            {
                entete,
                new TextBlock { Text = erreur, Margin = new Thickness(24) }
            } };
            return;
        }

        foreach (var composant in _vue.Composants)
        {
            var carte = Carte(_vue, composant);
            _cartes.Add((composant, carte));
            _liste.Children.Add(carte);
        }
        // Applies the current filter and count right away, because PropertyChanged only reports
        // later changes.
        Filtrer();
        _vue.PropertyChanged += (_, e) =>
        {
            // Reacts only to Visibles; changes to any other property of the view leave the cards
            // as they are.
            if (e.PropertyName == nameof(LicencesVue.Visibles)) Filtrer();
        };

        Content = new DockPanel
        {
            Children =
            {
                entete,
                new ScrollViewer { Content = _liste, Padding = new Thickness(24, 6, 24, 24) }
            }
        };
    }

    /// <summary>Un composant replié : nom, licence, version et copyright ; au dépliage, url,
    /// remarque et texte intégral de la licence.</summary>
    static Control Carte(LicencesVue vue, AvisLicences.Composant c)
    {
        var titre = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = c.Nom, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new Border
                {
                    Background = Pinceau("TerracottaPale"), CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 1), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = c.Licence, FontSize = 11, FontWeight = FontWeight.SemiBold,
                        Foreground = Pinceau("TerracottaFonce")
                    }
                }
            }
        };
        var entete = new StackPanel
        {
            Children =
            {
                titre,
                new TextBlock
                {
                    Text = c.Version + " · " + c.Copyright, FontSize = 12,
                    Foreground = Pinceau("Gris"), TextWrapping = TextWrapping.Wrap
                }
            }
        };
        var detail = new StackPanel { Spacing = 8 };
        var carte = new Expander
        {
            Header = entete,
            Content = detail,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Gives screen readers the component name and its licence together, separated by a space.
        AutomationProperties.SetName(carte, c.Nom + " " + c.Licence);
        // The Count guard works because the first expansion always adds at least the Url block;
        // later expansions reuse the content already built.
        carte.Expanded += (_, _) =>
        {
            // Le texte intégral n'entre dans l'arbre visuel qu'au premier dépliage.
            if (detail.Children.Count > 0) return;
            detail.Children.Add(new SelectableTextBlock
            {
                Text = c.Url, FontSize = 12, Foreground = Pinceau("TerracottaFonce")
            });
            // The remark line appears only when the component has one; a null Remarque adds
            // nothing.
            if (c.Remarque is { } remarque)
                detail.Children.Add(new TextBlock
                {
                    Text = remarque, FontSize = 12, TextWrapping = TextWrapping.Wrap
                });
            detail.Children.Add(new SelectableTextBlock
            {
                // Police à chasse fixe, avec des replis selon la plateforme.
                Text = vue.TexteLicence(c),
                FontFamily = new FontFamily("Consolas, Menlo, DejaVu Sans Mono, monospace"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            });
        };
        return carte;
    }

    /// <summary>Cartes du filtre courant ; <see cref="LicencesVue.Compte"/> dit où on en est.</summary>
    private void Filtrer()
    {
        // Cards are hidden, not removed, so their expanded state and any licence text already
        // loaded are kept across searches.
        foreach (var (modele, carte) in _cartes)
            carte.IsVisible = _vue.Visibles.Contains(modele);
        _compte.Text = _vue.Compte;
    }
}
