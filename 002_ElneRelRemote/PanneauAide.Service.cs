/*
 * Runs the help panel's activity feed, its event subscriptions, its responsive layout, its
 * blocking and consent controls, and its switch to the ElneRel service. There are two modes. In
 * local mode, `Seconde` redraws from in-process objects (`Aide`, `TechniciensConnectes`,
 * `RegleAccord.Pc`) and actions apply them directly. Once `DemarrerService` has run, a timer polls
 * `TubeService` into `_etat`, `AfficherService` draws that state, and every button goes through
 * `DeciderService`. Subscriptions use three flags: `_abonne` covers the state and consent handlers
 * plus the timer, `_fluxAbonne` covers the action, transfer and message streams, and `_arretee`
 * makes `Arreter` final. `_accordAffiche` keeps the panel's own writes to the consent controls
 * from being treated as user changes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElneRel.Relais;
using ElneRel.Remote.Modeles;

namespace ElneRel.Remote;

public partial class PanneauAide : UserControl
{
    /// <summary>
    /// Sends the typed reply to `Aide`, echoes it into the feed with the time, and only then
    /// empties the box.
    /// </summary>
    private void Repondre_Click(object sender, RoutedEventArgs e)
    {
        var texte = SaisieReponse.Text?.Trim();
        // `Trim` turns whitespace-only input into an empty string, so blank replies are dropped
        // along with a null `Text`.
        if (texte == null || texte.Length == 0) return;
        Aide.Repondre(texte);
        Noter($"{DateTime.Now:HH:mm}  Vous : {texte}");
        SaisieReponse.Text = "";
    }

    // ===== Activité : fil de ce que le technicien a fait. Une action qui
    // se répète reprend sa ligne encore affichée et la recompte au lieu
    // d'en ajouter une nouvelle.

    private void NoterAction(string texte)
    {
        // The predicate tells `_vue` whether an earlier line for this phrase can still be updated:
        // it must be in `_phrases` and its TextBlock must still have a parent. A line removed by
        // the 100-line cap or by clearing no longer counts.
        var a = _vue.Action(texte, Activites.Phrase,
            p => _phrases.TryGetValue(p, out var l) && l.Parent != null);
        // A null result means `_vue` has nothing to show for this action.
        if (a == null) return;
        // A repeat rewrites the existing line with `Recompte`, passing the time kept in `Tag` when
        // the line was first written.
        if (a.Fois > 1)
        {
            var bloc = _phrases[a.Phrase];
            Tuga.Ecrire(bloc, a.Recompte((string?)bloc.Tag));
        }
        else
        {
            // A first occurrence gets a new line; its time goes into `Tag` for later recounts, and
            // the phrase is mapped to the block so repeats can find it.
            var bloc = Noter(a.Ligne);
            bloc.Tag = a.Heure;
            _phrases[a.Phrase] = bloc;
        }
    }

    /// <summary>
    /// Scrolls only while auto-scroll is ticked. Posting at Background priority lets pending
    /// higher-priority work, such as laying out the line just added, run before `ScrollToEnd`.
    /// </summary>
    private void Defiler()
    {
        if (CaseDefilementAuto.IsChecked == true)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => DefilementActivite.ScrollToEnd(),
                Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Clears the visible lines, the phrase-to-line map and `_vue` together so a later repeat never
    /// targets a line that is gone. The marker line then keeps the feed from looking empty.
    /// </summary>
    private void EffacerActivite_Click(object sender, RoutedEventArgs e)
    {
        Activite.Children.Clear();
        _phrases.Clear();
        _vue.Effacer();
        Noter($"- effacé à {DateTime.Now:HH:mm} -");
    }

    /// <summary>
    /// Copies the whole feed. The button label says "Copié" and reverts after two seconds through a
    /// one-shot dispatcher timer.
    /// </summary>
    private async void CopierActivite_Click(object sender, RoutedEventArgs e)
    {
        // Le fil entier, l'état actuel en tête.
        await Copie.VersAsync(this, TexteActivite());
        TexteCopierActivite.Text = "Copié";
        Avalonia.Threading.DispatcherTimer.RunOnce(
            () => TexteCopierActivite.Text = "Copier",
            TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Builds the copied text: a header with the machine name and date, the current state line,
    /// then the feed text produced by `Copie.Texte`. It is passed elsewhere as a method, so each
    /// call reflects the feed at that moment.
    /// </summary>
    private string TexteActivite()
        => $"ElneRel Remote - {Environment.MachineName} - " +
           $"{DateTime.Now:dd/MM/yyyy HH:mm}\n" +
           $"{DateTime.Now:HH:mm}  État : {TexteEtat.Text}\n" +
           Copie.Texte(Activite);

    /// <summary>
    /// Appends a wrapped 12-pt line and returns it so `NoterAction` can keep it for recounts.
    /// </summary>
    private TextBlock Noter(string texte)
    {
        var ligne = Copie.Ligne(texte, TexteActivite);
        ligne.FontSize = 12;
        ligne.TextWrapping = TextWrapping.Wrap;
        Tuga.Ecrire(ligne, texte);
        Activite.Children.Add(ligne);
        while (Activite.Children.Count > 100) Activite.Children.RemoveAt(0);
        ActiviteVide.IsVisible = false;
        Defiler();
        return ligne;
    }

    /// <summary>Un message direct du technicien : une bulle, pas une
    /// ligne d'état.</summary>
    private void MessageTechnicien(string texte)
    {
        // The text is selectable so part of a message can be copied. The bubble has a 40-pt right
        // margin and a smaller bottom-right corner so it reads as a chat message, not a status
        // line. It is not put in `_phrases`, so it is never recounted.
        var message = new SelectableTextBlock
        {
            Text = texte,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        Copie.Rendre(message, TexteActivite);
        var boite = Activite.Children;
        // Both brushes are looked up in the application resources by key.
        var bulle = Copie.Datee(new Border
        {
            Background = (IBrush)Avalonia.Application.Current!.FindResource("TerracottaPale")!,
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 4, 40, 4),
            CornerRadius = new CornerRadius(12, 12, 12, 4),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = $"Message du technicien · {DateTime.Now:HH:mm}",
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = (IBrush)Avalonia.Application.Current!
                            .FindResource("TerracottaFonce")!,
                    },
                    message,
                },
            },
        });
        boite.Add(bulle);
        ActiviteVide.IsVisible = false;
        Defiler();
    }

    /// <summary>Arrêt définitif : se désabonne de tout, flux compris, et
    /// ne se réabonne plus.</summary>
    public void Arreter()
    {
        // `_arretee` is set first so no later `Abonner` call can resubscribe. `Desabonner` stops
        // the timer and drops the state and consent handlers but leaves the three stream handlers
        // in place; those are removed here, and only if they were subscribed.
        _arretee = true;
        Desabonner();
        if (_fluxAbonne)
        {
            _fluxAbonne = false;
            if (_surAction != null) Aide.Action -= _surAction;
            if (_surTransfert != null) Transferts.Change -= _surTransfert;
            if (_surMessage != null) Conversations.Nouveau -= _surMessage;
        }
    }

    /// <summary>Remet les abonnements et le minuteur.</summary>
    private void Abonner()
    {
        // Does nothing when already subscribed or after `Arreter`, so repeated calls never attach
        // a handler twice.
        if (_abonne || _arretee) return;
        _abonne = true;
        if (_surEtat != null)
        {
            // After attaching, the last known state is applied at once, so changes made while
            // unsubscribed are not missed.
            Aide.EtatChange += _surEtat;
            Poser(Aide.Dernier.Item1, Aide.Dernier.Item2);
        }
        // The stream handlers are attached only once. `Desabonner` does not undo them, so the
        // activity feed keeps receiving while the other handlers are off.
        if (!_fluxAbonne)
        {
            _fluxAbonne = true;
            if (_surAction != null) Aide.Action += _surAction;
            if (_surTransfert != null) Transferts.Change += _surTransfert;
            if (_surMessage != null) Conversations.Nouveau += _surMessage;
        }
        if (_surAccord != null)
        {
            // Refreshes the consent controls right away, for the same catch-up reason as the
            // state.
            RegleAccord.Pc.Change += _surAccord;
            AfficherAccord();
        }
        // The timer restarts only when `_minuteur` is set, which `DemarrerService` does.
        if (_minuteur) _code.Start();
    }

    private void Desabonner()
    {
        // The timer is stopped even when already unsubscribed. The early return that follows
        // prevents removing handlers that were never added.
        _code.Stop();
        if (!_abonne) return;
        _abonne = false;
        if (_surEtat != null) Aide.EtatChange -= _surEtat;
        if (_surAccord != null) RegleAccord.Pc.Change -= _surAccord;
    }

    /// <summary>
    /// Answers a technician's access request. Without a hosting Window the answer is false, that
    /// is, a refusal. The window is restored if minimized and brought forward before the dialog
    /// opens. An empty name becomes "Un technicien".
    /// </summary>
    private async Task<bool> AutoriserAsync(string technicien)
    {
        // Dialogue de premier plan : on se montre et on attend le choix.
        if (TopLevel.GetTopLevel(this) is not Window fenetre) return false;
        if (fenetre.WindowState == WindowState.Minimized)
            fenetre.WindowState = WindowState.Normal;
        fenetre.Activate();
        var qui = technicien.Length > 0 ? technicien : "Un technicien";
        return await Dialogue.ConfirmerAsync(
            fenetre,
            "Écran, clavier, fichiers et commandes de ce PC, pendant les 8 " +
                "prochaines heures. Vous pouvez fermer l'accès à tout moment.",
            "Autoriser",
            "Refuser",
            Icone.Bouclier,
            qui + " demande l'accès à ce PC");
    }

    /// <summary>Retient la proportion des colonnes une fois le glissement
    /// terminé.</summary>
    private void Separateur_Fin(double gauche, double droite)
    {
        // Written as a negation so NaN widths are rejected too. The stored ratio is right divided
        // by left: widths of 400 and 800 give 0.5.
        if (!(gauche > 0 && droite > 0)) return;
        Preferences.DroiteAide = droite / gauche;
        PoserColonnes();
    }

    private void PoserColonnes()
    {
        // Ratios outside 0.2 to 5 fall back to 1.0. With 0.5, the columns are 1* and 0.5*, so the
        // right column gets one third of the star width.
        double proportion =
            Preferences.DroiteAide is var p && p > 0.2 && p < 5
                ? p : 1.0;
        Corps.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        // In narrow mode the 16-pt splitter column and the right column collapse to zero, because
        // `Droite` moves under `Gauche`.
        Corps.ColumnDefinitions[1].Width = new GridLength(_etroit ? 0 : 16);
        Corps.ColumnDefinitions[2].Width = _etroit
            ? new GridLength(0) : new GridLength(proportion, GridUnitType.Star);
    }

    // ===== Disposition =====

    private void Disposer(Size taille)
    {
        // Narrow means under 760 wide. "Low" only applies to the wide layout, when the height is
        // under `HauteurLarge`.
        bool etroit = taille.Width < 760;
        bool bas = !etroit && taille.Height < HauteurLarge;
        // Skips work while the mode is unchanged. `_disposee` makes sure the very first call
        // always lays the panel out.
        if (_disposee && etroit == _etroit && bas == _bas) return;
        _disposee = true;
        _etroit = etroit;
        _bas = bas;
        // In low mode the body keeps the height it has in the full-size wide layout (minus its own
        // margins) so the outer scroller scrolls it. NaN returns the height to automatic.
        Corps.Height = bas
            ? HauteurLarge
                - Corps.Margin.Top - Corps.Margin.Bottom
            : double.NaN;
        // In narrow mode `Droite` moves to row 1, column 0, and both sides span all three columns,
        // stacking them vertically.
        Grid.SetColumn(Droite, etroit ? 0 : 2);
        Grid.SetRow(Droite, etroit ? 1 : 0);
        Grid.SetColumnSpan(Gauche, etroit ? 3 : 1);
        Grid.SetColumnSpan(Droite, etroit ? 3 : 1);
        Corps.RowDefinitions[0].Height = etroit
            ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        Corps.RowDefinitions[1].Height = GridLength.Auto;
        // When stacked, the right side gets a fixed 460-pt height; otherwise it fills its cell.
        Droite.Height = etroit ? 460 : double.NaN;
        // The outer scrollbar is needed only when the content can exceed the window: stacked, or
        // wide but low.
        Defilement.VerticalScrollBarVisibility = etroit || bas
            ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        Separateur.IsVisible = !etroit;
        Corps.ColumnDefinitions[0].MinWidth = etroit ? 0 : 300;
        Corps.ColumnDefinitions[2].MinWidth = etroit ? 0 : 320;
        // Called after `_etroit` is updated, because `PoserColonnes` reads it.
        PoserColonnes();
        Droite.Margin = new Thickness(0, etroit ? 16 : 0, 0, 0);
    }

    // ===== Accès permanent =====

    private void AccesPermanent_Click(object sender, RoutedEventArgs e) => Aide.AccesPermanent();

    // ===== Blocage des connexions =====

    /// <summary>Coupe court à un technicien qui s'acharne : 15 minutes
    /// de blocage.</summary>
    private async void Bloquer_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens if the dialog is cancelled. In service mode the duration is sent in
        // whole minutes in invariant format, so a 15-minute `TimeSpan` becomes "15". In local mode
        // the block applies here and `Seconde` redraws at once instead of waiting for the next
        // tick.
        if (TopLevel.GetTopLevel(this) is not Window fenetre) return;
        if (!await Dialogue.ConfirmerAsync(
                fenetre,
                _vue.TexteBlocage(TechniciensConnectes.Blocage),
                "Bloquer", "Annuler",
                Icone.Bouclier,
                "Bloquer les connexions pendant 15 minutes ?")) return;
        if (Aide.ParLeService)
        {
            DeciderService("bloquer", "Connexions bloquées pendant 15 minutes",
                ((int)TechniciensConnectes.Blocage.TotalMinutes).ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            TechniciensConnectes.Bloquer();
            Noter($"{DateTime.Now:HH:mm}  Connexions bloquées pendant 15 minutes");
            Seconde();
        }
    }

    /// <summary>
    /// Lifts the refusal of assistance, either through the service or locally, in which case the
    /// new PC state is announced.
    /// </summary>
    private void LeverRefus_Click(object sender, RoutedEventArgs e)
    {
        if (Aide.ParLeService)
        {
            DeciderService("lever-refus",
                "Assistance débloquée : les techniciens peuvent se connecter");
        }
        else
        {
            RegleAccord.Pc.Lever();
            EtatPc.Annoncer();
            Noter($"{DateTime.Now:HH:mm}  Assistance débloquée : les techniciens peuvent se connecter");
            Seconde();
        }
    }

    /// <summary>
    /// `_accordAffiche` surrounds the writes so `ChangerAccord` returns immediately. Filling the
    /// controls here is therefore never applied again as a new setting. Index 1 means "refuse
    /// without answer".
    /// </summary>
    private void AfficherAccord()
    {
        _accordAffiche = true;
        CaseAccord.IsChecked = RegleAccord.Pc.Courant.Actif;
        ChoixDuree.Remplir(DureeAccord, RegleAccord.Pc.Courant.Secondes);
        DureeAccord.IsEnabled = RegleAccord.Pc.Courant.Actif;
        ChoixSansReponse.SelectedIndex =
            RegleAccord.Pc.Courant.RefuserSansReponse ? 1 : 0;
        _accordAffiche = false;
    }

    /// <summary>L'accord répond à l'instant : les clics refont le réglage
    /// et l'annoncent.</summary>
    private void ChangerAccord()
    {
        // The guard is set only while the panel fills the controls itself.
        if (_accordAffiche) return;
        // Par le service : c'est le service ElneRel de ce PC qui décide du
        // réglage.
        var reglage = new ReglageAccord(
            CaseAccord.IsChecked == true, ChoixDuree.Lire(DureeAccord),
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ChoixSansReponse.SelectedIndex == 1);
        var action = AideVue.LibelleAccord(reglage);
        // In service mode the service decides: the setting is sent as "1"/"0", the seconds, and
        // "r"/"a", and the service's returned state then redraws the controls. The duration box is
        // enabled right away to match the checkbox.
        if (Aide.ParLeService)
        {
            DureeAccord.IsEnabled = reglage.Actif;
            DeciderService("accord", action,
                reglage.Actif ? "1" : "0",
                reglage.Secondes.ToString(CultureInfo.InvariantCulture),
                reglage.RefuserSansReponse ? "r" : "a");
            return;
        }
        // While any technician is connected, only stricter settings are accepted. A weaker one is
        // refused, and `AfficherAccord` puts the controls back to the current rule.
        if (TechniciensConnectes.Liste().Count > 0 && reglage.PlusFaibleQue(RegleAccord.Pc.Courant))
        {
            Noter($"{DateTime.Now:HH:mm}  Pendant une intervention, seuls les réglages plus stricts passent");
            AfficherAccord();
            return;
        }
        // The change is logged and announced only when `Appliquer` reports true.
        if (RegleAccord.Pc.Appliquer(reglage))
        {
            Noter($"{DateTime.Now:HH:mm}  {action}");
            EtatPc.Annoncer();
        }
        DureeAccord.IsEnabled = reglage.Actif;
    }

    /// <summary>
    /// Removes the connection block, either through the service or locally, with an immediate
    /// redraw in the local case.
    /// </summary>
    private void Debloquer_Click(object sender, RoutedEventArgs e)
    {
        if (Aide.ParLeService)
            DeciderService("debloquer", "Connexions débloquées");
        else
        {
            TechniciensConnectes.Debloquer();
            Noter($"{DateTime.Now:HH:mm}  Connexions débloquées");
            Seconde();
        }
    }

    /// <summary>Le bouton du carnet n'apparaît que si Aide est disponible.</summary>
    public void MontrerAjoutCarnet(bool montrer)
        => BoutonAjouterCarnet.IsVisible = montrer && Aide.Disponible;

    /// <summary>La demande d'ajout de ce PC au carnet : le message pour l'administrateur, puis la
    /// réponse du serveur (ou son refus) dans l'activité.</summary>
    private async void AjouterCarnet_Click(object sender, RoutedEventArgs e)
    {
        // `_demandeEnvoyee` blocks a second request while one is in flight. It is set only after
        // the dialog returns a message; null means the user cancelled.
        if (_demandeEnvoyee || TopLevel.GetTopLevel(this) is not Window fenetre) return;
        var message = await Dialogue.DemandeCarnetAsync(fenetre);
        if (message is null) return;
        _demandeEnvoyee = true;
        BoutonAjouterCarnet.IsEnabled = false;
        try
        {
            // Gives up after 30 seconds. The resulting `OperationCanceledException` is in the
            // filter, so a timeout is logged like any other failure.
            using var delai = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The request runs on the thread pool. Code after the await resumes on the UI context,
            // so `Noter` can touch the controls.
            var reponse = await Task.Run(() => ConnexionTechnicien.DemanderPcAsync(message, delai.Token));
            Noter($"{DateTime.Now:HH:mm}  Ajout au carnet : {reponse}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or System.Net.Sockets.SocketException
            or OperationCanceledException or System.Security.Authentication.AuthenticationException
            or UnauthorizedAccessException)
        {
            Noter($"{DateTime.Now:HH:mm}  Ajout au carnet impossible : {ex.Message}");
        }
        finally
        {
            // Resets in `finally`, so the button comes back even when an exception outside the
            // filter escapes.
            _demandeEnvoyee = false;
            BoutonAjouterCarnet.IsEnabled = true;
        }
    }

    // ===== Service ElneRel (accès permanent) =====
    //
    // L'état du service est la source de vérité : les boutons passent par
    // sa décision, et l'état qu'il renvoie est affiché.

    /// <summary>Bascule le panneau sur le service ElneRel : code, état et
    /// réglages viennent de lui.</summary>
    private void DemarrerService()
    {
        // Hides the local-only controls, since code, state and settings now come from the service.
        CadreService.IsVisible = true;
        BoutonAccesPermanent.IsVisible = false;
        LigneReponse.IsVisible = false;
        ActiviteVide.Text = "Vos actions sur cette page s'afficheront ici ; ce que fait le technicien, dans le panneau ElneRel.";
        TexteCode.Text = "…";
        // `AfficherService` runs on every tick, but the service is read every second tick: with
        // `_tic` at 1, 2, 3, 4, reads happen at 2 and 4.
        _code.Tick += (_, _) =>
        {
            if (++_tic % 2 == 0) _ = LireServiceAsync();
            AfficherService();
        };
        // First reads are started at once, without waiting for a tick.
        _ = LireServiceAsync();
        _ = LireVersionServiceAsync();
        _minuteur = true;
        // If not yet subscribed, `Abonner` starts the timer later because `_minuteur` is now true.
        if (_abonne) _code.Start();
        // The key transfer runs off the UI thread. Any text it returns is posted back to the UI
        // thread for the feed, and the listed exceptions are swallowed.
        _ = Task.Run(() =>
        {
            // Chiffrement de bout en bout : la clé passe au service.
            try
            {
                if (ChiffrementBout.TransfererVersService(true) is { } doc)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => Noter($"{DateTime.Now:HH:mm}  {doc}"));
            }
            catch (Exception e) when (e is System.IO.IOException or InvalidOperationException
                or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }
        });
    }

    /// <summary>Chaque seconde, sans le service : le code (nouveau toutes les 15 minutes), le compte à
    /// rebours, le blocage, le refus d'assistance, les codes gardés et le bouton d'envoi.</summary>
    private void Seconde()
    {
        // When `_vue.Tourner` reports true, a new code is made without revoking the current one.
        if (_vue.Tourner()) Aide.NouveauCode(revoquer: false);
        // `code` is null when `AssistancePonctuelle.Code` is null. It then hides the rotation line
        // and feeds the send button label, while `TexteCode` still shows `Aide.Code`.
        var code = AssistancePonctuelle.Code is null ? null : Aide.Code;
        TexteCode.Text = Aide.Code;
        TexteRotation.Text = AideVue.TexteRotation(_vue.Reste, AssistancePonctuelle.InterventionEnCours);
        LigneRotation.IsVisible = code is not null;
        TexteAppartenance.Text = ModeAppel.Appartenance ?? "";
        var bloque = PoserBlocages(TechniciensConnectes.BloqueJusque, RegleAccord.Pc.RefusJusqua);
        LibelleEnvoi(TexteAppartenance.Text, code, bloque);
        AfficherCodesGardes();
    }

    /// <summary>Le dernier état lu du service : son code, son compte à rebours, ses blocages, ses
    /// techniciens, ses codes gardés et son réglage d'accord.</summary>
    private void AfficherService()
    {
        // The update button stays visible only for a service found to be too old.
        BoutonAccesPermanent.IsVisible = _serviceAncien;
        // With no state read, a placeholder is shown and the send button is hidden.
        if (_etat is not { } etat)
        {
            TexteCode.Text = "…";
            LigneRotation.IsVisible = false;
            BoutonEnvoyerTechnicien.IsVisible = false;
            return;
        }
        // An empty or missing code shows "bloqué"; otherwise the digits are formatted by
        // `AssistancePonctuelle.Lisible`.
        var code = etat.Code is { Length: > 0 } chiffres ? AssistancePonctuelle.Lisible(chiffres) : null;
        TexteCode.Text = code ?? "bloqué";
        TexteRotation.Text = _vue.TexteRotationService(code, etat.ProchainCode, etat.InterventionEnCours, etat.Raison);
        LigneRotation.IsVisible = true;
        TexteAppartenance.Text = etat.Appartenance ?? "";
        var bloque = PoserBlocages(etat.BloqueJusque, etat.RefusJusqua);
        LibelleEnvoi(TexteAppartenance.Text, etat.Code, bloque);
        AfficherGardesService(etat);
        AfficherTechniciensService(etat);
        // The same guard as `AfficherAccord`, so redrawing from the service state does not send a
        // new decision.
        _accordAffiche = true;
        CaseAccord.IsChecked = etat.AccordActif;
        ChoixDuree.Remplir(DureeAccord, etat.AccordSecondes);
        DureeAccord.IsEnabled = etat.AccordActif;
        ChoixSansReponse.SelectedIndex = etat.RefuserSansReponse ? 1 : 0;
        _accordAffiche = false;
    }

    /// <summary>Montre le blocage des connexions et le refus d'assistance en cours (heures UTC) ;
    /// vrai si l'un des deux empêche d'entrer.</summary>
    private bool PoserBlocages(DateTime? bloqueJusque, DateTime? refusJusqua)
    {
        // Compares in UTC. A null end, or one already past, counts as no block: an end ten minutes
        // ahead shows the frame and hides the Bloquer button. The connection block end is
        // converted to local time before formatting; the refusal end is passed unchanged.
        var maintenant = DateTime.UtcNow;
        var bloque = bloqueJusque is { } fin && fin > maintenant;
        CadreBloque.IsVisible = bloque;
        BoutonBloquer.IsVisible = !bloque;
        if (bloque) TexteBloque.Text = AideVue.TexteBloque(bloqueJusque!.Value.ToLocalTime());
        var refus = refusJusqua is { } finRefus && finRefus > maintenant;
        CadreRefusAccord.IsVisible = refus;
        if (refus)
        {
            TexteRefusAccord.Text = AideVue.TexteRefus(refusJusqua!.Value);
            ResteRefusAccord.Text = _vue.ResteRefus(refusJusqua.Value);
        }
        return bloque || refus;
    }

    /// <summary>
    /// The version appears in the service frame. `InvalidOperationException` is taken to mean a
    /// service too old to report it, so the frame turns red and the button becomes an update. IO,
    /// access and timeout errors leave the frame text as it was.
    /// </summary>
    private async Task LireVersionServiceAsync()
    {
        try
        {
            var version = await Task.Run(() => TubeService.VersionAgent());
            CadreService.Text = $"Accès permanent actif (service ElneRel {version}) : " +
                "ce code et ces réglages sont ceux du service ElneRel de ce PC.";
        }
        catch (InvalidOperationException)
        {
            // Service trop ancien pour donner sa version : il faut le mettre
            // à jour.
            _serviceAncien = true;
            CadreService.Text = "Le service ElneRel de ce PC est d'une ancienne version : mise à jour nécessaire (mot de passe administrateur).";
            CadreService.Foreground = (IBrush)Avalonia.Application.Current!.FindResource("Rouge")!;
            BoutonAccesPermanent.Content = "Mettre à jour l'accès permanent";
            BoutonAccesPermanent.IsVisible = true;
            AfficherService();
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or TimeoutException) { }
    }

    /// <summary>
    /// `_lectureEnCours` drops a read while another is still running, for example when one takes
    /// longer than two ticks.
    /// </summary>
    private async Task LireServiceAsync()
    {
        if (_lectureEnCours) return;
        _lectureEnCours = true;
        try
        {
            var etat = await Task.Run(() => TubeService.Etat());
            // On success the state replaces `_etat` and the status is set to ready. On failure
            // `_etat` is cleared, so `AfficherService` shows the placeholder.
            _etat = etat;
            Poser("Prêt : donnez l'ID et le code au technicien.", Aide.Etat.Pret);
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException
            or UnauthorizedAccessException or TimeoutException)
        {
            _etat = null;
            Poser($"Le service ElneRel de ce PC ne répond pas ({e.Message}).", Aide.Etat.Probleme);
        }
        finally { _lectureEnCours = false; }
        // Runs after both outcomes, once the flag is reset.
        AfficherService();
    }

    /// <summary>
    /// Fire-and-forget. The service's answer becomes the new `_etat`; on error `_etat` keeps its
    /// previous value and the refusal is logged with the error message.
    /// </summary>
    private async void DeciderService(string op, string action, params string[] args)
    {
        try
        {
            _etat = await Task.Run(() => TubeService.Decider(op, args));
            Noter($"{DateTime.Now:HH:mm}  {action}");
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException
            or UnauthorizedAccessException or TimeoutException)
        {
            Noter($"{DateTime.Now:HH:mm}  {action} : refusé par le service ElneRel ({e.Message})");
        }
        // Clearing both signatures forces the kept-code and technician lists to be rebuilt from
        // the returned state.
        _gardesAffiches = _techniciensAffiches = null; // nouvel état à montrer
        AfficherService();
    }

    /// <summary>
    /// Rebuilds the kept-code list only when its signature changes, so the buttons are not
    /// recreated on every refresh.
    /// </summary>
    private void AfficherGardesService(EtatAide etat)
    {
        var signature = AideVue.SignatureGardes(
            etat.Gardes.Select(g => (g.Code, g.Technicien, g.Fin)));
        if (signature == _gardesAffiches) return;
        _gardesAffiches = signature;
        CodesGardes.Children.Clear();
        foreach (var garde in etat.Gardes)
        {
            var revoquer = new Button { Content = "Révoquer", Classes = { "Lien" },
                Padding = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
            // Copied into a local so each button's handler revokes its own code.
            var code = garde.Code;
            revoquer.Click += (_, _) => DeciderService("revoquer",
                $"Code {AssistancePonctuelle.Lisible(code)} révoqué", code);
            CodesGardes.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = AideVue.LigneGarde(code, garde.Technicien, garde.Fin, AssistancePonctuelle.Garde),
                        FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                        Foreground = (IBrush)Avalonia.Application.Current!.FindResource("Gris")!,
                        TextWrapping = TextWrapping.Wrap, MaxWidth = 330 },
                    revoquer,
                },
            });
        }
        // The list is hidden when no code is kept.
        CodesGardes.IsVisible = etat.Gardes.Count > 0;
    }

    /// <summary>
    /// The signature is built from technician keys only, so a change of name under the same key
    /// does not rebuild the list.
    /// </summary>
    private void AfficherTechniciensService(EtatAide etat)
    {
        var signature = string.Join(";", etat.Techniciens.Select(t => t.Cle));
        if (signature == _techniciensAffiches) return;
        _techniciensAffiches = signature;
        TechniciensService.Children.Clear();
        foreach (var technicien in etat.Techniciens)
        {
            var nom = AideVue.NomService(technicien.Nom, technicien.Entreprise);
            var terminer = new Button { Content = "Terminer", Classes = { "Lien" },
                Padding = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center };
            // The tooltip mentions a new code only for technicians who connected by code.
            terminer.SetValue(ToolTip.TipProperty,
                "Déconnecte ce technicien ; il pourra redemander l'accès" +
                (technicien.ParCode ? " avec un nouveau code" : ""));
            // Local copy so each "Terminer" button ends its own technician.
            var cle = technicien.Cle;
            terminer.Click += (_, _) => DeciderService("terminer", nom + " déconnecté", cle);
            // Nom d'abord, « Terminer » en bout de ligne.
            TechniciensService.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = $"{nom} est connecté depuis {technicien.Depuis.ToLocalTime():HH:mm}",
                        FontSize = 12.5, FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap, MaxWidth = 330 },
                    terminer,
                },
            });
        }
        // Hidden when no technician is connected.
        TechniciensService.IsVisible = etat.Techniciens.Count > 0;
    }

    /// <summary>Relaie les changements de transfert sur le fil de
    /// l'interface.</summary>
    private void SuivreTransferts()
    {
        // Only stores the handler, which posts each transfer change to the UI thread. `Abonner`
        // attaches `_surTransfert` the first time it subscribes the streams, so this must run
        // before that first subscription for transfers to be followed.
        void Actualiser(TransfertEtat etat)
            => Avalonia.Threading.Dispatcher.UIThread.Post(() => Transfert(etat));
        _surTransfert = Actualiser;
    }
}
