using System.ComponentModel;
using ElneRel.Relais;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>Les modèles de vue de 001 : accord, aide, carnet, carte d'accord, fin de connexion, demande de compte, accès.</summary>
public sealed class ModelesVueTests
{
    private static List<string> Suivre(INotifyPropertyChanged vue)
    {
        var dits = new List<string>();
        vue.PropertyChanged += (_, e) => dits.Add(e.PropertyName!);
        return dits;
    }

    [Fact]
    public void L_accord_compte_a_rebours_puis_rend_sans_reponse_une_seule_fois()
    {
        var maintenant = new DateTime(2026, 5, 2, 10, 0, 0, DateTimeKind.Utc);
        var vue = new AccordVue("Paul", TimeSpan.FromSeconds(10), true, () => maintenant);
        var dits = Suivre(vue);
        var termine = 0;
        vue.Termine += () => termine++;

        maintenant = maintenant.AddSeconds(2.5);
        vue.Avancer();
        Assert.Equal("dans 8 s", vue.Reste);
        Assert.Equal(0.75, vue.Barre, 3);
        Assert.Contains(nameof(AccordVue.Reste), dits);

        maintenant = maintenant.AddSeconds(8);
        vue.Avancer();
        vue.Accepter();
        Assert.Equal(ChoixAccord.SansReponse, vue.Reponse.Result.Choix);
        Assert.Equal(1, termine);
    }

    [Fact]
    public void Pas_maintenant_en_minutes_refuse_ce_qui_n_est_pas_une_duree_et_borne_a_un_jour()
    {
        var vue = new AccordVue("", TimeSpan.FromSeconds(10), false, () => DateTime.UtcNow);
        Assert.Equal("Un technicien", vue.Technicien);
        Assert.False(vue.PasMaintenantEnMinutes("abc"));
        Assert.False(vue.PasMaintenantEnMinutes("0"));
        Assert.False(vue.Fini);
        Assert.True(vue.PasMaintenantEnMinutes("5000"));
        Assert.Equal(new ReponseAccord(ChoixAccord.PasMaintenant, TimeSpan.FromMinutes(1440)), vue.Reponse.Result);
        Assert.Equal("24 h", AccordVue.Duree(vue.Reponse.Result.Duree));
    }

    [Fact]
    public void L_aide_regroupe_une_action_repetee_dans_la_demi_heure_tant_qu_elle_est_affichee()
    {
        var locale = new DateTime(2026, 5, 2, 14, 0, 0);
        var vue = new AideVue(() => locale.ToUniversalTime(), () => locale);
        string? Phrase(string t) => t.Length == 0 ? null : t;

        Assert.Equal(1, vue.Action("clic", Phrase, _ => true)!.Fois);
        locale = locale.AddMinutes(10);
        var deuxieme = vue.Action("clic", Phrase, _ => true)!;
        Assert.Equal(2, deuxieme.Fois);
        Assert.Equal("13:50  clic  ×2 (dernière fois 14:10)", deuxieme.Recompte("13:50"));
        Assert.Equal(1, vue.Action("clic", Phrase, _ => false)!.Fois);
        locale = locale.AddMinutes(31);
        Assert.Equal(1, vue.Action("clic", Phrase, _ => true)!.Fois);
        Assert.Null(vue.Action("", Phrase, _ => true));
        Assert.Equal("09:12", vue.Action("09:12  clic", Phrase, _ => true)!.Heure);
    }

