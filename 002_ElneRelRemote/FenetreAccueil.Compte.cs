/*
 * Drives the account side of the home window: the cached company logo, sign-in and sign-out, which
 * tabs and pages are visible, the restricted support-session countdown, the address-book list and
 * its detail pane, and alerts when a computer that refused access can be reached again.
 * AfficherQui is the central switch: sign-in changes, tab changes and the help-without-account
 * buttons all end by calling it, and it recomputes every page, tab and banner from the technician
 * state and the checked tab. Ouvrir starts help, settings, timers and update checks when the
 * window opens. Fermeture stops those timers and removes the update subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElneRel.Protocole;
using ElneRel.Relais;
using ElneRel.Remote.Modeles;
using Avalonia.Threading;
using static ElneRel.Relais.Comptes;

namespace ElneRel.Remote
{
    public partial class FenetreAccueil : Window
    {
        private void AfficherLogo()
        {
            // The cache read matches a three-part tuple and only uses the bytes. If the bytes fail
            // to decode as an image, image stays null and the default logo is shown instead.
            Bitmap? image = null;
            if (_cacheLogo.Lire() is (byte[] octets, _, _))
            {
                try { image = new Bitmap(new MemoryStream(octets)); }
                catch (Exception) { image = null; }
            }
            (LogoEntreprise.Source as IDisposable)?.Dispose();
            // The previous source was disposed on the line above, before it is replaced.
            LogoEntreprise.Source = image;
            // Exactly one of the company logo card and the default logo is visible at a time.
            CarteLogo.IsVisible = image != null;
            Logo3ctec.IsVisible = image == null;
        }

        private async Task MettreAJourLogoAsync()
        {
            // The refresh is capped at 20 seconds. AfficherLogo then rereads the cache, so the
            // window shows whatever the refresh stored.
            using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await ConnexionTechnicien.MettreAJourLogoAsync(_cacheLogo, delai.Token);
            AfficherLogo();
        }

        /// <summary>Compte à rebours de la session de support bloquée.</summary>
        private void SuivreLimite()
        {
            // If there is no restricted session, or its end time is unknown, the countdown timer
            // stops and the banner hides.
            if (!(ConnexionTechnicien.SessionLimiteeActive
                  && ConnexionTechnicien.FinSessionLimitee is { } fin))
            {
                _minuteurLimite.Stop();
                BandeauLimite.IsVisible = false;
                return;
            }
            // Negative time is clamped to zero, so an overdue session reads 0 h 00 min. Hours are
            // truncated: 2 h 05 min 30 s left gives "Fin dans 2 h 05 min".
            var reste = fin - DateTime.UtcNow;
            if (reste < TimeSpan.Zero) reste = TimeSpan.Zero;
            BandeauLimite.IsVisible = true;
            TexteLimite.Text = $"Fin dans {(int)reste.TotalHours} h {reste.Minutes:00} min sans activité " +
                               "(écran piloté, fichiers ou chat). Toute activité remet 8 h.";

            // Avertissement : une fois à l'approche de la fin, relancé quand le délai repart.
            if (reste <= SessionLimitee.Avertissement && !_limiteAvertie)
            {
                // The flag limits the warning to one toast per approach. Minutes are rounded up
                // with a floor of 1: 30 s left gives Ceiling(0.5) = 1, and 0 s left also shows "1
                // min".
                _limiteAvertie = true;
                Toast("Session de support bientôt terminée",
                    $"Fin dans {Math.Max(1, (int)Math.Ceiling(reste.TotalMinutes))} min sans activité");
            }
            else if (reste > SessionLimitee.Avertissement)
            {
                // The warning is re-armed only once the remaining time climbs back above the
                // threshold, which happens when activity pushes the deadline out again.
                _limiteAvertie = false;
            }
        }

        private void Ouvrir()
        {
            Aide.Demarrer(null);
            DemarrerAide();
            Aide.Surveiller();
            // The message is only written when no server is configured. The email field is still
            // prefilled with the last address used.
            if (!ConnexionTechnicien.Configuree)
                ErreurCompte.Text = "Aucun serveur configuré (support.json).";
            SaisieEmail.Text = ConnexionTechnicien.DernierEmail ?? "";
            AfficherLogo();
            ChargerReglages();
            PoserSeparateurCarnet();
            SuivreContactsId();
            AfficherQui();
            // When a technician is already signed in, the list refresh and the admin check run
            // without being awaited, so opening the window is not held up by the network.
            if (ConnexionTechnicien.Technicien != null)
            {
                _ = RafraichirAsync();
                _ = AfficherAdministrationAsync();
            }
            _sondage.Start();
            // Update checks run three ways: through the change event, on each tick of the version
            // timer, and once immediately. Focus then goes to the password when an email is
            // already filled, otherwise to the email.
            MiseAJourFond.Change += ProposerSiPrete;
            _versions.Tick += async (_, _) => await MiseAJourFond.VerifierAsync();
            _versions.Start();
            _ = MiseAJourFond.VerifierAsync();
            (SaisieEmail.Text.Length > 0 ? SaisieMotDePasse : SaisieEmail).Focus();

            // Juste après une mise à jour : l'utilisateur sait que ça a fonctionné.
            if (Environment.GetCommandLineArgs().Contains("--apres-mise-a-jour"))
                Toast("Mise à jour terminée", $"ElneRel Remote {ElneRel.Relais.Identite.Libelle}");
        }

        /// <summary>Montre les fichiers en cours, présent sur toutes les pages.</summary>
        private void SuivreTransferts()
        {
            // With no active transfer the button hides and the method returns, leaving the last
            // progress values untouched.
            int actifs = FenetreFichiers.TransfertsActifs;
            BoutonTransferts.IsVisible = actifs > 0;
            if (actifs <= 0) return;
            double pourcent = FenetreFichiers.Progression();
            ProgressionTransferts.Value = pourcent;
            // Progression is a fraction and is shown truncated as a percentage. For example, 2
            // transfers at 0.456 read "2 transferts · 45 %". A single transfer drops the plural
            // "s".
            TexteTransferts.Text = $"{actifs} transfert{(actifs > 1 ? "s" : "")} · {(int)(pourcent * 100)} %";
            ToolTip.SetTip(BoutonTransferts,
                FenetreFichiers.Resume() + " Ouvrir la fenêtre Fichiers.");
        }

        private void Transferts_Click(object? sender, RoutedEventArgs e) => FenetreFichiers.Montrer();

        private void Fermeture()
        {
            // The timers stop and the handler is removed, so update notifications no longer reach
            // this window after it closes.
            _sondage.Stop();
            _versions.Stop();
            MiseAJourFond.Change -= ProposerSiPrete;
            Aide.Arreter();
            // A short session signs out on close and does not keep the identity. Other sessions
            // stay signed in.
            if (ConnexionTechnicien.SessionCourte)
                ConnexionTechnicien.Deconnecter(conserverIdentite: false);
        }

        public void MontrerAide()
        {
            Restaurer();
            // The help tab is only checked when it is visible. AfficherQui hides it during a
            // restricted session.
            if (OngletAide.IsVisible) OngletAide.IsChecked = true;
        }

        public void Restaurer()
        {
            // A closed window is not shown again. Instead the application is asked to show the
            // home window, which only happens under a classic desktop lifetime.
            if (_fermee)
            {
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime horloge)
                    App.MontrerAccueil(horloge);
                return;
            }
            Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        private void Ranger()
        {
            // The empty-list text depends on the full list of computers, not on the
            // search-filtered rows.
            TexteVide.IsVisible = _ordinateurs.Count == 0;
            // A null result from the view means there is nothing to redraw, and the current rows
            // are kept.
            IReadOnlyList<object>? lignes = _vue.Ranger(_ordinateurs, Recherche.Text);
            if (lignes is null) return;

            // The choice is captured before the rows are rebuilt. It is reselected only if the
            // same object is still among the new rows.
            Ordinateur? choix = _choix;
            _lignes.Clear();
            foreach (object ligne in lignes)
                _lignes.Add(ligne is AccueilVue.Entete e
                    ? new EnTeteDossier(e.Nom, e.Nombre, e.Replie)
                    : ligne);
            if (choix is not null && _lignes.Contains(choix)) Liste.SelectedItem = choix;
        }


        private void Recherche_Change(object? sender, TextChangedEventArgs e) => Ranger();

        private void AfficherDetail(Ordinateur o)
        {
            DetailChoix.Text = o.Detail;
            // The ID line is filled only for entries not reached by ID that have an Id, and it
            // uses the readable format.
            IdChoix.Text = o.ParId || o.Id is not { } code ? "" : "ID " + AssistancePonctuelle.Lisible(code);
            // The access-consent rows are shown only to an administrator, and only for entries not
            // reached by ID.
            LigneAccord.IsVisible = LigneSansReponsePc.IsVisible =
                _administrateur && !o.ParId;
            // A missing or unreadable stored setting falls back to the default.
            ReglageAccord reglage = ReglageAccord.Lire(o.Accord) ?? ReglageAccord.Defaut;
            // _accordAffiche is true only while these controls are being set from the stored
            // setting.
            _accordAffiche = true;
            // Only an explicit false for refusing without an answer selects index 0. Both null and
            // true select index 1.
            SansReponsePc.SelectedIndex = reglage.RefuserSansReponse != false ? 1 : 0;
            CaseAccordPc.IsChecked = reglage.Actif;
            ChoixDuree.Remplir(DureeAccordPc, reglage.Secondes);
            DureeAccordPc.IsEnabled = reglage.Actif;
            _accordAffiche = false;
        }

        private void AgrandirHistorique_Click(object? sender, RoutedEventArgs e)
        {
            // The history window needs a selection and receives the interventions already loaded
            // for it.
            if (_choix is { } o)
                new FenetreHistorique(o.Titre, _interventionsChoix).Show(this);
        }

        /// <summary>La liste du carnet et sa fiche se partagent la
        /// largeur ; la poignée les sépare.</summary>
        private void PoserPoigneeCarnet()
        {
            // The first callback receives the list and detail widths and stores their ratio: 600
            // and 400 give 0.667. If either width is zero the ratio is not stored, which avoids
            // dividing by zero.
            Poignee poignee = new(true,
                (liste, fiche) =>
                {
                    if (liste > 0 && fiche > 0)
                    {
                        Preferences.DetailCarnet = fiche / liste;
                        PoserSeparateurCarnet();
                    }
                },
                () =>
                {
                    // Resetting stores 0, which PoserSeparateurCarnet treats as out of range and
                    // replaces with the 2/3 default.
                    Preferences.DetailCarnet = 0;
                    PoserSeparateurCarnet();
                });
            // The handle sits in column 1, between the list in column 0 and the detail in column
            // 2.
            Grid.SetColumn(poignee, 1);
            GrilleCarnet.Children.Add(poignee);
        }

        private void PoserSeparateurCarnet()
        {
            double fiche = Preferences.DetailCarnet;
            // A ratio outside 0.1 to 10 (including NaN, since the comparisons fail) falls back to
            // 2/3. A ratio of 1.5 gives the list 40 % and the detail 60 % of the width.
            if (!(fiche > 0.1 && fiche < 10)) fiche = 2.0 / 3;
            GrilleCarnet.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            GrilleCarnet.ColumnDefinitions[2].Width = new GridLength(fiche, GridUnitType.Star);
        }

        private void AfficherQui()
        {
            string? qui = ConnexionTechnicien.Technicien;
            bool connecte = qui is not null;
            // A restricted session only counts while signed in.
            bool limitee = connecte && ConnexionTechnicien.SessionLimiteeActive;
            // Session de support : ni carnet, ni aide, ni licence, ni réglages.
            if (limitee && OngletConnexion.IsChecked != true) OngletConnexion.IsChecked = true;
            RadioButton ongletCarnet = OngletOrdinateurs;
            RadioButton ongletAideLocale = OngletAide;
            OngletLicence.IsVisible = OngletReglages.IsVisible = !limitee;
            ongletAideLocale.IsVisible = ongletCarnet.IsVisible = !limitee;
            BoutonGarderId.IsVisible = !limitee;
            if (limitee)
            {
                BoutonAdminWeb.IsVisible = false;
                SuivreLimite();
                _minuteurLimite.Start();
            }
            else BandeauLimite.IsVisible = false;

            // Signed out, either the account page or the help-only page shows, depending on
            // _aideSansCompte. Signed in, only the page of the checked tab shows.
            PageCompte.IsVisible = !connecte && !_aideSansCompte;
            PageAideSeule.IsVisible = !connecte && _aideSansCompte;
            EnTete.IsVisible = connecte;
            PageConnexion.IsVisible = connecte && OngletConnexion.IsChecked == true;
            PageOrdinateurs.IsVisible = connecte && OngletOrdinateurs.IsChecked == true;
            HoteAide.IsVisible = connecte && OngletAide.IsChecked == true;
            PageLicence.IsVisible = connecte && OngletLicence.IsChecked == true;
            PageReglages.IsVisible = connecte && OngletReglages.IsChecked == true;

            // Le cadre d'aide va dans l'onglet une fois connecté, sinon dans la page d'aide seule.
            ContentControl hote = connecte ? HoteAide : HoteAideSeule;
            // The help panel moves between the two hosts. Both are cleared first because an
            // Avalonia control can have only one parent.
            if (!ReferenceEquals(hote.Content, _panneauAide))
            {
                HoteAide.Content = null;
                HoteAideSeule.Content = null;
                hote.Content = _panneauAide;
            }

            TexteQui.Text = qui ?? "";
            // The initials come from the first letters of the first two words, upper-cased: "jean
            // paul martin" gives "JP", and an empty name gives an empty string.
            TexteInitiales.Text = new string((qui ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Take(2).Select(m => char.ToUpperInvariant(m[0])).ToArray());

            // On sign-out, the lists and the view's stored state are dropped. AjusterCode then
            // re-evaluates whether the one-time code field is needed.
            if (!connecte)
            {
                _ordinateurs.Clear();
                _lignes.Clear();
                _vue.Oublier();
                AjusterCode();
            }
        }

        /// <summary>Confirme le « c'est mon PC » : un poste où l'on vous reconnaîtrait ouvre votre compte.</summary>
        private async Task ConfirmerMaMachineAsync()
        {
            // The flag stops a second dialog from opening while one is already showing. Answering
            // "Non" unchecks the box.
            if (CaseMaMachine.IsChecked != true || _confirmationMaMachine) return;
            _confirmationMaMachine = true;
            try
            {
                if (!await Dialogue.ConfirmerAsync(this,
                        "Confirmez-vous que c'est votre poste habituel. Sur tout autre ordinateur, "
                        + "même occasionnellement, ne cochez pas : quiconque l'utiliserait pourrait "
                        + "se connecter à votre compte sans code pendant 30 jours.",
                        "Oui, c'est mon PC", "Non", Icone.Bouclier, "Ce PC est-il le vôtre ?"))
                    CaseMaMachine.IsChecked = false;
            }
            finally { _confirmationMaMachine = false; }
        }

        private void PreparerReconnexion(string? compte, string? id, string? code)
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // The ID and code are prefilled only when an ID is given. A missing code leaves the
            // code field empty.
            if (id is not null)
            {
                SaisieId.Text = AssistancePonctuelle.Lisible(id);
                SaisieCode.Text = code is null ? "" : AssistancePonctuelle.Lisible(code);
            }
            // If still signed in, the method stops here and the window is only brought forward.
            if (ConnexionTechnicien.Technicien is not null) return;
            // Déconnecté : retour au compte, email prérempli.
            _aideSansCompte = false;
            AfficherQui();
            if (compte is { Length: > 0 }) SaisieEmail.Text = compte;
            ErreurCompte.Text = "Reconnectez-vous : le transfert de fichiers reprendra tout seul, là où il s'est arrêté.";
            SaisieMotDePasse.Focus();
        }

        private void AjusterCode()
        {
            string email = SaisieEmail.Text?.Trim() ?? "";
            // The code panel is shown when the email is empty or the machine is not trusted for
            // that email.
            PanneauCodeTotp.IsVisible = email.Length == 0 || !ConnexionTechnicien.MachineDeConfiance(email);
        }

        private void AideSansCompte_Click(object? sender, RoutedEventArgs e)
        {
            _aideSansCompte = true;
            AfficherQui();
        }

        private void RetourConnexion_Click(object? sender, RoutedEventArgs e)
        {
            _aideSansCompte = false;
            AfficherQui();
        }

        private async void DemanderCompte_Click(object? sender, RoutedEventArgs e)
        {
            await new FenetreDemandeCompte(SaisieEmail.Text?.Trim() ?? "").ShowDialog(this);
        }

        private void Compte_Click(object? sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on each click, so its entries reflect the current admin and
            // restricted state.
            MenuFlyout menu = new() { Placement = PlacementMode.TopEdgeAlignedLeft };
            bool limitee = ConnexionTechnicien.SessionLimiteeActive;
            MenuItem changer = new() { Header = "Changer mon nom" };
            changer.Click += async (_, _) => await ChangerNomAsync();
            MenuItem appliAndroid = new() { Header = "Application Android (code QR)" };
            appliAndroid.Click += async (_, _) => await new FenetreAndroid().ShowDialog(this);
            MenuItem sortir = new() { Header = "Se déconnecter" };
            sortir.Click += async (_, _) =>
            {
                // When confirmation is required, any choice other than stopping cancels the
                // sign-out. Otherwise all transfers are stopped.
                if (RegleTransferts.ConfirmationRequise(FenetreFichiers.TransfertsActifs))
                {
                    if (await Dialogue.TransfertEnCoursAsync(this, FenetreFichiers.Resume(),
                            "Arrêter et se déconnecter", false) != Dialogue.ChoixTransfert.Arreter)
                        return;
                    FenetreFichiers.ArreterTout();
                }
                // Resume data is dropped before signing out. Any warning returned by the sign-out
                // is shown before the window state is reset.
                FenetreFichiers.OublierReprises();
                if (await ConnexionTechnicien.DeconnecterExpliciteAsync() is { } avertissement)
                    await Dialogue.MessageAsync(this, avertissement, Icone.Avertissement, "Déconnexion");
                TexteEtat.Text = "";
                PanneauRecents.IsVisible = false;
                _administrateur = false;
                BoutonAdminWeb.IsVisible = false;
                _panneauAide.MontrerAjoutCarnet(false);
                CadrePhotoMoi.IsVisible = false;
                AfficherQui();
            };
            if (_administrateur)
            {
                MenuItem admin = new() { Header = "Administration (web)" };
                admin.Click += (_, _) => AdminWeb.Ouvrir();
                menu.Items.Add(admin);
            }
            MenuItem photo = new() { Header = "Changer ma photo" };
            photo.Click += async (_, _) =>
                await new FenetrePhoto(CadrePhotoMoi.IsVisible).ShowDialog(this);
            // A restricted session offers only sign-out, plus the administration entry when the
            // admin flag is set.
            if (!limitee)
            {
                menu.Items.Add(changer);
                menu.Items.Add(photo);
                menu.Items.Add(appliAndroid);
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(sortir);
            menu.ShowAt(BoutonCompte);
        }

        private async Task ChangerNomAsync()
        {
            // A cancelled dialog or empty name returns without calling the server.
            if (await Dialogue.TexteAsync(this, "Changer mon nom",
                    "Nom affiché (vu par les clients)",
                    ConnexionTechnicien.Technicien ?? "") is not { Length: > 0 } nom)
                return;
            try
            {
                // The status line shows the name returned by the rename call. Errors are shown in
                // a dialog instead.
                TexteEtat.Text = "nom affiché : " + await ConnexionTechnicien.RenommerAsync(nom, CancellationToken.None);
                AfficherQui();
            }
            catch (Exception ex)
            {
                await Dialogue.MessageAsync(this, "Nom non changé : " + ex.Message, Icone.Info);
            }
        }

        private void Onglet_Change(object? sender, RoutedEventArgs e)
        {
            // Returns while PageConnexion is still null, as can happen while the window is being
            // built.
            if (PageConnexion is null) return;
            AfficherQui();
            if (sender == OngletConnexion && OngletConnexion.IsChecked == true)
                _ = AfficherRecentsAsync(forcer: true);
            if (sender == OngletLicence && OngletLicence.IsChecked == true)
                _ = AfficherLicenceAsync();
        }

        private async Task AfficherAdministrationAsync()
        {
            bool administre = false;
            // In a restricted session the method returns before changing the admin flag or the
            // photo.
            if (ConnexionTechnicien.SessionLimiteeActive) return;
            if (ConnexionTechnicien.Technicien is not null)
            {
                try
                {
                    string reponse = await LiaisonConsole.AdministrerAsync(Hote, Serveur.Port,
                        new Requete { Op = "moi", Format = "json" }, CancellationToken.None);
                    Moi? moi = JsonSerializer.Deserialize<Moi>(reponse);
                    // Either admin or super rights count. Any failure, including bad JSON, leaves
                    // the user as non-admin.
                    administre = moi?.Admin == true || moi?.Super == true;
                } catch (Exception) { }
            }
            _administrateur = administre;
            BoutonAdminWeb.IsVisible = administre;
            // Sa propre photo (hors session bloquée).
            await AfficherMaPhotoAsync();
        }

        /// <summary>Montre sa photo dans le cadre d'en-tête ; masque le cadre
        /// si elle est introuvable.</summary>
        private async Task AfficherMaPhotoAsync()
        {
            // When signed out no photo is read. A missing account name is passed as an empty
            // string.
            byte[]? octets = ConnexionTechnicien.Technicien is null
                ? null : await Photos.LireAsync(ConnexionTechnicien.Compte ?? "");
            try
            {
                // Bytes that fail to decode clear the photo, and the frame is then hidden.
                PhotoMoi.Source = octets is null ? null : new Bitmap(new MemoryStream(octets));
            }
            catch (Exception) { PhotoMoi.Source = null; }
            CadrePhotoMoi.IsVisible = PhotoMoi.Source != null;
        }

        private void AdminWeb_Click(object? sender, RoutedEventArgs e) => AdminWeb.Ouvrir();

        private void Licences_Click(object? sender, RoutedEventArgs e) => FenetreLicences.Montrer(this);
        private void DixClics(Control logo)
        {
            // Ten presses are needed within 4 seconds of the first one. premier starts at
            // MinValue, so the first press always restarts the count.
            DateTime premier = DateTime.MinValue;
            int clics = 0;
            logo.PointerPressed += (_, _) =>
            {
                if ((DateTime.UtcNow - premier).TotalSeconds > 4) clics = 0;
                if (clics == 0) premier = DateTime.UtcNow;
                // The tenth press resets the counter, switches to the connection tab and forces a
                // reload of recent connections.
                if (++clics == 10) { clics = 0; OngletConnexion.IsChecked = true; AfficherRecentsAsync(true); }
            };
        }

        /// <summary>Retient qu'un poste a refusé un accès.</summary>
        public static void NoterRefus(string client) => Refuses[client] = (DateTime.UtcNow, null);

        /// <summary>Prévient quand un poste qui avait refusé l'accès peut de
        /// nouveau être joint.</summary>
        private void Prevenir(string client, string titre, DateTime? occupe, DateTime? libere)
        {
            // Only clients recorded by NoterRefus are followed. A busy time, when given, replaces
            // the stored release value.
            if (!Refuses.TryGetValue(client, out (DateTime dernier, DateTime? libere) note)) return;
            if (occupe is not null)
                Refuses[client] = note = (note.dernier, occupe);
            // RegleAccord.PeutRevenir decides from the refusal time, the stored and new release
            // times, and the current time.
            if (!RegleAccord.PeutRevenir(note.dernier, note.libere, libere, DateTime.UtcNow)) return;
            // Because the notice is sent only by the call that removes the entry, a refusal
            // produces at most one notice.
            if (!Refuses.TryRemove(client, out _)) return;
            Toast(titre, "La personne a débloqué l'assistance : vous pouvez vous connecter");
            TexteEtat.Text = $"{titre} : La personne a débloqué l'assistance : vous pouvez vous connecter";
        }

        private void Liste_DoubleClic(object? sender, TappedEventArgs e)
        {
            // Only an Ordinateur row opens a connection. A folder header selected in the list does
            // nothing.
            if (Liste.SelectedItem is Ordinateur o) OuvrirAsync(o);
        }

        private void ConnecterChoix_Click(object? sender, RoutedEventArgs e)
        {
            if (_choix is Ordinateur o) OuvrirAsync(o);
        }
    }
}
