using System.Diagnostics.CodeAnalysis;
using ElneRel.Relais;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;

namespace ElneRel.Remote;

/// <summary>Fenêtre de contrôle d'un client : l'écran du client en direct.</summary>
public partial class FenetreControle : Window
{
    /// <summary>Les fenêtres ouvertes, par clé.</summary>
    private static readonly Dictionary<string, FenetreControle> Ouvertes =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Les outils de dessin : outil, titre, tracé de l'icône.</summary>
    private static readonly (Outil, string, string)[] Outils =
    {
        (Outil.Main, "À main levée", "M4 17 C6 11 9 8 11 11 C13 14 15 15 20 7"),
        (Outil.Fleche, "Flèche", "M5 19 L19 5 M11 5 H19 V13"),
        (Outil.Rectangle, "Rectangle", "M4 6 H20 V18 H4 Z"),
        (Outil.Cercle, "Cercle", "M12 4 A8 8 0 1 1 11.99 4 Z"),
        (Outil.Texte, "Texte", "M5 6 V4 H19 V6 M12 4 V20 M9 20 H15"),
    };

    private static readonly TimeSpan PingSession = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SilenceMortelle = TimeSpan.FromSeconds(10);

    /// <summary>Le curseur caché.</summary>
    private static readonly Cursor Cache = new(StandardCursorType.None);
    private static readonly Dictionary<string, Cursor> Standards = new();

    private static readonly TimeSpan DureeRedemarrage = TimeSpan.FromMinutes(10);

    private static readonly HashSet<string> CodecsRefuses = new();
    private static readonly IBrush FondBoutonVue = new SolidColorBrush(Palette.Encre80, 1);

    private void Sessions_Changees(object a, EventArgs b) { MettreAJourBadge(); }

    /// <summary>Le badge reflète l'état des sessions, mis à jour sur le fil de l'interface.</summary>
    private void BadgeAJour()
    {
        Dispatcher.UIThread.Post(MettreAJourBadge);
    }

    /// <summary>Ramène le volet à 320, sans rubrique — état d'un premier lancement.</summary>
    private void ReinitialiserChat()
    {
        Preferences.Taille("controle.chat", null);
        PanneauChat.Width = 320;
    }

