/*
 * Handles the administrative actions of the remote-control window: installing permanent access
 * with an administrator account, toggling recording, restarting the remote PC, reacting to a
 * refused reconnection, re-enabling privacy mode and detecting view-only access. Requests reach
 * the PC either through a link from OuvrirLiaisonAsync exchanged with EchangerAsync, or through
 * DemanderAsync. Timeouts come from token sources linked to _fin, so closing the window also
 * cancels pending work. Most failures are reported through Alerter or a dialog rather than thrown,
 * but a cancellation caused by _fin is let through in several places.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote
{
    public partial class FenetreControle : Window
    {
        /// <summary>
        /// Installe l'accès permanent sur le PC avec un compte administrateur saisi ici.
        /// </summary>
        private async Task InstallerAvecMotDePasseAsync()
        {
            // _installationAdmin blocks a second install while the first is still waiting on the
            // dialog or the PC; the finally block always clears it.
            if (_voirSeulement || _installationAdmin) return;
            var identifiants = await Dialogue.IdentifiantsAdminAsync(this, _ordinateur.Titre);
            // A null result means the credentials dialog was cancelled.
            if (identifiants is null) { CadreImage.Focus(); return; }
            var (utilisateur, motDePasse) = identifiants.Value;
            _installationAdmin = true;
            Alerter("installation de l'accès permanent avec le compte " + utilisateur + "... (jusqu'à une minute)");
            try
            {
                using var attente = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
                attente.CancelAfter(TimeSpan.FromSeconds(90));
                Reponse reponse;
                // The link is disposed as soon as the single exchange ends, before the response is
                // examined.
                await using (var liaison = await OuvrirLiaisonAsync(attente.Token, 3, null))
                {
                    reponse = await liaison.EchangerAsync(new Requete
                    {
                        Op = "permanent",
                        Action = "service-admin",
                        Utilisateur = utilisateur,
                        MotDePasse = motDePasse
                    }, attente.Token);
                }
                var sortie = reponse.SortieStandard ?? "";
                if (!reponse.Ok)
                {
                    Alerter("accès permanent : " + reponse.Erreur);
                    await Dialogue.MessageAsync(this, reponse.Erreur ?? "refusé", ElneRel.Remote.Icone.Avertissement, "Accès permanent non installé");
                    return;
                }
                // Success is recognised only from text in the standard output, so an Ok response
                // with neither phrase is treated as a client too old for this action.
                if (sortie.Contains("installé avec le compte", StringComparison.Ordinal)
                    || sortie.Contains("déjà installé", StringComparison.Ordinal))
                {
                    Alerter(sortie);
                    return;
                }
                await Dialogue.MessageAsync(this,
                    "Le ElneRel-Client de ce PC est trop ancien pour l'installation avec un mot de passe. Il se met à jour tout seul (au plus une heure) ; sinon, Installer le service.",
                    ElneRel.Remote.Icone.Info, "Accès permanent");
            }
            catch (OperationCanceledException) when (!_fin.IsCancellationRequested)
            {
                Alerter("accès permanent : pas de réponse du PC en 90 s");
            }
            catch (Exception erreur) when (erreur is not OperationCanceledException)
            {
                Alerter("accès permanent : " + erreur.Message);
            }
            finally
            {
                _installationAdmin = false;
                CadreImage.Focus();
            }
        }

        private async void BasculerEnregistrement()
        {
            // When recording is already on, this call stops it; otherwise it only sets
            // _enregistrementDemande and shows the REC badge, and nothing is recorded here yet.
            if (Enregistrement) { await ArreterEnregistrementAsync(); return; }
            _enregistrementDemande = true;
            BoutonRec.IsVisible = true;
            TexteRec.Text = "REC 00:00";
            Alerter("enregistrement : la vidéo démarre avec la prochaine image");
            CadreImage.Focus();
        }

        private async Task RedemarrerAsync()
        {
            if (_voirSeulement) return;
            // The state query is best effort: any failure, including its 5 s timeout, leaves etat
            // null and the restart still goes ahead; only a cancel from _fin escapes.
            string? etat = null;
            try
            {
                using var attente = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
                attente.CancelAfter(TimeSpan.FromSeconds(5));
                var reponse = await DemanderAsync(new Requete { Op = "permanent", Action = "etat" }, attente.Token);
                etat = reponse.Ok ? reponse.SortieStandard : null;
            }
            catch (Exception erreur) when (erreur is not OperationCanceledException || !_fin.IsCancellationRequested)
            {
            }
            var retour = Redemarrage.RetourDe(etat);
            if (!await Dialogue.ConfirmerAsync(this,
                "Tout ce qui est ouvert sur " + _ordinateur.Titre + " sera fermé, sans enregistrer. " + Redemarrage.Avertissement(retour),
                "Redémarrer", "Annuler", ElneRel.Remote.Icone.Avertissement, $"Redémarrer {_ordinateur.Titre} ?"))
            { CadreImage.Focus(); return; }
            try
            {
                var reponse = await DemanderAsync(
                    new Requete { Op = "exec", Commande = Redemarrage.Commande(Redemarrage.EstLinux(etat)) });
                // A restart fails either because the request is refused (Ok false) or because the
                // command exits non-zero; in the latter case stderr is reported, or stdout when
                // stderr is blank.
                if (!reponse.Ok || reponse.Code != 0)
                {
                    var motif = !reponse.Ok ? reponse.Erreur ?? "refusé"
                        : Redemarrage.Refus(reponse.Code, string.IsNullOrWhiteSpace(reponse.SortieErreur)
                            ? reponse.SortieStandard : reponse.SortieErreur);
                    Alerter("redémarrage : " + motif);
                    await Dialogue.MessageAsync(this, motif, ElneRel.Remote.Icone.Avertissement, $"{_ordinateur.Titre} n'a pas redémarré");
                    return;
                }
                // The UTC time of the accepted command is stored together with the expected
                // return.
                _redemarrage = (DateTime.UtcNow, retour);
                Alerter($"{_ordinateur.Titre} redémarre dans 5 s");
            }
            catch (Exception erreur) when (erreur is not OperationCanceledException)
            {
                Alerter("redémarrage : pas de réponse du PC (" + erreur.Message + ")");
            }
            finally { CadreImage.Focus(); }
        }

        private async Task ReconnexionRefuseeAsync(string raison)
        {
            // The session token source may already be disposed, so that exception is ignored.
            try { _session?.Cancel(); }
            catch (ObjectDisposedException) { }
            // The status text and the dialog are marshalled to the UI thread through the
            // dispatcher.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                TexteEtat.Text = "reconnexion arrêtée : " + raison;
                await Dialogue.MessageAsync(this,
                    $"La liaison avec {_ordinateur.Titre} est perdue et le PC refuse la reconnexion : {raison}.",
                    ElneRel.Remote.Icone.Avertissement, "Reconnexion impossible");
            });
        }

        private async Task ReactiverConfidentialiteAsync()
        {
            // Oublier is posted to the UI thread before the early return, so it runs even when
            // privacy mode is off or access is view-only.
            Dispatcher.UIThread.Post(_synchro.Oublier);
            if (!_confidentialite || _voirSeulement) return;
            try
            {
                // There is no timeout here, only _fin, and any error other than cancellation is
                // silently dropped.
                await using var liaison = await OuvrirLiaisonAsync(_fin.Token, 3, null);
                await liaison.EchangerAsync(new Requete { Op = "confidentialite", Action = "activer" }, _fin.Token);
            }
            catch (Exception erreur) when (erreur is not OperationCanceledException)
            {
            }
        }

        private async Task VerifierVoirSeulementAsync(CancellationToken jeton)
        {
            // Computers reached by ParId skip the view-only check entirely.
            if (_ordinateur.ParId) return;
            try
            {
                if (await ConnexionTechnicien.VoirSeulementAsync(_ordinateur.Client, jeton))
                {
                    // In view-only mode the control checkbox is unchecked and disabled, so mouse
                    // and keyboard stay local.
                    _voirSeulement = true;
                    CaseControle.IsChecked = false;
                    CaseControle.IsEnabled = false;
                    Suivre();
                    Alerter("accès « voir seulement » pour ce PC : la souris et le clavier restent ici");
                }
            }
            catch
            {
            }
        }
    }
}
