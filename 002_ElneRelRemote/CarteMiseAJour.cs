/*
 * Shows a modal card offering an update, with the current version and the published version side
 * by side, and runs the install when the user accepts. The accept button starts InstallerAsync
 * without awaiting it. InstallerAsync may first ask about a protected install folder through
 * DossierProtegeAsync. TelechargerEtLancerAsync then waits for the background download with live
 * progress, shows an animated check mark, waits for any file transfers and launches the installer.
 * Erreur swaps in a failure message at any of these steps. Two static flags are shared: _ouverte
 * keeps a second card from opening, and _lance is set just before launch and read by CarteAsync to
 * build its return value.
 */
using System;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Proposition de mise à jour : la version en cours contre la version publiée, puis téléchargement,
/// vérification et installation.
/// </summary>
public static class CarteMiseAJour
{
    // Une seule carte à la fois : sans verrou, plusieurs cartes s'empileraient.
    private static bool _ouverte;

    // Vrai dès que l'installeur est lancé.
    private static bool _lance;

    /// <summary>Vrai tant que la carte est affichée.</summary>
    public static bool Ouverte => _ouverte;

    /// <returns>Vrai quand l'utilisateur a lancé l'installeur : l'application va se fermer.</returns>
    public static async System.Threading.Tasks.Task<bool> ProposerAsync(Avalonia.Controls.Window parent,
        MiseAJour.Publiee publiee)
    {
        // A call made while a card is already showing displays nothing and returns true at once.
        if (_ouverte)
        {
            return true;
        }
        _ouverte = true;
        try
        {
            return await CarteAsync(parent, publiee);
        }
        finally
        {
            // This is reset in finally, so a later call can open the card again even if CarteAsync
            // threw.
            _ouverte = false;
        }
    }