    [Fact]
    public void L_aide_ecrit_le_code_lisible_et_le_destinataire_de_l_envoi()
    {
        Assert.StartsWith("Le code 693 148 392 318 511 reste valable", AideVue.LigneGarde("693148392318511", "", null, TimeSpan.FromMinutes(30)));
        var vue = new AideVue(() => DateTime.UtcNow, () => DateTime.Now);
        Assert.Equal("Envoyer l'ID et le code au technicien de Valtavio",
            vue.LibelleEnvoi("Accès sans code : techniciens autorisés de Valtavio.", "123")!.Texte);
        Assert.Equal("Envoyer l'ID et le code au technicien ElneRel", vue.LibelleEnvoi("Accès seulement avec ce code.", "123")!.Texte);
        vue.EnvoiEchoue(new OperationCanceledException(), "123");
        Assert.Equal("Pas envoyé : le serveur ne répond pas", vue.LibelleEnvoi("", "123")!.Texte);
        Assert.StartsWith("Envoyer", vue.LibelleEnvoi("", "456")!.Texte);
        Assert.Equal("Un technicien (Valtavio)", AideVue.NomService(" ", "Valtavio"));
        Assert.Equal("Avertissement avant connexion : 30 s, refusée sans réponse", AideVue.LibelleAccord(new ReglageAccord(true, 30, 0, true)));
    }

    [Fact]
    public void Le_carnet_range_par_dossier_cherche_et_ne_refait_pas_une_liste_inchangee()
    {
        var vue = new AccueilVue();
        var a = new PcCarnet("a") { Nom = "Accueil", Dossier = "Mairie" };
        var b = new PcCarnet("b") { Nom = "Compta", Dossier = null, Notes = "imprimante" };
        var c = new PcCarnet("c") { Nom = "Bureau", Dossier = "Mairie" };

        var liste = vue.Ranger([a, b, c], null)!;
        Assert.Equal([new AccueilVue.Entete("Mairie", 2, false), a, c, new AccueilVue.Entete("Sans dossier", 1, false), b], liste);
        Assert.Null(vue.Ranger([a, b, c], null));

        vue.Basculer("Mairie");
        Assert.Equal([new AccueilVue.Entete("Mairie", 2, true), new AccueilVue.Entete("Sans dossier", 1, false), b], vue.Ranger([a, b, c], ""));
        Assert.Equal([new AccueilVue.Entete("Sans dossier", 1, false), b], vue.Ranger([a, b, c], "IMPRIM"));
        Assert.Equal(("123456789", "123456"), AccueilVue.IdEtCode("123 456 789 - 123 456"));
        Assert.Null(AccueilVue.IdEtCode("123 456"));
    }

    [Fact]
    public void Le_pc_du_carnet_dit_son_etat_et_previent_de_ses_changements()
    {
        var pc = new PcCarnet("POSTE1~x") { Id = "123456789" };
        var dits = Suivre(pc);
        pc.Connecte = true;
        Assert.Contains(nameof(PcCarnet.Detail), dits);
        Assert.Equal("en ligne · POSTE1", pc.Detail);
        Assert.Equal(" · ID 123 456 789", pc.IdDiscret);
        var parId = new PcCarnet("123456789") { ParId = true, EnAttente = true };
        Assert.Equal("ID 123 456 789 · l'administrateur du PC décide", parId.Detail);
    }

    [Fact]
    public void La_carte_d_accord_decompte_sans_passer_sous_zero_et_lit_les_refus()
    {
        var maintenant = DateTime.UtcNow;
        var carte = new CarteAccordVue(() => maintenant);
        carte.Recevoir(TimeSpan.FromSeconds(20), nouvelle: true);
        maintenant = maintenant.AddSeconds(5);
        Assert.Equal(TimeSpan.FromSeconds(15), carte.Reste);
        Assert.Equal(0.75, carte.Barre, 3);
        Assert.Equal("connexion dans 15 s", carte.TexteReste);
        maintenant = maintenant.AddSeconds(60);
        Assert.Equal(TimeSpan.Zero, carte.Reste);
        Assert.Equal(TimeSpan.Zero, TextesAccord.Restant(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)));

