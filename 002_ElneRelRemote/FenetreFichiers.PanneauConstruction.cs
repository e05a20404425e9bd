using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElneRel.Protocole.Commandes;
using ElneRel.Relais;
using Point = Avalonia.Point;

namespace ElneRel.Remote;

/// <summary>
/// Fenêtre de parcours de fichiers façon commandant : deux volets côte à côte —
/// « Ici » (ce PC) et « Labàs » (le client) — avec transfert dans les deux sens.
/// </summary>
public sealed partial class FenetreFichiers : Window
{
    /// <summary>Un volet de fichiers : une racine (ce PC ou le client) et un cheminement propre.</summary>
    private sealed partial class Panneau
    {
        /// <summary>Ligne de dossier sous le <b>pointeur</b> dans la liste — cible d'une glisse interne —, et son chemin absolu.</summary>
        public (ListBoxItem Ligne, string Chemin) Sous(Point point)
        {
            // Au pointeur, pas à la ligne sélectionnée : on ne peut pas déposer « sur » ce qui n'est pas pointé.
            if (Liste.InputHitTest(point) is Visual point2
                && point2.FindAncestorOfType<ListBoxItem>(includeSelf: true) is { } ligne
                && ligne.DataContext is Element e && e.Dossier)
                return (ligne, Joindre(e.Nom));
            return (null, null);
        }

        public void Cible(ListBoxItem ligne)
        {
            if (ReferenceEquals(ligne, _cible)) return;
            _cible?.Classes.Set("Cible", false);  // une cible à la fois
            _cible = ligne;
            _cible?.Classes.Set("Cible", true);
        }

