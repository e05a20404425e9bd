/*
 * Shows a borderless, always-on-top window while an update replaces the executable at the given
 * path. When the window opens, MiseAJour.Remplacer runs off the UI thread while a timer spins a
 * ring and pulses the logo. If it succeeds, the window closes. If it fails, the window shows the
 * error and reveals buttons. One button closes the blocking copies reported in the last result and
 * retries with MiseAJour.Poser. Another launches the executable and closes the window. A third
 * opens the manual download. The last result and the animation timer are shared by these handlers
 * and the local worker function.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Fenêtre d'installation d'une mise à jour.
///
/// Elle anime l'attente puis se referme si l'installation réussit ; sinon elle propose
/// de fermer les copies bloquantes et de réessayer, de rouvrir l'application ou de
/// télécharger la mise à jour manuellement.
/// </summary>
public sealed class FenetreInstallation : Window
{
    /// <summary>
    /// cible is the executable path, used for the retry, the relaunch and the File.Exists check.
    /// pid is passed only to the first replacement attempt.
    /// </summary>
    public FenetreInstallation(string cible, int pid)
    {
        Width = 380;
        SizeToContent = SizeToContent.Height;
        MinHeight = 260;
        CanResize = false;
        WindowDecorations = WindowDecorations.None;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        // Transparente : l'espace entre les bords et l'arrondi de la carte reste invisible.
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Title = "ElneRel Remote";

        // A 100-degree arc drawn over a full grey ellipse of the same size acts as a spinner. The
        // timer below casts its RenderTransform back to RotateTransform, so that transform type
        // must stay.
        var anneau = new Arc
        {
            Width = 92, Height = 92, StartAngle = 0, SweepAngle = 100,
            StrokeThickness = 4, StrokeLineCap = PenLineCap.Round,
            Stroke = new SolidColorBrush(Palette.Terracotta),
            RenderTransform = new RotateTransform(),
        };
        var piste = new Ellipse
        {
            Width = 92, Height = 92, StrokeThickness = 4,
            Stroke = new SolidColorBrush(Palette.FondNeutre),
        };
        // The logo's ScaleTransform is likewise cast back by the timer to make it pulse.
        var logo = new Border
        {
            Width = 56, Height = 56, CornerRadius = new(18),
            RenderTransform = new ScaleTransform(),
            Background = new SolidColorBrush(Palette.Terracotta),
            Child = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M4 8 H18 M14 4 L18 8 L14 12 M20 16 H6 M10 12 L6 16 L10 20"),
                Width = 26, Height = 26, Stretch = Stretch.Uniform,
                Stroke = Brushes.White, StrokeThickness = 2.2,
                StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var texte = new TextBlock
        {
            Text = "Installation de la version " + Identite.Numero + "…",
            FontWeight = FontWeight.SemiBold, FontSize = 14,
            Foreground = new SolidColorBrush(Palette.Encre),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 18, 0, 2),
        };
        // La date de publication, transmise par l'environnement, est lue puis effacée.
        var publiee = Environment.GetEnvironmentVariable("ELNEREL_COMPILATION_PUBLIEE");
        // Once cleared, processes started later from this one, such as the relaunch below, no
        // longer inherit the variable.
        Environment.SetEnvironmentVariable("ELNEREL_COMPILATION_PUBLIEE", null);
        var detail = new TextBlock
        {
            Text = InstallationVue.Detail(publiee), FontSize = 12,
            Foreground = new SolidColorBrush(Palette.Gris),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        var telecharger = new Button
        {
            Content = "Télécharger manuellement", Classes = { "Lien" },
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        telecharger.Click += delegate { MiseAJour.OuvrirTelechargement(); };
        var rouvrir = new Button
        {
            Content = "Rouvrir ElneRel Remote", Classes = { "Principal" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new(18, 8),
        };
        var fermer = new Button
        {
            Content = "Fermer les autres ElneRel Remote et réessayer", Classes = { "Principal" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new(18, 8),
            IsVisible = false,
        };
        // The whole button group stays hidden until an attempt fails.
        var boutons = new StackPanel
        {
            Spacing = 6, Margin = new(0, 14, 0, 0), IsVisible = false,
            Children = { fermer, rouvrir, telecharger },
        };

        Content = new Border
        {
            Margin = new(16), CornerRadius = new(20), Background = Brushes.White,
            BoxShadow = BoxShadows.Parse(
                $"0 12 36 0 {Palette.Texte(Palette.Noir25)}"),
            Padding = new(24),
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Panel
                    {
                        Width = 92, Height = 92,
                        Children = { piste, anneau, logo },
                    },
                    texte,
                    detail,
                    boutons,
                },
            },
        };

        var debut = DateTime.UtcNow;
        // A 16 ms tick gives roughly 60 updates per second, and the angle and scale come from
        // elapsed time, not tick count. At 1.5 s, 1.5 × 300 = 450, and 450 mod 360 gives 90°. The
        // scale swings between 0.95 and 1.05 with a period of about 1.57 s.
        var anime = new DispatcherTimer(TimeSpan.FromMilliseconds(16),
            DispatcherPriority.Render, delegate
            {
                var ecoule = (DateTime.UtcNow - debut).TotalSeconds;
                ((RotateTransform)anneau.RenderTransform!).Angle = (ecoule * 300) % 360;
                var respire = 1 + (Math.Sin(ecoule * 4) * 0.05);
                ((ScaleTransform)logo.RenderTransform!).ScaleX = respire;
                ((ScaleTransform)logo.RenderTransform!).ScaleY = respire;
            });
        anime.Start();
        // Holds the latest result. It stays null until the first attempt returns, and each retry
        // overwrites it.
        RemplacementExecutable.Resultat? dernier = null;

        fermer.Click += async delegate
        {
            if (dernier is not null)
            {
                // The PIDs of the copies that were closed are recorded through Erreurs.Noter as an
                // exception entry, even though nothing threw.
                var fermees = Relais.RemplacementExecutable.FermerCopies(
                    dernier.Bloqueurs, filtre: null);
                Erreurs.Noter(new InvalidOperationException(
                    "mise a jour : copies de cette session fermees (PID "
                    + string.Join(", ", fermees) + ")"));
            }
            // The retry calls Poser with only the path, not Remplacer with the pid.
            await TravailleEnArriereplan(delegate { return MiseAJour.Poser(cible); });
        };
        rouvrir.Click += delegate
        {
            try
            {
                // With UseShellExecute false the file is started directly. Disposing the returned
                // Process only releases this handle; the launched program keeps running.
                Process.Start(new ProcessStartInfo(cible) { UseShellExecute = false })
                    ?.Dispose();
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception
                or InvalidOperationException)
            {
                Erreurs.Noter(e);
            }

            Close();
        };

        Opened += async delegate
        {
            // Starting the work on Opened means the window is already visible when the first
            // attempt begins.
            await TravailleEnArriereplan(delegate { return MiseAJour.Remplacer(cible, pid); });
        };

        // Le remplacement de l'application et la fermeture des copies qui la tiennent
        // ouverte ne se font pas sur le fil d'affichage : sans cela la fenêtre se figerait.
        async Task TravailleEnArriereplan(Func<RemplacementExecutable.Resultat> travail)
        {
            // Resetting the text, the buttons and the timer lets a retry reuse the same window
            // after a failure.
            boutons.IsVisible = false;
            texte.Text = "Installation de la version " + Identite.Numero + "…";
            anime.Start();
            var debutTravail = DateTime.UtcNow;
            var resultat = dernier = await Task.Run(travail);
            // Keeps the spinner up for at least 1.2 s. If the work took 0.4 s, it waits another
            // 0.8 s. If it took 2 s, reste is negative and there is no delay.
            var reste = TimeSpan.FromSeconds(1.2) - (DateTime.UtcNow - debutTravail);
            if (reste > TimeSpan.Zero) await Task.Delay(reste);
            anime.Stop();
            if (resultat.Reussi)
            {
                Close();
                return;
            }

            Erreurs.Noter(new InvalidOperationException("mise a jour : " + resultat.Erreur));
            texte.Text = "La mise à jour n'a pas abouti";
            detail.Text = resultat.Erreur;
            detail.TextWrapping = TextWrapping.Wrap;
            detail.TextAlignment = TextAlignment.Center;
            boutons.IsVisible = true;
            // Les copies qui bloquent l'installation se ferment en un clic ; sans copie
            // bloquante, « Rouvrir » redevient le bouton principal.
            fermer.IsVisible = resultat.CopiesAFermer;
            // Classes.Set adds "Principal" when no copies need closing and removes it otherwise,
            // leaving the close-and-retry button as the main one.
            rouvrir.Classes.Set("Principal", !resultat.CopiesAFermer);
            // Relaunch is offered only if a file still exists at cible.
            rouvrir.IsVisible = File.Exists(cible);
        }
    }
}