    private static async System.Threading.Tasks.Task<bool> CarteAsync(Avalonia.Controls.Window parent,
        MiseAJour.Publiee publiee)
    {
        var modale = new Dialogue.Modale(parent, Icone.Telechargement, "Nouvelle version disponible", null, 460);
        // This one token source is shared by the dialog's cancel handler and the whole install
        // flow, so cancelling the card stops the background wait and the transfer wait.
        var annulation = new System.Threading.CancellationTokenSource();

        // Versions côte à côte : « actuelle → nouvelle » se lit sans hésitation.
        var versions = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto,*") };
        // This card has no SetColumn call, so it stays in column 0, the left star column.
        versions.Children.Add(Carte("Actuelle", Identite.Numero, Identite.DateSeule(Identite.Compilation), nouvelle: false));
        var fleche = new Avalonia.Controls.Shapes.Path
        {
            Data = Avalonia.Media.Geometry.Parse("M5 12 H19 M13 6 L19 12 L13 18"),
            Width = 18, Height = 18, Stretch = Stretch.Uniform,
            Stroke = Gris, StrokeThickness = 2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
            Margin = new Thickness(12, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        Avalonia.Controls.Grid.SetColumn(fleche, 1);
        versions.Children.Add(fleche);
        var nouvelle = Carte("Nouvelle", publiee.Version, Identite.DateSeule(publiee.Compilation), nouvelle: true);
        Avalonia.Controls.Grid.SetColumn(nouvelle, 2);
        versions.Children.Add(nouvelle);

        // The "already downloaded" prefix is decided once here, from the background state at the
        // moment the card is built.
        var detail = new Avalonia.Controls.TextBlock
        {
            Text = (EstPrete(publiee) ? "Déjà téléchargée : l'installation est immédiate. " : "")
                + "L'application se ferme puis se rouvre toute seule ; une prise en main en cours s'arrête.",
            FontSize = 12, Foreground = Gris, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 4),
        };
        modale.Ajouter(versions);
        modale.Ajouter(detail);

        var installe = false;
        // Reset for each card, so a value left over from an earlier card cannot make this one
        // report a launch.
        _lance = false;
        // The click sets installe before starting InstallerAsync. The task is discarded, so
        // InstallerAsync must catch its own exceptions, which it does around the download and
        // launch.
        modale.Boutons("Plus tard", "Mettre à jour",
            () =>
            {
                installe = true;
                _ = InstallerAsync(modale, publiee, annulation);
            }, null);
        // Only this first handler cancels the token. DossierProtegeAsync and Erreur later replace
        // Annuler with handlers that just close the dialog.
        modale.Annuler = () =>
        {
            annulation.Cancel();
            modale.Fermer(false);
        };
        await modale.AttendreAsync();
        // Both conditions are needed. Example: the user clicks "Mettre à jour" and the download
        // fails, so installe is true but _lance is still false, and the result is false.
        return installe && _lance;
    }

    // Déjà sur le disque et de même empreinte : rien à télécharger, rien à patienter.
    private static bool EstPrete(MiseAJour.Publiee publiee)
    {
        // Ready only when the background download has reached Pret and its hash matches the
        // published one, ignoring letter case. A ready file with a different hash means a fresh
        // download.
        var etat = MiseAJourFond.Etat;
        return etat.Etape == TelechargementFond.Etape.Pret
            && publiee.Sha256.Equals(etat.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static async System.Threading.Tasks.Task InstallerAsync(Dialogue.Modale modale,
        MiseAJour.Publiee publiee, System.Threading.CancellationTokenSource annulation)
    {
        // Installé dans un dossier protégé : ce compte ne peut pas le remplacer. On le dit avant le
        // téléchargement et on propose l'issue — l'installation dans le dossier de l'utilisateur.
        string? cible = null;
        // A non-null result is the protected folder path. The user must agree before anything is
        // downloaded, and refusing returns without downloading.
        var protege = MiseAJour.DossierProtege();
        if (protege is not null)
        {
            if (!await DossierProtegeAsync(modale, protege))
            {
                return;
            }
            // The new target keeps the running executable's file name but sits in the personal
            // folder.
            cible = System.IO.Path.Combine(MiseAJour.DossierPersonnel, System.IO.Path.GetFileName(Environment.ProcessPath!));
        }
        try
        {
            await TelechargerEtLancerAsync(modale, publiee, annulation, cible);
        }
        catch (Exception ex)
        {
            // _lance may already be true if LancerAsync threw. Resetting it makes CarteAsync
            // return false, so the caller does not expect the application to close.
            _lance = false;
            Erreurs.Noter(ex);
            Erreur(modale, "La mise à jour n'a pas abouti : " + ex.Message);
        }
    }

    private static async System.Threading.Tasks.Task<bool> DossierProtegeAsync(Dialogue.Modale modale, string dossier)
    {
        // Either button or cancel resolves this. TrySetResult makes any later attempt to set it
        // harmless.
        var choix = new System.Threading.Tasks.TaskCompletionSource<bool>();
        var message = new Avalonia.Controls.TextBlock
        {
            Text = $"ElneRel Remote est installé dans un dossier protégé ({dossier}) : ce compte ne peut pas le remplacer. "
                + $"Demandez à l'administrateur de ce PC de faire la mise à jour, ou installez la nouvelle version dans votre dossier ({MiseAJour.DossierPersonnel}).",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        var manuel = new Avalonia.Controls.Button
        {
            Content = "Télécharger manuellement", Classes = { "Lien" },
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-6, 6, 0, 0),
        };
        manuel.Click += (_, _) => MiseAJour.OuvrirTelechargement();
        modale.Contenu(message, manuel);
        // Cancelling here closes the dialog and yields false, which makes InstallerAsync stop
        // before the download.
        modale.Annuler = () => { choix.TrySetResult(false); modale.Fermer(false); };
        // "Installer dans mon dossier" yields true, which sends InstallerAsync on to the download
        // with the personal folder as its target.
        modale.Boutons("Fermer", "Installer dans mon dossier", () => choix.TrySetResult(true), null);
        return await choix.Task;
    }

    private static async System.Threading.Tasks.Task TelechargerEtLancerAsync(Dialogue.Modale modale,
        MiseAJour.Publiee publiee, System.Threading.CancellationTokenSource annulation, string? cible)
    {
        // L'icône du téléchargement « vit » : dérive verticale continue.
        var fleche = (Avalonia.Controls.Shapes.Path)modale.CercleIcone.Child!;
        var translation = (TranslateTransform)fleche.RenderTransform!;
        double t = 0;
        // Each 16 ms tick advances t by 0.016 s, so Y = sin(5t)·3 swings between −3 and +3 pixels,
        // one full cycle taking about 1.26 s.
        var anime = new Avalonia.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(16),
            Avalonia.Threading.DispatcherPriority.Render, (_, _) =>
            {
                t += 0.016;
                translation.Y = Math.Sin(t * 5) * 3;
            });
        anime.Start();

        // Readiness is checked again here, since the background download may have finished while
        // the card was open.
        var prete = EstPrete(publiee);
        var etape = new Avalonia.Controls.TextBlock { Text = prete ? "Vérification…" : "Téléchargement…", FontWeight = FontWeight.SemiBold, FontSize = 14 };
        var barre = new Avalonia.Controls.ProgressBar
        {
            Minimum = 0, Maximum = 100, Height = 8, CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 10, 0, 8), Foreground = new SolidColorBrush(Palette.TerracottaFonce),
            Background = new SolidColorBrush(Palette.FondNeutre), IsIndeterminate = true,
        };
        var detail = new Avalonia.Controls.TextBlock
            { FontSize = 12, Foreground = Gris, Text = prete ? "empreinte SHA-256 de la version publiée" : "connexion au serveur…" };
        var annuler = new Avalonia.Controls.Button
        {
            Content = "Annuler", HorizontalAlignment = HorizontalAlignment.Right,
            Background = Brushes.Transparent, Foreground = Gris, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(8, 4),
        };
        annuler.Click += (_, _) => modale.Annuler?.Invoke();
        modale.Contenu(etape, barre, detail, annuler);

        // Progress<T> is created on the UI thread, so its callbacks are posted back there and can
        // update these controls directly.
        var progression = new Progress<TelechargementFond.Etat>(etat =>
        {
            if (etat.Etape == TelechargementFond.Etape.Verification)
            {
                etape.Text = "Vérification…";
                detail.Text = "empreinte SHA-256 de la version publiée";
                barre.IsIndeterminate = false;
                barre.Value = 100;
            }
            else if (etat.Etape == TelechargementFond.Etape.Attente)
            {
                detail.Text = "nouvel essai dans un instant : " + etat.Raison;
            }
            else if (etat.Etape == TelechargementFond.Etape.Telechargement)
            {
                // A Total of zero or less means the size is unknown. The bar then stays
                // indeterminate and only megabytes received and speed are shown.
                if (etat.Total > 0)
                {
                    barre.IsIndeterminate = false;
                    barre.Value = etat.Lus * 100.0 / etat.Total;
                }
                // Pourcentage, Mo reçus sur le total quand il est connu, débit courant.
                detail.Text = string.Create(System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
                    $"{(etat.Total > 0 ? $"{etat.Lus * 100 / etat.Total} % · " : "")}{etat.Lus / 1_048_576.0:0.0}{(etat.Total > 0 ? $" / {etat.Total / 1_048_576.0:0.0}" : "")} Mo · {etat.Debit / 1_048_576.0:0.0} Mo/s");
            }
        });

        string fichier;
        try
        {
            // This returns the path of the downloaded file. Cancelling ends quietly, because the
            // cancel handler has already closed the dialog.
            fichier = await MiseAJourFond.AttendreAsync(publiee, progression, annulation.Token);
        }
        catch (OperationCanceledException)
        {
            anime.Stop();
            return;
        }
        catch (Exception ex)
        {
            anime.Stop();
            // The timer is stopped first so the icon stops moving. Erreur then replaces the
            // progress content with a message and a manual download link.
            Erreur(modale, "Téléchargement impossible : " + ex.Message);
            return;
        }
        anime.Stop();
        // The icon is put back at its resting offset, since the timer may have stopped mid-swing.
        translation.Y = 0;
        annuler.IsVisible = false;
        MiseAJour.RetirerMarque(fichier);

        // Téléchargement puis vérification terminés : l'icône se transforme en coche, dans une
        // animation (rebond + fondu).
        var coche = Dialogue.Cercle(Icone.Succes);
        // The check mark starts hidden and at 60% scale with transitions attached. The values are
        // changed later in a post, so the transitions animate instead of jumping.
        coche.HorizontalAlignment = HorizontalAlignment.Left;
        coche.Opacity = 0;
        coche.RenderTransform = TransformOperations.Parse("scale(0.6)");
        coche.Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition { Property = Avalonia.Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(220) },
                new Avalonia.Animation.TransformOperationsTransition
                    { Property = Avalonia.Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(260), Easing = new Avalonia.Animation.Easings.BackEaseOut() },
            };
        etape.Text = "Version vérifiée";
        detail.Text = "Installation de la version " + publiee.Version + "…";
        // The call with no arguments clears the old progress content before the check mark and
        // texts are added.
        modale.Contenu();
        modale.Contenu(coche, new Avalonia.Controls.StackPanel { Margin = new Thickness(0, 12, 0, 0), Children = { etape, detail } });
        // Background priority runs this after the new content is laid out, so the fade-in and the
        // bounce-out scale are actually played.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            coche.Opacity = 1;
            coche.RenderTransform = TransformOperations.Parse("scale(1)");
        }, Avalonia.Threading.DispatcherPriority.Background);

        // Laisser la coche exister un instant avant que l'application ne se ferme.
        await System.Threading.Tasks.Task.Delay(prete ? 250 : 700);
        // Les transferts de fichiers en cours se terminent avant l'installation : on le signale plutôt
        // que d'attendre en silence.
        if (FenetreFichiers.TransfertsActifs > 0)
        {
            // Only shown when transfers are active. The usual install text is restored once they
            // end.
            detail.Text = "La mise à jour attend la fin des transferts de fichiers en cours…";
            await FenetreFichiers.AttendreFinAsync(annulation.Token);
            detail.Text = "Installation de la version " + publiee.Version + "…";
        }
        // This is set before LancerAsync, because the application may close during the launch. The
        // catch in InstallerAsync resets it if the launch throws.
        _lance = true;
        await MiseAJour.LancerAsync(fichier, cible, publiee.Compilation);
    }

    /// <summary>
    /// Replaces the dialog content with a red message, a manual download link and a single close
    /// button. Cancel now simply closes.
    /// </summary>
    private static void Erreur(Dialogue.Modale modale, string message)
    {
        var manuel = new Avalonia.Controls.Button
        {
            Content = "Télécharger manuellement", Classes = { "Lien" },
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-6, 6, 0, 0),
        };
        // The tooltip lets the user see the manual download address before opening it.
        Avalonia.Controls.ToolTip.SetTip(manuel, MiseAJour.AdresseManuelle);
        manuel.Click += (_, _) => MiseAJour.OuvrirTelechargement();
        modale.Contenu(new Avalonia.Controls.TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = new SolidColorBrush(Palette.RougeErreur) }, manuel);
        modale.Annuler = () => modale.Fermer(false);
        modale.Boutons(null, "Fermer", () => modale.Fermer(false), null);
    }

    /// <summary>
    /// nouvelle switches the version text and the background to the terracotta accent. The
    /// current-version card keeps the neutral colours.
    /// </summary>
    internal static Avalonia.Controls.Border Carte(string titre, string version, string date, bool nouvelle)
    {
        var pile = new Avalonia.Controls.StackPanel();
        pile.Children.Add(new Avalonia.Controls.TextBlock { Text = titre.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeight.SemiBold, LetterSpacing = 0.6, Foreground = Gris });
        pile.Children.Add(new Avalonia.Controls.TextBlock { Text = version, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = nouvelle ? new SolidColorBrush(Palette.TerracottaFonce) : Encre, Margin = new Thickness(0, 2, 0, 0) });
        pile.Children.Add(new Avalonia.Controls.TextBlock { Text = date, FontSize = 12, Foreground = Gris });
        return new Avalonia.Controls.Border { Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(nouvelle ? Palette.TerracottaPale : Palette.SurfaceDouce), Child = pile };
    }

    /// <summary>
    /// These brushes are created once and shared by every card this class builds.
    /// </summary>
    private static readonly IBrush Gris = new SolidColorBrush(Palette.Gris);
    private static readonly IBrush Encre = new SolidColorBrush(Palette.Encre);
}