        public Panneau(FenetreFichiers f, bool local, string titre)
        {
            _f = f;
            Local = local;
            if (local)
            {
                _tri = TriFichiers.Valide(Preferences.TriIci);
                _descendant = Preferences.TriIciDescendant;
            }
            else
            {
                _tri = TriFichiers.Valide(Preferences.TriLabas);
                _descendant = Preferences.TriLabasDescendant;
            }

            Liste.ItemsSource = _visibles;
            AutomationProperties.SetAutomationId(Liste, local ? "ListeIci" : "ListeLabas");
            Liste.ItemTemplate = new FuncDataTemplate<Element>((e, _) => e is null ? new Panel() : Ligne(e));
            var selection = new Style(x => x.OfType<ListBoxItem>().Class(":selected")
                .Template().OfType<ContentPresenter>()
                .Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, FondSelection),
                    new Setter(ContentPresenter.BorderBrushProperty, GrisClair),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1))
                }
            };
            Liste.Styles.Add(selection);

            _etoile = Bouton(IconeEtoile, "Ajouter ce dossier aux favoris (ou le retirer)", BasculerFavori);

            var outils = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(6, 0, 0, 0), Children =
            {
                Bouton("M12 19 V5 M6 11 L12 5 L18 11", "Dossier parent (Retour arrière)", () => _ = MonterAsync()),
                Bouton("M4 12 A8 8 0 1 1 6.3 17.7 M4 18 V12 H10", "Actualiser (F5)", () => _ = AllerAsync(Chemin)),
                Bouton("M3 6 H9 L11 8 H21 V19 H3 Z M12 11 V16 M9.5 13.5 H14.5", "Nouveau dossier", () => _ = NouveauDossierAsync()),
                Bouton("M5 7 H19 M10 7 V5 H14 V7 M7 7 L8 20 H16 L17 7", "Supprimer (Suppr)", () => _ = SupprimerAsync()),
                _etoile,
                (BoutonTransfert = Bouton(local ? "M5 12 H19 M13 6 L19 12 L13 18" : "M19 12 H5 M11 6 L5 12 L11 18", local ? "Envoyer la sélection au client" : "Recevoir la sélection sur ce PC", () => _ = f.TransfererSelectionAsync(this)))
            }};

            // Chemin cliquable ; un clic dans le vide passe en saisie du chemin.
            var chemin = new Border
            {
                Background = Brushes.White, BorderBrush = Trait, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(4, 1),
                MinHeight = 36, Cursor = new Cursor(StandardCursorType.Ibeam),
                Child = new Panel { Children = { _defil, _saisie } }
            };
            chemin.PointerPressed += (_, e) =>
            {
                if (ReferenceEquals(e.Source, chemin) || ReferenceEquals(e.Source, _fil) || ReferenceEquals(e.Source, _defil))
                    Saisir();
            };
            _saisie.KeyDown += async (_, e) =>
            {
                if (e.Key == Key.Enter) await AllerAsync(_saisie.Text ?? "");
                else if (e.Key == Key.Escape) FinSaisie();
            };
            _saisie.LostFocus += (_, _) => FinSaisie();
            _filtre.TextChanged += (_, _) => Afficher();

            var entête = new Grid { Margin = new Thickness(6, 0, 18, 2), ColumnDefinitions = new ColumnDefinitions(Colonnes) };
            foreach (var (l, c, cle) in new[] { ("Nom", 1, "Nom"), ("Type", 2, "Type"), ("Taille", 3, "Taille"), ("Modifié", 4, "Modifie") })
            {
                var colonne = new Button
                {
                    Classes = { "Fantome" }, Content = l, FontSize = 12, FontWeight = FontWeight.SemiBold,
                    Foreground = Gris, Padding = new Thickness(4, 2), HorizontalAlignment = c <= 2 ? HorizontalAlignment.Left : HorizontalAlignment.Right
                };
                colonne.Click += (_, _) => Trier(cle);
                Grid.SetColumn(colonne, c);
                entête.Children.Add(colonne);
                _entetes[cle] = (colonne, l);
            }
            MontrerTri();

            Liste.DoubleTapped += async (_, e) =>
            {
                if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) == 0
                    && LigneSous(e.Source)?.DataContext is Element elt)
                    await OuvrirElementAsync(elt);
            };
            // Raccourcis clavier : Retour arrière, Entrée, Suppr, F2, F5.
            Liste.KeyDown += async (_, e) =>
            {
                switch (e.Key)
                {
                    case Key.Back: e.Handled = true; await MonterAsync(); break;
                    case Key.Enter: e.Handled = true; await OuvrirAsync(); break;
                    case Key.Delete: e.Handled = true; await SupprimerAsync(); break;
                    case Key.F2: e.Handled = true; await RenommerAsync(); break;
                    case Key.F5: e.Handled = true; await AllerAsync(Chemin); break;
                }
            };
            Liste.ContextMenu = Menu();
            f.GlisserDepuis(this);
            Liste.AddHandler(PointerPressedEvent, Liste_Appui, RoutingStrategies.Tunnel);
            Liste.AddHandler(PointerReleasedEvent, Liste_Relache, RoutingStrategies.Tunnel, true);

            var g = new DockPanel();
            _defil.Content = _fil;
            chemin.Margin = new Thickness(0, 0, 0, 6);

            // Ligne des outils et du filtre.
            var ligneChemin = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            outils.Margin = new Thickness(-6, 0, 8, 0);
            DockPanel.SetDock(outils, Dock.Left);
            ligneChemin.Children.Add(outils);
            ligneChemin.Children.Add(_filtre);
            _etat.Margin = new Thickness(4, 6, 0, 0);
            DockPanel.SetDock(_etat, Dock.Bottom);
            g.Children.Add(_etat);

            // Ligne cible d'une glisse : fond et liseré terracotta.
            Liste.Styles.Add(new Style(x => x.OfType<ListBoxItem>()) { Setters = { new Setter(PaddingProperty, new Thickness(0)), new Setter(MinHeightProperty, 0d) } });
            Liste.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class("Cible").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
                { Setters = { new Setter(ContentPresenter.BackgroundProperty, Pinceau(Palette.TerracottaSelection)), new Setter(ContentPresenter.BorderBrushProperty, Terracotta), new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1.5)) } });
            _texteTransfert.Foreground = Pinceau(Palette.TerracottaFonce);
            _texteTransfert.Margin = new Thickness(4, 0, 0, 6);
            _texteTransfert.FontWeight = FontWeight.SemiBold;
            foreach (Control c in new Control[] { chemin, ligneChemin, _texteTransfert, entête })
            {
                DockPanel.SetDock(c, Dock.Top);
                g.Children.Add(c);
            }
            g.Children.Add(new Border
            {
                Background = Surface, BorderBrush = Trait, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = Liste
            });

            // Rail latéral : favoris, récents, accès rapide.
            var lateral = new ScrollViewer { Content = new StackPanel { Spacing = 1, Children =
            {
                Titre("★  Favoris"), _favoris, Titre("Récents"), _recents, Titre("Accès rapide"), _acces
            }}};
            string cleRail = local ? "fichiers.rail.ici" : "fichiers.rail.labas";
            var corps = new Grid();
            corps.ColumnDefinitions.Add(new ColumnDefinition(Preferences.Taille(cleRail) ?? RailParDefaut, GridUnitType.Pixel) { MinWidth = 130, MaxWidth = 420 });
            corps.ColumnDefinitions.Add(new ColumnDefinition(10, GridUnitType.Pixel));
            corps.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 360 });
            corps.Children.Add(new Border { Background = Rail, CornerRadius = new CornerRadius(12), Padding = new Thickness(6), Child = lateral });
            var glissoire = new Poignee(true,
                (lg, _) => Preferences.Taille(cleRail, lg),
                () => { Preferences.Taille(cleRail, null); corps.ColumnDefinitions[0].Width = new GridLength(RailParDefaut, GridUnitType.Pixel); });
            Grid.SetColumn(glissoire, 1);
            corps.Children.Add(glissoire);
            Grid.SetColumn(g, 2);
            corps.Children.Add(g);

            var entete = new TextBlock { Text = titre, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Encre, Margin = new Thickness(2, 0, 0, 8) };
            var panneau = new DockPanel();
            DockPanel.SetDock(entete, Dock.Top);
            panneau.Children.Add(entete);
            panneau.Children.Add(corps);
            Racine = panneau;

            f.DeposerSur(this, Liste);
            RemplirLateral();
        }
    }
}