    /// <summary>Un nouveau texte d'état : le bandeau reste affiché huit secondes et la ligne
    /// est gardée.</summary>
    private void Etat_Change(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != TextBlock.TextProperty || _mesureEnCours) return;
        _messageJusqua = DateTime.UtcNow.AddSeconds(8);
        CadreEtat.IsVisible = true;
        Garder(TexteEtat.Text);
    }

    /// <summary>Bouton suivant l'état : deux carrés quand la fenêtre est agrandie, un seul
    /// quand elle revient à sa taille normale.</summary>
    private void Fenetre_Changee(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Window.WindowStateProperty) return;
        IconeAgrandir.Data = Geometry.Parse(WindowState == WindowState.Maximized
            ? "M8 8 H19 V19 H8 Z M5 16 V5 H16" : "M5 5 H19 V19 H5 Z");
    }

    /// <summary>Cliquer l'image donne le focus à sa vue.</summary>
    private void Image_Pressee(object? _, PointerPressedEventArgs _1)
    {
        CadreImage.Focus();
    }

    /// <summary>Tant que le flux du client vit, le code de session est prolongé.</summary>
    private void Prolongation_Tick(object? _, EventArgs _1)
    {
        if (!_fluxCoupe && Volatile.Read(in _finClient) == 0)
            AssistancePonctuelle.ProlongerCode(_ordinateur.Client);
    }

    private void Touche_Relachee(object? _, KeyEventArgs e) => Touche(e, haut: true);
    private void Touche_Pressee(object? _, KeyEventArgs e) => Touche(e, haut: false);

    /// <summary>Entrée dans le chat envoie le message.</summary>
    private void Saisie_Touche(object? _, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        EnvoyerChat_Click(this, new Avalonia.Interactivity.RoutedEventArgs());
    }

    private void Ouverte(object? _, EventArgs _1) => Demarrer();

    private void Desabonner(object? _, EventArgs _1)
    {
        ChiffrementBout.AttenteAccord -= SurAttenteAccord;
        ChiffrementBout.FinAccord -= SurFinAccord;
        _minuterieAccord.Stop();
    }

    private void Accord_Tick(object? _, EventArgs _1) => MontrerAccord();

    private void Arret_Demande(object? _, EventArgs _1) => Arreter();

    private void Desactivee(object? _, EventArgs _1) => LacherTout();

    private void Clavier_Perdu(object? _, FocusChangedEventArgs _1) => LacherTout();

    private void Fermeture(object? _, WindowClosingEventArgs _1) => LacherTout();

    private void EffacerDessin_Click(object? _, Avalonia.Interactivity.RoutedEventArgs _1)
    {
        EnvoyerDessin(new Requete { Op = "dessin", Action = "effacer" });
        CadreImage.Focus();
    }

    private void FinDessin_Click(object? _, Avalonia.Interactivity.RoutedEventArgs _1) => ArreterDessin();

    private void RendreFocus() => CadreImage.Focus();

    /// <summary>La demande de flux d'écran : qualité et largeur selon le réglage, l'enregistrement
    /// et la vue.</summary>
    private Requete DemandeEcran()
    {
        int el = _qualite;
        ActualiserZone(false);
        int q, large;
        if (Enregistrement)
            (q, large) = (88, LargeurVideo());
        else (q, large) = el switch
        {
            0 => (50, ZoneActive ? 0 : 1280),
            2 => (90, 0),
            _ => (70, _tailleReelle ? 0 : LargeurAffichee()),
        };
        var rq = new Requete
        {
            Op = "ecran-suite",
            Format = el == 0 ? "flux-tuiles-rapide" : "flux-tuiles",
            Qualite = q,
            LargeurMax = large,
            Ecran = _ecran,
            SansFond = !_avecFond,
            Resolution = _resolution,
            Vue = _zoneVue,
            FlecheAPart = true,
            SansCurseur = _sansCurseur = EnVideo || Controle,
        };
        return EnVideo ? AvecVideo(rq) : rq;
    }

    /// <summary>Entrée de menu prête à l'emploi : titre, action, coche ; `choix` en fait une
    /// entrée à choix unique, sinon une case à cocher.</summary>
    private MenuItem AjouterOption(ItemCollection parent, string titre, Action action,
        bool coche = false, bool actif = true, bool choix = true)
    {
        var item = new MenuItem { Header = titre, IsEnabled = actif, IsChecked = coche,
            ToggleType = choix ? MenuItemToggleType.Radio : MenuItemToggleType.CheckBox };
        item.Click += (_, _) => { action(); CadreImage.Focus(); };
        parent.Add(item);
        return item;
    }

    /// <summary>Sous-menu ajouté au menu donné.</summary>
    private static MenuItem SousMenu(string titre, ItemsControl menu)
    {
        var sous = new MenuItem { Header = titre };
        menu.Items.Add(sous);
        return sous;
    }

    /// <summary>Entrée avec icône quand elle n'a pas de coche ; avec `coche`, une case à
    /// cocher.</summary>
    internal static void AjouterAction(ItemCollection liste, string titre, Action action,
        string? icone = null, bool actif = true, bool? coche = null)
    {
        var item = new MenuItem { Header = titre, IsEnabled = actif,
            Icon = (coche == null && icone != null) ? Icone(icone) : null,
            ToggleType = coche == null ? MenuItemToggleType.None : MenuItemToggleType.CheckBox,
            IsChecked = coche == true };
        item.Click += (_, _) => action();
        liste.Add(item);
    }

    /// <summary>La fenêtre au premier plan.</summary>
    private void Activation_Changee(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowBase.IsActiveProperty)
        {
            if (IsActive) _raccourcisRendus = false;
            Suivre();
        }
    }

    private void Demasque(object? _, Avalonia.Interactivity.RoutedEventArgs _1) => Suivre();
    private void Arrive(object? _, FocusChangedEventArgs _1) => Suivre();

    private void Perd_Focus(object? _, FocusChangedEventArgs _1) => Suivre();

    private void Fermee(object? _, EventArgs _1)
    {
        _crochet?.Dispose();
        _crochet = null;
    }

    private void Admin_Click(object? _, Avalonia.Interactivity.RoutedEventArgs _1)
        => PermanentAsync("service");

    private void AutonomeMdp_Click(object? _, Avalonia.Interactivity.RoutedEventArgs _1)
        => InstallerAvecMotDePasseAsync();

    /// <summary>Change de codec et l'annonce dans le bandeau.</summary>
    private void AppliquerCodec(Codec choix)
    {
        _codec = choix;
        _sansVideo = false;
        Alerter("codec : " + (choix == Codec.Images ? "images"
            : choix == Codec.Auto ? "auto" : ElneRel.Relais.VideoH264.Nom(choix.ToString().ToLowerInvariant())));
    }

    private void Pointeur_Deplace(object? _, PointerEventArgs e)
    {
        if (!e.GetCurrentPoint(CadreImage).Properties.IsLeftButtonPressed) _pointeurVue = null;
    }

    /// <summary>Le défilement change la zone vue : elle est redemandée au client, et la flèche
    /// du client est reposée.</summary>
    private void Defilement_Change(object? _, Avalonia.Controls.ScrollChangedEventArgs _1)
    {
        ActualiserZone(false);
        MontrerBoutonsVue();
        if (FlecheClient.IsVisible)
            if (_reponseFleche is { } flecheCourante) PoserFleche(flecheCourante);
    }
}
