/*
 * Shows which accounts can reach one PC and its latest sessions, and only displays them. The
 * constructor picks a loader and hands it to an AccesVue. By default the loader sends a "pc-acces"
 * request with the PC's Client value to the local console on Serveur.Port. The constructor then
 * builds fixed controls and listens to the view's PropertyChanged. Loading runs when the window
 * opens and again on "Actualiser". Each Seances change rebuilds both lists through Remplir, while
 * an Etat change only updates the status line.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElneRel.Relais;

namespace ElneRel.Remote;

// La fiche d'accès d'un PC : est-ce le sien, et qui y a accès. Elle présente, elle
// n'agit pas — la gestion se fait dans la console web, derrière un seul bouton.
public sealed class FenetreAcces : Window
{
    /// <summary>
    /// Loopback address: the console request goes to the relay server on this same machine.
    /// </summary>
    private const string Hote = "127.0.0.1";

    private readonly AccesVue _vue;
    private readonly StackPanel _comptes;
    private readonly StackPanel _seances;
    private readonly TextBlock _etat;
    private readonly TextBlock _sousTitre;

    public FenetreAcces(Ordinateur ordinateur,
        Func<CancellationToken, System.Threading.Tasks.Task<string>>? charger = null)
    {
        _comptes = new StackPanel { Spacing = 6 };
        _seances = new StackPanel { Spacing = 2 };
        _etat = new TextBlock { Classes = { "Aide" } };
        _sousTitre = new TextBlock { Classes = { "Aide" } };

        // A supplied loader replaces the console call entirely; the default lambda captures
        // ordinateur.Client, so every load asks about this PC only.
        _vue = new AccesVue(ordinateur.Titre, charger ?? (j => LiaisonConsole.AdministrerAsync(
            Hote, Serveur.Port, new Requete { Op = "pc-acces", Texte = ordinateur.Client }, j)));

        Title = _vue.TitreFenetre;
        Width = 620;
        Height = 680;
        MinWidth = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var gerer = new Button { Content = "Gérer dans la console web", Classes = { "Principal" } };
        gerer.HorizontalAlignment = HorizontalAlignment.Left;
        gerer.Padding = new Thickness(18, 0);
        // Any change to access happens in the web console; this window holds no editing controls.
        gerer.Click += (_, _) => AdminWeb.Ouvrir();
        var actualiser = new Button { Content = "Actualiser", Classes = { "Lien" } };
        actualiser.VerticalAlignment = VerticalAlignment.Center;
        // Refresh reuses the same view and loader, so results arrive through the same
        // PropertyChanged path as the first load.
        actualiser.Click += async (_, _) => await _vue.ChargerAsync();

        var f = new StackPanel { Margin = new Thickness(28, 24) };
        f.Spacing = 6;
        f.Children.Add(Dialogue.Cercle(Icone.Bouclier));
        f.Children.Add(new TextBlock { Text = _vue.Titre, Classes = { "GrandTitre" }, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap });
        f.Children.Add(_sousTitre);
        f.Children.Add(Section("Comptes"));
        f.Children.Add(_comptes);
        f.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0),
            Children = { gerer, actualiser }
        });
        f.Children.Add(Section("Dernières séances"));
        f.Children.Add(new Border { Classes = { "Carte" }, Padding = new Thickness(14, 10), Child = _seances });
        f.Children.Add(_etat);

        Content = new ScrollViewer { Content = f };

        // Only a Seances notification triggers Remplir, which also reads Comptes and SousTitre, so
        // those must already hold their new values when Seances is raised or the accounts and
        // subtitle show stale data.
        _vue.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(_vue.Etat)) _etat.Text = _vue.Etat;
            else if (e.PropertyName == nameof(_vue.Seances)) Remplir();
        };
        // Nothing is requested until the window is actually opened, not when it is constructed.
        Opened += async (_, _) => await _vue.ChargerAsync();
    }

    private static TextBlock Section(string titre) => new()
    {
        Text = titre.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.Bold,
        LetterSpacing = 0.6, Foreground = Gris, Margin = new Thickness(0, 16, 0, 2)
    };

    private void Remplir()
    {
        _sousTitre.Text = _vue.SousTitre;

        // Clearing first means each refresh replaces every row instead of appending duplicates; an
        // empty list gets a single help line instead.
        _comptes.Children.Clear();
        if (_vue.Comptes.Count == 0)
            _comptes.Children.Add(new TextBlock { Text = "Aucun compte n'a accès à ce PC.", Classes = { "Aide" } });
        foreach (var c in _vue.Comptes)
            _comptes.Children.Add(Ligne(c));

        _seances.Children.Clear();
        if (_vue.Seances.Count == 0)
            _seances.Children.Add(new TextBlock { Text = "Aucune séance enregistrée.", Classes = { "Aide" } });
        foreach (var s in _vue.Seances)
        {
            // Column widths: 150 pixels for the date, Auto for the 22-pixel photo, star for the
            // name so it takes the remaining width and trims with an ellipsis, Auto for the
            // duration.
            var rangee = new Grid { ColumnDefinitions = new ColumnDefinitions("150,Auto,*,Auto"), Margin = new Thickness(0, 3) };
            rangee.Children.Add(Colonne(new TextBlock
            {
                Text = s.Quand, Foreground = Gris, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center
            }, 0));
            rangee.Children.Add(Colonne(Photos.RondAsync(s.Technicien, s.Login, s.Avatar, 22), 1));
            rangee.Children.Add(Colonne(new TextBlock
            {
                Text = Tuga.Affiche(s.Technicien) + s.Suffixe, FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            }, 2));
            rangee.Children.Add(Colonne(new TextBlock
            {
                Text = s.Duree, Foreground = Gris, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center
            }, 3));
            _seances.Children.Add(rangee);
        }
    }

    /// <summary>
    /// Sets the Grid column attached property and returns the same control, so it can be placed
    /// inline inside Children.Add.
    /// </summary>
    private static Avalonia.Controls.Control Colonne(Avalonia.Controls.Control c, int colonne)
    {
        Grid.SetColumn(c, colonne);
        return c;
    }

    /// <summary>
    /// Builds one account card: photo, then name and reason stacked in column 1, then the badge in
    /// column 2. The badge is green when Controler is true and neutral grey otherwise.
    /// </summary>
    private static Border Ligne(AccesVue.Compte c)
    {
        var badge = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(c.Controler ? Palette.VertPale : Palette.FondNeutre),
            Child = new TextBlock
            {
                Text = c.Badge, FontSize = 11.5, FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(c.Controler ? Palette.Vert : Palette.GrisFonce)
            }
        };

        var corps = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        // No column is set, so the 34-pixel photo stays in column 0.
        corps.Children.Add(Photos.RondAsync(c.Nom, c.Login, c.Avatar, 34));
        corps.Children.Add(Colonne(new StackPanel
        {
            Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = c.Entete, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = c.Raison, Foreground = Gris, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis }
            }
        }, 1));
        corps.Children.Add(Colonne(badge, 2));
        return new Border { Classes = { "Carte" }, Padding = new Thickness(12, 10), Child = corps };
    }

    /// <summary>
    /// A single static brush shared by every secondary text in all instances of this window.
    /// </summary>
    private static readonly IBrush Gris = new SolidColorBrush(Palette.Gris);
}
