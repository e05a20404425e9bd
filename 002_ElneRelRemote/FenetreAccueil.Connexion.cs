/*
 * Handles the technician's sign-in and the opening of control sessions from the home window.
 * Sign-in reads an email, a password and an optional TOTP code, then lets RegleConnexion choose
 * between a full sign-in and a confirmed sign-in without code. The TOTP panel is revealed whenever
 * a code is requested or the codeless path is refused. A computer can be joined by ID and 6-digit
 * code or from a recent session, and either way goes through JoindreAsync before FenetreControle
 * opens. The shared field _choix holds the selected computer and is checked again after each
 * await.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using ElneRel.Relais;

namespace ElneRel.Remote;

// Fenêtre d'accueil : connexion du technicien, choix d'un ordinateur et ouverture d'une session de contrôle.
public partial class FenetreAccueil : Window
{
    // Connexion sans code TOTP, après confirmation de l'utilisateur ; en cas de refus, la zone du code est montrée.
    private async Task ConnexionSansCodeAsync(string email, string motDePasse)
    {
        // If the user declines the confirmation, the code entry is offered instead and no codeless
        // attempt is made.
        if (!await Dialogue.ConnexionSansCodeAsync(this)) { PanneauCodeTotp.IsVisible = true; SaisieTotp.Focus(); return; }
        try
        {
            var qui = await ConnexionTechnicien.ConnecterSansCodeAsync(email, motDePasse, default);
            SaisieMotDePasse.Text = ""; SaisieTotp.Text = "";
            TexteEtat.Text = $"connecté : {qui} (support par ID et code)";
            _limiteAvertie = false;
            AfficherQui(); _ = MettreAJourLogoAsync(); SaisieId.Focus();
        }
        catch (Exception ex)
        {
            // compte refusé : on montre l'erreur et la zone du code TOTP.
            ErreurCompte.Text = RegleConnexion.RefusLimitee(ex.Message);
            PanneauCodeTotp.IsVisible = true; SaisieTotp.Focus();
        }
    }

    private async void Connexion_Click(object? sender, RoutedEventArgs e)
    {
        ErreurCompte.Text = "";
        // The email is trimmed but the password is taken as typed, so surrounding spaces stay part
        // of it.
        var email = SaisieEmail.Text?.Trim() ?? ""; var mdp = SaisieMotDePasse.Text ?? "";
        // Only ASCII digits are kept, so "123 456" becomes "123456"; an empty result means no code
        // was entered.
        var totp = new string((SaisieTotp.Text ?? "").Where(char.IsAsciiDigit).ToArray());
        if (email.Length == 0 || mdp.Length == 0) { ErreurCompte.Text = "E-mail et mot de passe, s'il vous plaît."; return; }
        // The codeless option can only be chosen while the TOTP panel is still hidden.
        var sansCode = !PanneauCodeTotp.IsVisible;
        // A code is either absent or exactly 6 digits: "12345" stops here, while "" goes on to
        // Decider.
        if (totp.Length is > 0 and not 6)
        { ErreurCompte.Text = "Le code de l'application d'authentification a 6 chiffres."; return; }
        // The button stays disabled until the finally block, including on the early return of the
        // codeless path, so a second click cannot start a parallel sign-in.
        BoutonConnexion.IsEnabled = false;
        try
        {
            if (RegleConnexion.Decider(totp, sansCode) == RegleConnexion.Action.ProposerLimitee)
            {
                await ConnexionSansCodeAsync(email, mdp);
                return;
            }
            try
            {
                var qui = await ConnexionTechnicien.ConnecterAsync(email, mdp, totp, CaseMaMachine.IsChecked == true);
                // The password and code fields are cleared only on success; on failure they stay
                // for correction, except that a requested code clears the TOTP field.
                SaisieMotDePasse.Text = ""; SaisieTotp.Text = "";
                TexteEtat.Text = $"connecté : {qui}";
                // The logo update is not awaited, so it does not delay the refresh and its errors
                // never reach the catches below.
                AfficherQui(); _ = MettreAJourLogoAsync();
                await RafraichirAsync(); await AfficherAdministrationAsync();
            }
            catch (CodeDemandeException demande)
            {
                // un code est demandé : on montre la zone du code, ou on passe à la connexion sans code.
                PanneauCodeTotp.IsVisible = true; SaisieTotp.Text = "";
                // From the code that was sent, RegleConnexion decides whether to offer the
                // codeless sign-in or to ask for the code again with the server's message.
                if (RegleConnexion.ApresCodeDemande(totp) == RegleConnexion.Action.ProposerLimitee)
                    await ConnexionSansCodeAsync(email, mdp);
                else
                { ErreurCompte.Text = demande.Message; SaisieTotp.Focus(); }
            }
            catch (Exception ex) { ErreurCompte.Text = ex.Message; }
        }
        finally { BoutonConnexion.IsEnabled = true; }
    }

    // Rejoint un ordinateur par son ID et le code à 6 chiffres saisi, puis ouvre la fenêtre de contrôle.
    private async Task ConnecterCodeAsync(string id, string titre, string saisi)
    {
        var code = new string(saisi.Where(char.IsAsciiDigit).ToArray());
        // The error goes both inline and to a dialog.
        if (code.Length != 6) { ErreurControle.Text = "Le code a 6 chiffres."; await Dialogue.MessageAsync(this, "Le code a 6 chiffres."); return; }
        // The ID and code are recorded before the join attempt and are not removed here if it
        // fails.
        AssistancePonctuelle.Retenir(id, code);
        var o = new Ordinateur(id) { ParId = true, Connecte = true, Nom = titre };
        BoutonControler.IsEnabled = false;
        // Whatever the outcome, a status text still starting with "connexion à " is cleared and
        // the button re-enabled; on failure the message goes inline and also to a dialog when the
        // sign-in page is hidden.
        try
        {
            await JoindreAsync(id, titre);
            TexteEtat.Text = "";
            SaisieCode.Text = "";
            JournalSessions.Noter(o.Titre);
            FenetreControle.Ouvrir(o);
        }
        catch (Exception ex) { ErreurControle.Text = ex.Message; if (!PageConnexion.IsVisible) await Dialogue.MessageAsync(this, ex.Message); }
        finally { if (TexteEtat.Text?.StartsWith("connexion à ", StringComparison.Ordinal) == true) TexteEtat.Text = ""; BoutonControler.IsEnabled = true; }
    }

    // Enregistre les propriétés de l'ordinateur choisi.
    private async void Enregistrer_Click(object? sender, RoutedEventArgs e)
    {
        // Taking _choix once keeps the save and the title update on the same computer even if the
        // selection changes during the await.
        var o = _choix;
        if (o is null) return;
        BoutonEnregistrer.IsEnabled = false;
        ErreurProprietes.Text = "";
        try
        {
            await ModifierAsync(o, IdentifiantNormalise(ProprieteNom.Text), IdentifiantNormalise(ProprieteDossier.Text), IdentifiantNormalise(ProprieteNotes.Text), false);
            TitreChoix.Text = o.Titre;
            Proprietes.IsExpanded = false;
        }
        catch (Exception ex) { ErreurProprietes.Text = "Non enregistré : " + ex.Message; }
        finally { BoutonEnregistrer.IsEnabled = true; }
    }

    // Sélection dans la liste : un en-tête de dossier se replie ou se déplie, un ordinateur s'affiche avec son historique.
    private async void Liste_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (Liste.SelectedItem is EnTeteDossier entete)
        {
            // After Ranger rebuilds the lines, the previous choice is reselected only if still
            // listed. Setting SelectedItem raises this handler again: reselecting _choix returns
            // at the check below, while null clears the choice and hides the panel.
            _vue.Basculer(entete.Nom);
            Ranger();
            Liste.SelectedItem = _choix is not null && _lignes.Contains(_choix) ? _choix : null;
            return;
        }
        // Reselecting the current computer does not reload its details or history.
        if (ReferenceEquals(Liste.SelectedItem, _choix)) return;
        _choix = Liste.SelectedItem as Ordinateur;
        PanneauChoix.IsVisible = _choix is not null;
        TexteAucunChoix.IsVisible = _choix is null;
        var o = _choix;
        if (o is null) return;
        TitreChoix.Text = o.Titre;
        AfficherDetail(o);
        AnnulerProprietes(o);
        BoutonConnecterChoix.IsEnabled = o.Connecte;
        // The old entries are cleared before the await so they never appear under the new title.
        HistoriqueChoix.Children.Clear();
        _interventionsChoix = new List<Intervention>();
        try
        {
            var historique = await LiaisonConsole.HistoriqueAsync(Hote, Serveur.Port, CancellationToken.None);
            // A response arriving after the user picked another computer is dropped.
            if (ReferenceEquals(o, _choix))
            {
                _interventionsChoix = Interventions.Lire(historique, o.Client);
                // Only the first 30 are displayed, though _interventionsChoix keeps them all.
                foreach (var intervention in _interventionsChoix.Take(30))
                    HistoriqueChoix.Children.Add(Interventions.Vue(intervention));
                if (_interventionsChoix.Count == 0)
                    HistoriqueChoix.Children.Add(new TextBlock { Text = "Aucune intervention récente.", Classes = { "Aide" }, Margin = new Thickness(0, 0, 0, 10) });
            }
        }
        catch (Exception ex)
        {
            // The failure is shown in the history area rather than escaping this async void
            // handler.
            HistoriqueChoix.Children.Add(new TextBlock { Text = ex.Message, Classes = { "Aide" }, TextWrapping = TextWrapping.Wrap });
        }
    }

    // Reprend une session récente ; en cas d'échec, l'ID est remis dans la saisie pour taper un nouveau code.
    private async Task ReprendreRecentAsync(ConnexionTechnicien.RecentCode r)
    {
        ErreurControle.Text = "";
        // The reconnection mark is set before joining and removed again if the join fails.
        AssistancePonctuelle.MarquerReconnexion(r.Id);
        var o = new Ordinateur(r.Id) { ParId = true, Connecte = true, Nom = r.Nom };
        try
        {
            await JoindreAsync(r.Id, r.Nom);
            TexteEtat.Text = "";
            JournalSessions.Noter(o.Titre);
            FenetreControle.Ouvrir(o);
        }
        catch (Exception ex)
        {
            AssistancePonctuelle.OublierReconnexion(r.Id);
            SaisieId.Text = AssistancePonctuelle.Lisible(r.Id);
            // A message containing the expiry text is replaced by one naming the computer, so the
            // technician knows whom to ask for a new code.
            ErreurControle.Text = ex.Message.Contains("Code expiré : demandez un nouveau code", StringComparison.Ordinal)
                ? $"Code expiré : demandez un nouveau code à la personne devant {r.Nom}."
                : ex.Message;
            SaisieCode.Focus();
            await AfficherRecentsAsync(true);
        }
    }
}
