/*
 * Part of the home window that opens Expert mode through a hidden click gesture, follows changes
 * to the help service and to the account photo, and opens a console link to a chosen computer.
 * While that link opens, it shows the person's consent through a card. It also saves a computer's
 * warning and consent setting. Consent events on ChiffrementBout are shared, so the handlers
 * filter by client and are removed once the attempt ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using ElneRel.Relais;
using ElneRel.Remote.Modeles;

namespace ElneRel.Remote;

/// <summary>Fenêtre d'accueil : entrée « contacts ».</summary>
public partial class FenetreAccueil : Window
{
    /// <summary>Entrée expert : dix clics en cinq secondes sur le logo ouvrent le mode Expert.</summary>
    void BrancherEntreeExpert(Control logo)
    {
        logo.PointerPressed += async (_, e) =>
        {
            if (!e.GetCurrentPoint(logo).Properties.IsLeftButtonPressed) return;
            var maintenant = DateTime.UtcNow;
            _clicsExpert.Enqueue(maintenant);
            while (_clicsExpert.Count > 0 && maintenant - _clicsExpert.Peek() > TimeSpan.FromSeconds(5)) _clicsExpert.Dequeue();
            if (_clicsExpert.Count < 10) return;
            // Emptying the queue means another full burst of ten clicks is needed to trigger it
            // again.
            _clicsExpert.Clear();
            // Expert mode needs a full technician sign-in, and a limited session is rejected with
            // its own message.
            if (ConnexionTechnicien.Technicien == null || ConnexionTechnicien.SessionLimiteeActive)
            {
                await Dialogue.MessageAsync(this, ConnexionTechnicien.SessionLimiteeActive
                    ? "Le mode Expert demande une connexion avec le code d'authentification."
                    : "Connectez-vous d'abord avec votre compte de technicien.", Icone.Info, "Mode Expert");
                return;
            }
            FenetreExpert.Ouvrir(this, () => _ordinateurs);
        };
    }

    /// <summary>Suivre les changements du service d'aide et de la photo du compte.</summary>
    void DemarrerAide()
    {
        // Service ou local : l'essai est recommencé à chaque changement.
        Action changer = () =>
        { Dispatcher.UIThread.Post(() =>
            {
                // Posted work can run after closing, so it stops here to avoid rebuilding a panel
                // nobody sees.
                if (_fermee) return;
                var remplace = _panneauAide;
                // The old panel is stopped before the new one takes its place.
                remplace.Arreter();
                _panneauAide = new PanneauAide();
                // Only the hosts that were still showing the old panel receive the new one.
                foreach (var h in new ContentControl[] { HoteAide, HoteAideSeule }) { if (ReferenceEquals(h.Content, remplace)) h.Content = _panneauAide; }
                // Local help is restarted only when help is not provided by the service.
                if (!Aide.ParLeService) Aide.Demarrer();
            }); };
        Aide.ServiceChange += changer;
        // The event is static, so unsubscribing on close keeps it from reaching a closed window.
        Closed += (_, __) => Aide.ServiceChange -= changer;

        // Votre ordinateur affiche la photo du compte.
        void ChangerPhoto() { if (!_fermee) _ = AfficherMaPhotoAsync(); }
        Photos.MaPhotoChangee += ChangerPhoto;
        Closed += (_, __) => Photos.MaPhotoChangee -= ChangerPhoto;
    }

    async Task ConnecterConsolePcAsync(Ordinateur o, string client, string titre, Action<CancellationTokenSource?> stocker)
    {
        // Both handlers check the client, so consent events for other computers are ignored.
        Action<string, TimeSpan> delai = (c, reste) => { if (c == client) Dispatcher.UIThread.Post(() => MontrerCarteAccord(titre, reste)); };
        Action<string, bool, string?> fin = (c, acceptee, message) => { if (c == client) Dispatcher.UIThread.Post(() => FinirCarteAccord(acceptee, message)); };
        Func<CancellationToken, Task<LiaisonConsole>> action = jeton => LiaisonConsole.OuvrirAsync(Hote, Serveur.Port, jeton, 1, false, client, null);
        await LiaisonExperteAsync(action, delai, fin, stocker);
    }

    /// <summary>Ouvrir une liaison experte en suivant l'accord de la personne ; le jeton d'annulation est confié à l'appelant le temps de l'essai.</summary>
    async Task LiaisonExperteAsync(Func<CancellationToken, Task<LiaisonConsole>> ouvrir, Action<string, TimeSpan> delai,
        Action<string, bool, string?> fin, Action<CancellationTokenSource?> stocker)
    {
        using var annuler = new CancellationTokenSource();
        // Hands the source to the caller so it can cancel the attempt while it is pending.
        stocker(annuler);
        // The handlers are attached before opening so consent prompts raised during the connection
        // reach the card.
        ChiffrementBout.AttenteAccord += delai;
        ChiffrementBout.FinAccord += fin;
        try
        {
            await using var liaison = await ouvrir(annuler.Token);
        }
        finally
        {
            ChiffrementBout.AttenteAccord -= delai;
            ChiffrementBout.FinAccord -= fin;
            // The finally block runs on success, failure or cancellation, so the handlers are
            // detached and the caller's source is cleared.
            stocker(null);
        }
    }

    /// <summary>Enregistrer l'avertissement et l'accord du poste choisi ; appliqué à la prochaine connexion.</summary>
    async Task EnregistrerAccordPcAsync()
    {
        // Nothing is saved while the detail is being filled in, or when no computer is selected.
        if (_accordAffiche || _choix is not { } o) return;
        bool actif = CaseAccordPc.IsChecked.GetValueOrDefault();
        int duree = ChoixDuree.Lire(DureeAccordPc);
        DureeAccordPc.IsEnabled = actif;
        bool refuseeSansReponse = SansReponsePc.SelectedIndex == 1;
        // For example, enabled with a duration of 30 and refusal selected gives "1:30:r", and
        // disabled with no refusal gives "0:30".
        string valeur = $"{(actif ? 1 : 0)}:{duree}" + (refuseeSansReponse ? ":r" : "");
        try
        {
            await LiaisonConsole.AdministrerAsync(Hote, Serveur.Port, new Requete { Op = "pc-accord", Texte = o.Client, Arguments = valeur }, CancellationToken.None);
            // The local copy adds the current Unix time in seconds as the third field.
            o.Accord = $"{(actif ? 1 : 0)}:{duree}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}" + (refuseeSansReponse ? ":r" : "");
            Toast("Avertissement réglé", $"{o.Titre} : {(actif ? RegleAccord.LibelleDuree(duree) : "désactivé")}{(refuseeSansReponse ? ", refusée sans réponse" : "")} (à la prochaine connexion)");
        }
        catch (Exception ex)
        {
            // Redrawing the detail puts the controls back to the stored value, but only if this
            // computer is still selected.
            if (ReferenceEquals(_choix, o)) AfficherDetail(o);
            await Dialogue.MessageAsync(this, "Réglage non enregistré : " + ex.Message, Icone.Info, null);
        }
    }
}
