using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// La demande d'accord avant une connexion : un compte à rebours, et accepter, refuser ou « pas maintenant ».
/// La réponse repart vers l'agent.
/// </summary>
public sealed class FenetreAccord : Window
{
    private FenetreAccord(AccordVue vue)
    {
        Title = vue.TitreFenetre;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var reste = new TextBlock { Foreground = new SolidColorBrush(Palette.Gris), FontSize = 12 };
        var barre = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4, MinHeight = 4 };
        void Actualiser()
        {
            reste.Text = vue.Reste;
            barre.Value = vue.Barre;
        }

        var accepter = new Button { Content = "Accepter", Classes = { "Principal" } };
        accepter.Click += (_, _) => vue.Accepter();
        var refuser = new Button { Content = "Refuser" };
        refuser.Click += (_, _) => vue.Refuser();
        var plusTard = new Button { Content = "Pas maintenant…" };
        var menu = new MenuFlyout();
        foreach (var (libelle, duree) in AccordVue.AutresDurees)
        {
            var choix = new MenuItem { Header = libelle };
            choix.Click += (_, _) => vue.PasMaintenant(duree);
            menu.Items.Add(choix);
        }
        plusTard.Flyout = menu;

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = vue.Titre, FontSize = 16, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = vue.Explication, TextWrapping = TextWrapping.Wrap },
                barre,
                reste,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { plusTard, refuser, accepter },
                },
            },
        };

        var minuteur = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        minuteur.Tick += (_, _) => { vue.Avancer(); Actualiser(); };
        vue.Avancer();
        Actualiser();
        minuteur.Start();
        vue.Termine += () => Dispatcher.UIThread.Post(() => { minuteur.Stop(); Close(); });
        // Fermer la fenêtre sans choisir, c'est refuser.
        Closed += (_, _) => { minuteur.Stop(); vue.Refuser(); };
    }

    /// <summary>Montre la demande et rend le choix ; sans réponse quand la demande est abandonnée.</summary>
    public static Task<ReponseAccord> DemanderAsync(string technicien, TimeSpan duree, CancellationToken jeton)
    {
        var vue = new AccordVue(technicien, duree, RegleAccord.Pc.Courant.RefuserSansReponse, () => DateTime.Now);
        var fenetre = new FenetreAccord(vue);
        jeton.Register(() => Dispatcher.UIThread.Post(vue.SansReponse));
        fenetre.Show();
        fenetre.Activate();
        return vue.Reponse;
    }
}
