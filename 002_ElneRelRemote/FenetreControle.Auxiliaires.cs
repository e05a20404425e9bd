/*
 * Small helper classes for a remote-control window, plus the routine that stops a screen
 * recording. Each class holds a few fields set by its creator and exposes a method that is
 * attached to a UI event, timer or task. Display, reconnection and announce helpers reach the
 * window through the `bek` field of an `ic` object, while the menu and button helpers hold the
 * window directly. Paste progress is counted across threads, and at most one message per 250 ms is
 * posted to the UI thread.
 */
using System.Threading.Channels;

using ElneRel.Relais;
using ElneRel.Support;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ElneRel.Remote;

public partial class FenetreControle : Window
{
    /// <summary>
    /// Clears the request flag and detaches the recorder before the first await, so a second call
    /// finds null and returns at once. The button is hidden even when no recorder existed.
    /// </summary>
    private async Task ArreterEnregistrementAsync()
    {
        _enregistrementDemande = false;
        var rec = _enregistreur;
        _enregistreur = null;
        BoutonRec.IsVisible = false;
        if (rec == null) return;
        try
        {
            // The alert is shown only when voice was recorded, and before the stop is awaited.
            if (rec.AvecVoix) Alerter("finalisation de la vidéo avec la voix...");
            // Any exception thrown while stopping is reported as an alert and not rethrown to the
            // caller.
            await rec.ArreterAsync();
            Alerter($"vidéo enregistrée ({rec.Duree:mm\\:ss}) : {System.IO.Path.GetFileName(rec.Fichier)}");
            // The "/select," argument makes Explorer open the folder with the file highlighted.
            // Process.Start can return null, so Dispose is called through ?. and the process is
            // never waited on.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + rec.Fichier + "\"")?.Dispose();
        }
        catch (Exception e) { Alerter("enregistrement interrompu : " + e.Message); }
    }

    private sealed partial class ic
    {
        /// <summary>
        /// An assignment expression yields its value, so the same string is written to the status
        /// label and returned.
        /// </summary>
        internal string AfficherDepuis() => bek.TexteEtat.Text = $"Reconnexion… (depuis {depuisEssai} s)";
    }

    private sealed class ContexteAffichage
    {
        public LiaisonFlux flux;
        public Channel<ImageRecue> @file;
        public ic reconnexion;

        public Task TenirEnVie()
            => TenirEnVieAsync(flux, reconnexion.coupure);
        /// <summary>
        /// Cancellation passes through unchanged. Any other error is stored in erreurAffichage, and
        /// coupure is cancelled, so the tasks tied to it stop and the stored cause can be read
        /// later.
        /// </summary>
        public async Task AfficherImagesAsync()
        {
            try { await reconnexion.bek.AfficherAsync(@file.Reader, flux, reconnexion.lien); }
            catch (Exception e) when (e is not OperationCanceledException)
            { reconnexion.erreurAffichage = e; reconnexion.coupure.Cancel(); }
        }
    }

    private sealed class AnnonceReconnexion
    {
        public bool redemarre;
        public int duree;
        public ContexteAffichage contexte;
        /// <summary>
        /// The message chosen depends on redemarre. duree is shown as seconds.
        /// </summary>
        internal void Annoncer() => contexte.reconnexion.bek.Alerter(redemarre
                            ? $"Reconnecté : le PC a redémarré (coupure de {duree} s)"
                            : $"Reconnecté (coupure de {duree} s)"
                        );
    }

    private sealed class AttenteEssai
    {
        public int depuis;
        public int reste;
        public ic reconnexion;
        /// <summary>
        /// For example, depuis 12 and reste 3 give "Reconnexion… (depuis 12 s) &lt;raison&gt; ;
        /// nouvel essai dans 3 s".
        /// </summary>
        internal string AfficherAttente() => reconnexion.bek.TexteEtat.Text = $"Reconnexion… (depuis {depuis} s) {reconnexion.raison} ; nouvel essai dans {reste} s";
    }

