using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ElneRel.Relais;
using ElneRel.Remote;
using Avalonia.VisualTree;
using ElneRel.Tests.Chaine;

namespace ElneRel.Tests.Remote;

/// <summary>La fenêtre d'accueil face au concentrateur du montage (comptes, TLS, annuaire, un PC inscrit),
/// joint par les réglages du poste (<c>support.json</c> vers 127.0.0.1).</summary>
public sealed class AccueilConcentrateurTests : IClassFixture<Montage>
{
    private readonly Montage _m;

    public AccueilConcentrateurTests(Montage montage)
    {
        _m = montage;
        _m.Preparer();
    }

    private static void Cliquer(Button bouton) => AccueilOutils.Cliquer(bouton);

    private static Task<bool> JusquaAsync(Func<bool> condition) => AccueilOutils.JusquaAsync(condition);

    [Fact]
    public async Task Le_refus_du_concentrateur_s_affiche_puis_la_connexion_montre_le_carnet_et_le_renommage_y_arrive()
    {
        ConnexionTechnicien.Deconnecter(); // ce poste reste machine de confiance
        var nouveauNom = "Poste " + Guid.NewGuid().ToString("N")[..6];
        var (refus, qui, pcs, enregistre) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAccueil();
            fenetre.Show();
            await Interface.Attendre();
            var erreur = fenetre.FindControl<TextBlock>("ErreurCompte")!;
            erreur.Text = "";
            fenetre.FindControl<TextBox>("SaisieEmail")!.Text = Montage.Email;
            fenetre.FindControl<TextBox>("SaisieMotDePasse")!.Text = "pas-le-bon";
            fenetre.FindControl<TextBox>("SaisieTotp")!.Text = "123456";
            Cliquer(fenetre.FindControl<Button>("BoutonConnexion")!);
            await JusquaAsync(() => erreur.Text is { Length: > 0 });
            var refus = erreur.Text;

            fenetre.FindControl<TextBox>("SaisieMotDePasse")!.Text = Montage.MotDePasse;
            fenetre.FindControl<TextBox>("SaisieTotp")!.Text = "";
            Cliquer(fenetre.FindControl<Button>("BoutonConnexion")!);
            var liste = fenetre.FindControl<ListBox>("Liste")!;
            await JusquaAsync(() => liste.ItemsSource!.OfType<Ordinateur>().Any(o => o.Client == Montage.Pc));
            var qui = fenetre.FindControl<TextBlock>("TexteQui")!.Text;
            fenetre.FindControl<RadioButton>("OngletOrdinateurs")!.IsChecked = true;
            var pcs = liste.ItemsSource!.OfType<Ordinateur>().Select(o => o.Client).ToList();

            // Renommer le PC depuis sa fiche.
            liste.SelectedItem = liste.ItemsSource!.OfType<Ordinateur>().First(o => o.Client == Montage.Pc);
            await Interface.Attendre();
            fenetre.FindControl<TextBox>("ProprieteNom")!.Text = nouveauNom;
            Cliquer(fenetre.FindControl<Button>("BoutonEnregistrer")!);
            var enregistre = await JusquaAsync(() => fenetre.FindControl<TextBlock>("TitreChoix")!.Text == nouveauNom);
            fenetre.Close();
            return (refus, qui, pcs, enregistre);
        });

        Assert.Contains("identifiant, mot de passe ou code incorrect", refus);
        Assert.Equal("Tech Chaine", qui);
        Assert.Contains(Montage.Pc, pcs);
        Assert.True(enregistre);
        // Le concentrateur a retenu le nom.
        var fiches = await LiaisonConsole.AnnuaireAsync("127.0.0.1", ConnexionTechnicien.Port, _m.Arret.Token);
        Assert.Equal(nouveauNom, fiches.Single(f => f.Pc == Montage.Pc).Nom);
    }

    [Fact]
    public async Task Sans_code_la_session_limitee_se_propose_et_le_menu_du_compte_la_ferme()
    {
        // Un poste qui n'est pas machine de confiance pour ce compte : le code est demandé.
        ConnexionTechnicien.Deconnecter();
        var confiance = Path.Combine(ModeSupport.DossierDonnees, "machines-confiance.json");
        File.Move(confiance, confiance + ".essai", true);
        try
        {
            var (codeDemande, resteAuCompte, limitee, bandeau, carnet, etat, entrees, deconnecte) = await Interface.SurLeFilAsync(async () =>
            {
                var fenetre = new FenetreAccueil();
                fenetre.Show();
                await Interface.Attendre();
                fenetre.FindControl<TextBox>("SaisieEmail")!.Text = Montage.Email;
                var codeDemande = fenetre.FindControl<Control>("PanneauCodeTotp")!.IsVisible;
                fenetre.FindControl<TextBox>("SaisieMotDePasse")!.Text = Montage.MotDePasse;
                fenetre.FindControl<TextBox>("SaisieTotp")!.Text = "";
                var connexion = fenetre.FindControl<Button>("BoutonConnexion")!;

                // Sans code : la question ; « Saisir le code » laisse le formulaire.
                Cliquer(connexion);
                Cliquer(await AccueilOutils.BoutonBoiteAsync(fenetre, "Saisir le code"));
                await Task.Delay(300);
                var resteAuCompte = fenetre.FindControl<Control>("PageCompte")!.IsVisible && ConnexionTechnicien.Technicien is null;

                // « Connexion limitée » : la session de support par ID et code, sans carnet.
                Cliquer(connexion);
                Cliquer(await AccueilOutils.BoutonBoiteAsync(fenetre, "Connexion limitée"));
                await JusquaAsync(() => fenetre.FindControl<Control>("EnTete")!.IsVisible);
                var limitee = ConnexionTechnicien.SessionLimiteeActive;
                var bandeau = fenetre.FindControl<Control>("BandeauLimite")!.IsVisible;
                var carnet = fenetre.FindControl<Control>("OngletOrdinateurs")!.IsVisible;
                var etat = fenetre.FindControl<TextBlock>("TexteEtat")!.Text;

                // Le menu du compte d'une session limitée : seulement la déconnexion, qui ramène au formulaire.
                var compte = fenetre.FindControl<Button>("BoutonCompte")!;
                Cliquer(compte);
                await Interface.Attendre();
                var entrees = AccueilOutils.Menu(compte).Select(i => i.Header as string).ToList();
                AccueilOutils.Choisir(compte, "Se déconnecter");
                var deconnecte = await JusquaAsync(() => fenetre.FindControl<Control>("PageCompte")!.IsVisible);
                fenetre.Close();
                return (codeDemande, resteAuCompte, limitee, bandeau, carnet, etat, entrees, deconnecte);
            });
            Assert.True(codeDemande);
            Assert.True(resteAuCompte);
            Assert.True(limitee);
            Assert.True(bandeau);
            Assert.False(carnet);
            Assert.Equal("connecté : Tech Chaine (support par ID et code)", etat);
            Assert.Equal(["Se déconnecter"], entrees);
            Assert.True(deconnecte);
            Assert.Null(ConnexionTechnicien.Technicien);
        }
        finally
        {
            File.Move(confiance + ".essai", confiance, true);
            ConnexionTechnicien.Deconnecter();
            await _m.SessionAsync();
        }
    }

    [Fact]
    public async Task Connecte_la_licence_les_reglages_l_aide_et_le_menu_du_compte_repondent()
    {
        await _m.SessionAsync();
        var maison = Environment.GetEnvironmentVariable("HOME");
        var dossier = Directory.CreateTempSubdirectory("elnerel-maison-").FullName;
        var autostart = Path.Combine(dossier, ".config", "autostart", "elnerel-remote.desktop");
        Environment.SetEnvironmentVariable("HOME", dossier);
        try
        {
            var r = await Interface.SurLeFilAsync(async () =>
            {
                var fenetre = new FenetreAccueil();
                fenetre.Show();
                await JusquaAsync(() => fenetre.FindControl<Control>("EnTete")!.IsVisible);

                // Licence : ce que le serveur dit du compte, et le compte des PC du carnet.
                fenetre.FindControl<RadioButton>("OngletLicence")!.IsChecked = true;
                var licence = fenetre.FindControl<SelectableTextBlock>("TexteLicence")!;
                await JusquaAsync(() => licence.Text?.Contains("Ordinateurs dans le carnet") == true);
                var texteLicence = licence.Text;

                // Réglages : le lancement à l'ouverture de session (fichier autostart), la zone de notification,
                // les licences des composants.
                fenetre.FindControl<RadioButton>("OngletReglages")!.IsChecked = true;
                var reglages = fenetre.FindControl<Control>("PageReglages")!.IsVisible;
                var demarrage = fenetre.FindControl<CheckBox>("CaseDemarrage")!;
                demarrage.IsChecked = true;
                Cliquer(demarrage);
                var lance = File.Exists(autostart) && File.ReadAllText(autostart).Contains("Exec=");
                demarrage.IsChecked = false;
                Cliquer(demarrage);
                var retire = !File.Exists(autostart);
                var zone = fenetre.FindControl<CheckBox>("CaseZone")!;
                zone.IsChecked = true;
                Cliquer(zone);
                var zoneRetenue = Preferences.ZoneNotification;
                zone.IsChecked = false;
                Cliquer(zone);
                Cliquer(fenetre.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Licences des composants"));
                await Interface.Attendre();
                var licences = Interface.Ouverte<FenetreLicences>("_ouverte");
                var licencesOuvertes = licences.IsVisible;
                licences.Close();

                // Être aidé : le panneau d'aide de ce poste dans l'onglet.
                fenetre.FindControl<RadioButton>("OngletAide")!.IsChecked = true;
                var hote = fenetre.FindControl<ContentControl>("HoteAide")!;
                var aide = hote.IsVisible && hote.Content is PanneauAide;

                // Le menu du compte : « Changer mon nom » passe par le serveur.
                var compte = fenetre.FindControl<Button>("BoutonCompte")!;
                Cliquer(compte);
                await Interface.Attendre();
                var entrees = AccueilOutils.Menu(compte).Select(i => i.Header as string).ToList();
                AccueilOutils.Choisir(compte, "Changer mon nom");
                var ok = await AccueilOutils.BoutonBoiteAsync(fenetre, "OK");
                var saisie = ok.GetVisualAncestors().OfType<StackPanel>().First().GetVisualDescendants().OfType<TextBox>().Single();
                var nomAvant = saisie.Text;
                saisie.Text = "Tech Accueil";
                Cliquer(ok);
                var qui = fenetre.FindControl<TextBlock>("TexteQui")!;
                await JusquaAsync(() => qui.Text == "Tech Accueil");
                var nom = qui.Text;
                fenetre.Close();
                return (texteLicence, reglages, lance, retire, zoneRetenue, licencesOuvertes, aide, entrees, nomAvant, nom);
            });
            Assert.Contains(Montage.Email, r.texteLicence);
            Assert.Contains("Ordinateurs dans le carnet : 1 (1 en ligne)", r.texteLicence);
            Assert.True(r.reglages);
            Assert.True(r.lance);
            Assert.True(r.retire);
            Assert.True(r.zoneRetenue);
            Assert.False(Preferences.ZoneNotification);
            Assert.True(r.licencesOuvertes);
            Assert.True(r.aide);
            Assert.Equal(["Administration (web)", "Changer mon nom", "Changer ma photo", "Application Android (code QR)", "Se déconnecter"], r.entrees);
            Assert.Equal("Tech Chaine", r.nomAvant);
            Assert.Equal("Tech Accueil", r.nom);
            Assert.Equal("Tech Accueil", ConnexionTechnicien.Technicien);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", maison);
            Directory.Delete(dossier, true);
            await ConnexionTechnicien.RenommerAsync("Tech Chaine", _m.Arret.Token);
        }
    }

    [Fact]
    public async Task Demander_un_compte_depuis_la_connexion_arrive_au_portail()
    {
        var email = "demande-" + Guid.NewGuid().ToString("N")[..6] + "@chaine.fr";
        var (repris, message, fermee) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAccueil();
            fenetre.Show();
            await Interface.Attendre();
            fenetre.FindControl<TextBox>("SaisieEmail")!.Text = email;
            Cliquer(fenetre.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Demander un compte"));
            await JusquaAsync(() => fenetre.OwnedWindows.OfType<FenetreDemandeCompte>().Any());
            var demande = fenetre.OwnedWindows.OfType<FenetreDemandeCompte>().Single();
            await Interface.Attendre();
            // Les champs de la fenêtre, et la clé TOTP affichée, comme l'application d'authentification la lirait.
            T Champ<T>(string nom) => (T)typeof(FenetreDemandeCompte).GetField(nom, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(demande)!;
            var repris = Champ<TextBox>("_email").Text;
            Champ<TextBox>("_nom").Text = "Demandeur Essai";
            Champ<TextBox>("_entreprise").Text = "Atelier";
            Champ<TextBox>("_motDePasse").Text = "motdepasse-demande";
            Champ<TextBox>("_confirmation").Text = "motdepasse-demande";
            var cle = Champ<SelectableTextBlock>("_cle").Text!["Clé : ".Length..];
            Champ<TextBox>("_code").Text = Comptes.Code(Comptes.DeBase32(cle), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            await Interface.Attendre();
            var fermee = false;
            demande.Closed += (_, _) => fermee = true;
            Cliquer(demande.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Envoyer la demande"));
            var erreur = demande.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Classes.Contains("Erreur"));
            await JusquaAsync(() => erreur.Text is { Length: > 0 } || demande.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "OK"));
            Assert.True(string.IsNullOrEmpty(erreur.Text), erreur.Text);
            var ok = await AccueilOutils.BoutonBoiteAsync(demande, "OK");
            var message = ok.GetVisualAncestors().OfType<StackPanel>().Skip(1).First().GetLogicalDescendants().OfType<TextBlock>()
                .Select(t => t.Text).FirstOrDefault(t => t?.Length > 0);
            Cliquer(ok);
            await JusquaAsync(() => fermee);
            fenetre.Close();
            return (repris, message, fermee);
        });
        Assert.Equal(email, repris);
        Assert.True(fermee);
        Assert.False(string.IsNullOrEmpty(message));
        var demandes = await Chaine.Chaine.DemanderAsync(new Requete { Op = "jeton", Texte = _m.Portail }, new Requete { Op = "demandes" }, _m.Arret.Token);
        Assert.True(demandes.Ok, demandes.Erreur);
        Assert.Contains(email, demandes.SortieStandard);
    }

    [Fact]
    public async Task Par_id_et_code_le_refus_du_pc_s_affiche_et_le_bon_code_ouvre_la_fenetre_de_controle()
    {
        await _m.SessionAsync();
        var faux = AssistancePonctuelle.Code == "000000" ? "111111" : "000000";
        try
        {
            var (refus, ouvertes, fermee) = await Interface.SurLeFilAsync(async () =>
            {
                var fenetre = new FenetreAccueil();
                fenetre.Show();
                await JusquaAsync(() => fenetre.FindControl<Control>("EnTete")!.IsVisible);
                var erreur = fenetre.FindControl<TextBlock>("ErreurControle")!;
                fenetre.FindControl<TextBox>("SaisieId")!.Text = AssistancePonctuelle.Lisible(_m.IdPc);
                fenetre.FindControl<TextBox>("SaisieCode")!.Text = faux;
                Cliquer(fenetre.FindControl<Button>("BoutonControler")!);
                await JusquaAsync(() => erreur.Text is { Length: > 0 });
                var refus = erreur.Text;

                // Le code que ce PC affiche : la fenêtre de contrôle s'ouvre sur lui, par son ID.
                fenetre.FindControl<TextBox>("SaisieCode")!.Text = AssistancePonctuelle.Lisible(AssistancePonctuelle.Code);
                Cliquer(fenetre.FindControl<Button>("BoutonControler")!);
                await JusquaAsync(() => FenetreControle.SessionsParId().Count > 0);
                var ouvertes = FenetreControle.SessionsParId().Select(o => o.Client).ToList();
                var controle = ((System.Collections.IDictionary)typeof(FenetreControle)
                    .GetField("Ouvertes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!)
                    .Values.OfType<Window>().ToList();
                foreach (var f in controle) f.Close();
                var fermee = await JusquaAsync(() => !FenetreControle.SessionOuverte);
                fenetre.Close();
                return (refus, ouvertes, fermee);
            });
            Assert.Contains("code faux", refus);
            Assert.Equal([_m.IdPc], ouvertes);
            Assert.True(fermee);
        }
        finally
        {
            AssistancePonctuelle.OublierCode(_m.IdPc);
        }
    }
}
