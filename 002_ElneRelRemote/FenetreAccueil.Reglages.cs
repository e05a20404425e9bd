/*
 * Code for the settings, licence and update parts of the home window. ChargerReglages copies
 * stored preferences into the checkboxes, and each click handler writes its box back. The machine
 * settings are read and written only on Windows. Toast puts a small animated card on the window's
 * overlay layer and removes it on its own after a few seconds. AfficherLicenceAsync asks the
 * server for account details, and Ouvrir opens log files with the system's default program. Errors
 * from these actions appear in TexteEtat instead of being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>Fenêtre d'accueil : mes ordinateurs, les réglages, la licence…</summary>
public partial class FenetreAccueil : Window
{
    /// <summary>
    /// Static, so one thread-safe dictionary is shared by every instance of the window.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime, DateTime?)> Refuses = new();
    private static readonly TimeSpan MargeAccord = TimeSpan.FromSeconds(15);

    // ================================================================ mise à jour
    private async Task CarteVersionAsync(MiseAJour.Publiee publiee)
    {
        // When the card returns false, the published file's SHA-256 is stored in _versionRefusee,
        // not a version label.
        if (!await CarteMiseAJour.ProposerAsync(this, publiee))
        {
            _versionRefusee = publiee.Sha256; // « plus tard » : on ne repropose plus tout de suite
        }
    }

    // ================================================================ notifications discrètes
    private void Toast(string titre, string texte)
    {
        OverlayLayer? couche = OverlayLayer.GetOverlayLayer(this);
        // With no overlay layer the toast is dropped without any message.
        if (couche is null)
        {
            return;
        }

        // The card starts fully transparent and 16px lower. Its transitions make the later changes
        // to Opacity and RenderTransform animate instead of jumping.
        Border carte = new()
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 12, 18, 12),
            BoxShadow = BoxShadows.Parse("0 10 30 0 " + Palette.Texte(Palette.Noir20)),
            Opacity = 0,
            RenderTransform = TransformOperations.Parse("translateY(16px)"),
            Transitions =
            [
                new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(220) },
                new TransformOperationsTransition
                {
                    Property = RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(260),
                    Easing = new CubicEaseOut(),
                },
            ],
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    Dialogue.Cercle(Icone.Succes),
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = titre, FontWeight = FontWeight.Bold, FontSize = 14 },
                            new TextBlock
                            {
                                Text = texte,
                                FontSize = 12,
                                Foreground = Brushes.Gray,
                            },
                        },
                    },
                },
            },
        };
        couche.Children.Add(carte);
        // En bas à droite de la fenêtre.
        carte.LayoutUpdated += (_, _) =>
        {
            // The card's size is only known after layout, so its position is worked out again on
            // every layout pass. Math.Max keeps at least a 16px margin. For example, an 800px
            // overlay and a 300px card give a left edge of 476.
            Canvas.SetLeft(
                carte,
                Math.Max(16, couche.Bounds.Width - carte.Bounds.Width - 24)
            );
            Canvas.SetTop(
                carte,
                Math.Max(16, couche.Bounds.Height - carte.Bounds.Height - 24)
            );
        };
        // The target values are set 50ms after the card is added. This lets the transitions run
        // from the transparent, lowered starting state.
        DispatcherTimer.RunOnce(() =>
        {
            carte.Opacity = 1;
            carte.RenderTransform = TransformOperations.Parse("translateY(0px)");
        }, TimeSpan.FromMilliseconds(50));
        // The fade starts at 6s and takes 220ms, so it ends before the card is removed at 6.5s.
        DispatcherTimer.RunOnce(() => carte.Opacity = 0, TimeSpan.FromSeconds(6));
        DispatcherTimer.RunOnce(() => couche.Children.Remove(carte), TimeSpan.FromSeconds(6.5));
    }

    // ================================================================ licence
    private async Task AfficherLicenceAsync()
    {
        try
        {
            // CancellationToken.None means the call waits until it either returns or throws.
            string infos = await ElneRel.Relais.LiaisonConsole.MoiAsync(Hote, Serveur.Port, System.Threading.CancellationToken.None);
            // The help is hidden only when the reply contains this exact text; the match is
            // case-sensitive.
            AideLicence.IsVisible = !infos.Contains("super-administrateur", StringComparison.Ordinal);
            // Both counts leave out entries with ParId set. For example, 5 entries, one with ParId
            // and two of the other four connected, give "4 (2 en ligne)".
            TexteLicence.Text = infos
                + "\nOrdinateurs dans le carnet : "
                + _ordinateurs.Count(o => !o.ParId) + " ("
                + _ordinateurs.Count(o => o.Connecte && !o.ParId) + " en ligne)";
        }
        catch (Exception ex)
        {
            // Any failure falls back to the technician's name plus the error message.
            TexteLicence.Text =
                "Compte : " + ElneRel.Relais.ConnexionTechnicien.Technicien
                + "\n(le serveur ne donne pas encore ces informations : " + ex.Message + ")";
        }
    }

    // ================================================================ réglages
    private void ChargerReglages()
    {
        CaseDemarrage.IsChecked = Preferences.Demarrage;
        CaseZone.IsChecked = Preferences.ZoneNotification;
        TexteVersion.Text = "ElneRel Remote " + Identite.Libelle;
        // The machine panel is shown and filled only on Windows; on other systems its boxes are
        // never loaded.
        if (System.OperatingSystem.IsWindows())
        {
            PanneauPoste.IsVisible = true;
            CaseAutorisation.IsChecked = ReglagesPoste.DemanderAutorisation;
            CasePressePapiers.IsChecked = ReglagesPoste.PressePapiers;
            CaseFichiers.IsChecked = ReglagesPoste.Fichiers;
            CaseConfidentialite.IsChecked = ReglagesPoste.Confidentialite;
        }
    }

    private void CaseDemarrage_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // IsChecked is nullable, so an unset state counts as false.
            Preferences.Demarrage = CaseDemarrage.IsChecked == true;
        }
        catch (Exception ex)
        {
            TexteEtat.Text = "lancement à l'ouverture de session : " + ex.Message;
            // If saving fails, the box is reset to the stored value so it shows what is really
            // saved.
            CaseDemarrage.IsChecked = Preferences.Demarrage;
        }
    }

    private void CaseZone_Click(object? sender, RoutedEventArgs e)
    {
        // There is no try here, so an exception from this setter is not caught.
        Preferences.ZoneNotification = CaseZone.IsChecked == true;
    }

    private void ReglagePoste_Click(object? sender, RoutedEventArgs e)
    {
        // Same Windows guard as ChargerReglages. All four settings are rewritten on every click,
        // whichever box changed.
        if (!System.OperatingSystem.IsWindows())
        {
            return;
        }
        ReglagesPoste.DemanderAutorisation = CaseAutorisation.IsChecked == true;
        ReglagesPoste.PressePapiers = CasePressePapiers.IsChecked == true;
        ReglagesPoste.Fichiers = CaseFichiers.IsChecked == true;
        ReglagesPoste.Confidentialite = CaseConfidentialite.IsChecked == true;
    }

    private void Rapport_Click(object? sender, RoutedEventArgs e)
    {
        JournalSessions.Fermer(false); // la session en cours figure dans le rapport
        // If the file does not exist yet, Ouvrir shows this message instead.
        Ouvrir(JournalSessions.Fichier, "aucune session enregistrée pour l'instant");
    }

    private void JournalErreurs_Click(object? sender, RoutedEventArgs e)
    {
        Ouvrir(Erreurs.Journal, "aucune erreur enregistrée");
    }

    private void Ouvrir(string fichier, string absent)
    {
        // A missing file only shows the absent message in TexteEtat.
        if (!System.IO.File.Exists(fichier))
        {
            TexteEtat.Text = absent;
            return;
        }
        try
        {
            // UseShellExecute lets the system open the file with its default program. The returned
            // Process, which may be null, is disposed at once because it is not needed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fichier)
            {
                UseShellExecute = true,
            })?.Dispose();
        }
        catch (Exception ex)
        {
            // Failures to launch are shown with the file path.
            TexteEtat.Text = fichier + " : " + ex.Message;
        }
    }
}