    private sealed class ActionBouton
    {
        public Action action;
        public FenetreControle fenetre;
        /// <summary>
        /// After the action runs, focus moves from the button back to CadreImage.
        /// </summary>
        internal void Clic(object? a, RoutedEventArgs b)
        {
            action();
            fenetre.CadreImage.Focus();
        }
    }

    private sealed class MenuOutils
    {
        public MenuFlyout menu;
        public FenetreControle fenetre;
        public RoutedEventArgs e;
        /// <summary>
        /// The item is returned so the caller can attach its Click handler.
        /// </summary>
        internal MenuItem Ajouter(string titre, string icone)
        {
            var m = new MenuItem { Header = titre, Icon = Icone(icone) };
            menu.Items.Add(m); return m;
        }
        /// <summary>
        /// e is the event args captured when the menu was built, passed on to handlers that take
        /// them.
        /// </summary>
        internal void EnvoyerCtrlAltSuppr() => fenetre.CtrlAltSuppr_Click(fenetre, e);
        internal void Coller() => fenetre.CollerAsync();
        internal void ModeClavierArret() => fenetre.ModeClavier(false);
        internal void ModeClavierMarche() => fenetre.ModeClavier(true);
        internal void OuvrirConnexionsReseau() => fenetre.LancerChezClientAsync("control.exe", "ncpa.cpl");
        internal void OuvrirGestionnairePeripheriques() => fenetre.LancerChezClientAsync("mmc.exe", "devmgmt.msc");
        internal void OuvrirParefeuAvance() => fenetre.LancerChezClientAsync("mmc.exe", "wf.msc");
        internal void OuvrirParefeu() => fenetre.LancerChezClientAsync("control.exe", "firewall.cpl");
        internal void InstallerService() => fenetre.PermanentAsync("service");
        internal void InstallerAvecMotDePasse() => fenetre.InstallerAvecMotDePasseAsync();
        internal void EtatPermanent() => fenetre.PermanentAsync("etat");
        internal void RetirerService() => fenetre.PermanentAsync("retirer-service");
        /// <summary>
        /// Passes the opposite of the current _confidentialite flag.
        /// </summary>
        internal void BasculerConfidentialite() => fenetre.ConfidentialiteAsync(!fenetre._confidentialite);
        internal void Enregistrer() => fenetre.Rec_Click(fenetre, e);
        /// <summary>
        /// The chained assignment flips the field and stores the new value in Preferences in one
        /// step.
        /// </summary>
        internal void BasculerVoix() => Preferences.VideoVoix = fenetre._voix = !fenetre._voix;
        internal void BasculerHalo() => Preferences.VideoHalo = fenetre._halo = !fenetre._halo;
        internal void Redemarrer() => fenetre.RedemarrerAsync();
        internal void CopierMessages() => Copie.VersAsync(fenetre, fenetre._vue.TexteMessages(fenetre._ordinateur.Titre));
    }

    private sealed class ActionMenu
    {
        public Action action;
        internal void Clic(object? a, RoutedEventArgs b) => action();
    }

    private sealed class LancementMenu
    {
        public string programme, arguments;
        public MenuOutils menu;
        internal void Clic(object? a, RoutedEventArgs b)
            => menu.fenetre.LancerChezClientAsync(programme, arguments, true);
    }

    private sealed class HauteurMenu
    {
        public int hauteur;
        public MenuOutils menu;
        internal void Clic(object? a, RoutedEventArgs b)
            => Preferences.VideoHauteur = menu.fenetre._hauteurVideo = hauteur;
    }

    private sealed class SautVue
    {
        public bool horizontal;
        public int sens;
        public FenetreControle fenetre;
        internal void Clic(object? a, RoutedEventArgs b)
            => fenetre.SauterVue(horizontal, sens);
    }

    private sealed class SurvolBouton
    {
        public Button bouton;
        /// <summary>
        /// Opacity is 0.95 while the pointer is over the button and 0.35 after it leaves.
        /// </summary>
        internal void Entree(object? a, PointerEventArgs b) => bouton.Opacity = 0.95;
        internal void Sortie(object? a, PointerEventArgs b) => bouton.Opacity = 0.35;
    }