        Assert.Equal(("Refusé par la personne", "texte inattendu"), carte.Refuser("texte inattendu"));
        Assert.True(carte.Refus);
        var (titre, detail) = carte.Refuser("La personne utilise ce PC jusqu'à 15 h");
        Assert.Equal("La personne utilise ce PC jusqu'à 15 h", titre);
        Assert.StartsWith("La personne a demandé", detail);
    }

    [Fact]
    public void La_fin_de_connexion_se_lit_dans_le_message_du_relais_et_le_journal_ecarte_les_repetitions()
    {
        Assert.Equal(ControleVue.Fin.Bloquee, ControleVue.LireFin("x : connexions bloquees par la personne devant le PC jusqu'a 15:30"));
        var annonce = ControleVue.Annoncer("connexions bloquees par la personne devant le PC jusqu'a 15:30", parId: true)!;
        Assert.Equal("connexions bloquées par la personne devant le PC jusqu'à 15:30", annonce.Etat);
        Assert.Contains("demandez-lui l'ID", ControleVue.Annoncer("session terminee par la personne devant le PC", parId: true)!.Message);
        Assert.Null(ControleVue.Annoncer("coupure réseau", false));

        var vue = new ControleVue(() => new DateTime(2026, 5, 2, 9, 0, 0), () => DateTime.UtcNow);
        vue.Garder("a");
        vue.Garder("a");
        vue.Garder("transfert ░░░");
        vue.Garder(" ");
        Assert.Equal(["09:00:00  a"], vue.Messages);
        for (var i = 0; i < ControleVue.MessagesMax + 5; i++) vue.Garder("m" + i);
        Assert.Equal(ControleVue.MessagesMax, vue.Messages.Count);
        Assert.Equal((1d, 0d), ControleVue.Position(300, -4, 200, 100));
    }

    [Fact]
    public async Task La_demande_de_compte_refuse_deux_mots_de_passe_differents_et_garde_l_erreur_de_l_envoi()
    {
        var envois = 0;
        var vue = new DemandeCompteVue("", "SECRET", (d, _) =>
        {
            envois++;
            return d.Code == "000000" ? throw new InvalidOperationException("code faux") : Task.FromResult("demande envoyée");
        });
        var dits = Suivre(vue);
        vue.Email = "a@b.fr";
        Assert.Contains(nameof(DemandeCompteVue.LienTotp), dits);
        Assert.Contains("secret=SECRET", vue.LienTotp);

        vue.MotDePasse = "un";
        vue.Confirmation = "deux";
        Assert.Null(await vue.EnvoyerAsync());
        Assert.Equal(DemandeCompteVue.MessageDifferents, vue.Erreur);
        Assert.Equal(0, envois);

        vue.Confirmation = "un";
        vue.Code = "000000";
        Assert.Null(await vue.EnvoyerAsync());
        Assert.Equal("code faux", vue.Erreur);
        Assert.Equal("", vue.Code);
        Assert.False(vue.Envoi);

        vue.Code = "123456";
        Assert.Equal("demande envoyée", await vue.EnvoyerAsync());
        Assert.Equal("", vue.Erreur);
    }

    [Fact]
    public async Task Les_acces_se_classent_et_une_reponse_illisible_se_dit_sans_vider_la_liste()
    {
        var json = """
            {"fiche":"f1","entreprise":"Valtavio","machine":"POSTE1",
             "comptes":[{"login":"b@x","nom":"Bob","controler":false,"raison":"acces","acces":[{"pc":"f1"},{"dossier":"Mairie"}]},
                        {"login":"a@x","nom":"Alice","controler":true,"raison":"admin","acces":[]}],
             "seances":[{"technicien":"Bob","quand":"2026-05-02T08:00:00Z","duree":3725,"parCode":true}]}
            """;
        var reponse = json;
        var vue = new AccesVue("POSTE1", _ => Task.FromResult(reponse));
        await vue.ChargerAsync();
        Assert.True(vue.Charge);
        Assert.Equal(["Alice", "Bob"], vue.Comptes.Select(c => c.Nom));
        Assert.Equal("administrateur de l'entreprise", vue.Comptes[0].Raison);
        Assert.Equal("ce PC, dossier Mairie", vue.Comptes[1].Raison);
        Assert.Equal("1 h 02", vue.Seances[0].Duree);
        Assert.Equal("b@x", vue.Seances[0].Login);
        Assert.Equal("Entreprise Valtavio · PC POSTE1", vue.SousTitre);

        reponse = "{pas du json";
        await vue.ChargerAsync();
        Assert.StartsWith("Indisponible : ", vue.Etat);
        Assert.Equal(2, vue.Comptes.Count);
    }
}
