using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ElneRel.Remote;

/// <summary>
/// Erreurs inattendues : elles remontaient jusqu'à Avalonia qui
/// terminait le processus sans laisser de journal lisible. Une seule
/// déconnexion de pilote d'affichage tuait donc la télécommande, et
/// chez un client on ne pouvait ni dire pourquoi ni demander la
/// bonne capture.
///
/// On les note, on les montre avec leur intégralité pour qu'elles
/// se copient, et surtout on laisse l'application continuer : une
/// erreur dans l'interface ne doit pas faire perdre la session en
/// cours ni son historique.
/// </summary>
public static class Erreurs
{
    /// <summary>
    /// Une seule fenêtre à la fois : sinon un affichage en rafale
    /// empilerait des dizaines de fenêtres identiques.
    /// </summary>
    private static bool _fenetreOuverte;

    /// <summary>Le journal des plantages, copiable en un instant.</summary>
    public static string Journal =>
        Path.Combine(ElneRel.Relais.ModeSupport.DossierDonnees, "erreurs.log");

    public static void Installer()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            e.Handled = true;
            Signaler(e.Exception);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Noter(ex);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Noter(e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>
    /// Une ligne horodatée dans le journal : de quoi reconstituer la chronologie
    /// d'une panne (connexion, clé chargée, écran affiché) sans devoir deviner.
    /// </summary>
    public static void Trace(string ligne)
    {
        try
        {
            string fichier = Path.Combine(ElneRel.Relais.ModeSupport.DossierDonnees, "collage.log");

            // Un log qui grossit sans fin finit par occuper le disque d'un PC client.
            if (File.Exists(fichier) && new FileInfo(fichier).Length > 256 * 1024)
                File.Delete(fichier);

            File.AppendAllText(fichier, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {ligne}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Le journal n'est jamais la raison d'une panne.
        }
    }

    public static void Noter(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(ElneRel.Relais.ModeSupport.DossierDonnees);
            File.AppendAllText(Journal,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (IOException) { /* le journal n'est jamais la raison du plantage */ }
    }

    private static void Signaler(Exception ex)
    {
        Noter(ex);
        if (_fenetreOuverte) return;
        _fenetreOuverte = true;

        var fenetre = new Window
        {
            Title         = "Erreur - ElneRel Remote",
            Width         = 560,
            Height        = 420,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };

        var detail = new TextBox
        {
            Text              = ex.ToString(),
            IsReadOnly        = true,
            TextWrapping      = TextWrapping.Wrap,
            FontFamily        = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace"),
            FontSize          = 11.5,
            AcceptsReturn     = true,
            VerticalContentAlignment = VerticalAlignment.Top,
        };

        var ouvrir = new Button { Content = "Ouvrir le journal", Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        ouvrir.Click += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(Journal) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception) { /* pas d'application associée : rien à faire */ }
        };

        var copier = new Button { Content = "Copier", Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        copier.Click += async (_, _) =>
        {
            var presse = fenetre.Clipboard;
            if (presse != null)
                await presse.SetTextAsync(ex.ToString());
        };

        var continuer = new Button
        {
            Content             = "Continuer",
            Classes             = { "Principal" },
            HorizontalAlignment = HorizontalAlignment.Right,
            MinHeight           = 36,
        };
        continuer.Click += (_, _) => fenetre.Close();

        var boutons = new DockPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(continuer, Dock.Right);
        boutons.Children.Add(continuer);
        boutons.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children    = { ouvrir, copier },
        });

        var entete = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "Une erreur imprévue s'est produite", FontSize = 17, FontWeight = FontWeight.SemiBold },
                new TextBlock
                {
                    Text    = $"{ex.Message}\nL'application continue. Le détail est dans {Journal}.",
                    Classes = { "Aide" },
                    Margin  = new Avalonia.Thickness(0, 4, 0, 10),
                },
            },
        };

        var racine = new DockPanel { Margin = new Avalonia.Thickness(20) };
        DockPanel.SetDock(entete, Dock.Top);
        DockPanel.SetDock(boutons, Dock.Bottom);
        racine.Children.Add(entete);
        racine.Children.Add(boutons);
        racine.Children.Add(detail);

        fenetre.Content = racine;
        fenetre.Closed += (_, _) => _fenetreOuverte = false;
        fenetre.Show();
    }
}