    private sealed class RechercheBouton
    {
        public Button bouton;
        /// <summary>
        /// Only the first tuple element is compared, by reference, so this method can serve as a
        /// predicate that finds a button's entry in a list.
        /// </summary>
        internal bool Correspond((Button, bool, int) x) => x.Item1 == bouton;
    }

    private sealed class MinuteurBadge
    {
        public Avalonia.Threading.DispatcherTimer minuteBadge;
        public FenetreControle fenetre;
        internal void Tic(object? a, EventArgs b)
        {
            // Start is called after each badge update, so the timer is running once a tick has
            // been handled.
            fenetre.MettreAJourBadge();
            minuteBadge.Start();
        }
        /// <summary>
        /// Stops the timer and unsubscribes from the static AdminChange event, so a closed window
        /// is no longer called by that event.
        /// </summary>
        internal void Fermeture(object? a, EventArgs b)
        {
            minuteBadge.Stop();
            ConnexionTechnicien.AdminChange -= fenetre.BadgeAJour;
        }
    }

    private sealed class MinuteurCode
    {
        public Avalonia.Threading.DispatcherTimer codeGarde;
        internal void Demarrer(object? a, EventArgs b) => codeGarde.Start();
        internal void Arreter(object? a, EventArgs b) => codeGarde.Stop();
    }

    private sealed class LancementBoucles
    {
        public FenetreControle fenetre;
        public CancellationToken jeton;
        /// <summary>
        /// The direct link is set up first. Only after that do the image and input loops start on
        /// the thread pool. Demarrer completes when both loops end, and WhenAll surfaces an error
        /// from either one. BoucleChat is not started here.
        /// </summary>
        public async Task Demarrer()
        {
            await fenetre.EtablirDirectAsync(jeton);
            Task[] taches = [Task.Run(BoucleImages), Task.Run(BoucleEntrees)];
            await Task.WhenAll(taches);
        }
        internal Task BoucleImages()
            => fenetre.BouclerAsync(jeton);
        internal Task BoucleEntrees()
            => fenetre.BoucleEntreesAsync(jeton);
        internal Task BoucleChat()
            => fenetre.BoucleChatAsync(jeton);
    }

    private sealed class ContexteCollage
    {
        /// <summary>
        /// dejaEnvoyes is the count already sent before the current progress object began. total
        /// and chrono give the size and the elapsed time for the bar and rate.
        /// </summary>
        public long dejaEnvoyes;
        public System.Diagnostics.Stopwatch chrono;
        public long total;
        public FenetreControle fenetre;
        public string nom;
    }

    private sealed class ProgresCollage
    {
        public long faits, montre;
        public ContexteCollage contexte;
        internal void Avancer(long n)
        {
            // faits is added to atomically, so calls from several threads all count. Example:
            // dejaEnvoyes 1000, faits 500, n 200 gives env 1700.
            var env = contexte.dejaEnvoyes + System.Threading.Interlocked.Add(ref faits, n);
            var maintenant = contexte.chrono.ElapsedMilliseconds;
            // Throttle: if montre is 300 and the clock reads 400 ms, 100 < 250 and nothing is
            // shown. At 550 ms, a message is posted and montre becomes 550.
            if (maintenant - System.Threading.Interlocked.Read(in montre) >= 250)
            {
                System.Threading.Interlocked.Exchange(ref montre, maintenant);
                var texte = $"collage de {contexte.nom} " +
                            $"{Tailles.Barre(env, contexte.total, 10)} {Tailles.Avance(env, contexte.total, contexte.chrono.Elapsed)}";
                // The text is built before posting, so the closure captures a fixed string. Post
                // runs Alerter on the UI thread because Avancer may be called from a worker
                // thread.
                Dispatcher.UIThread.Post(() => contexte.fenetre.Alerter(texte));
            }
        }
    }
}
