using ElneRel.Relais;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>Les vues des fenêtres de licences, d'historique, du panneau latéral et de l'installation.</summary>
public sealed class FenetresVuesTests
{
    [Fact]
    public void Les_licences_livrees_se_lisent_par_programme()
    {
        var linux = new LicencesVue(AvisLicences.Lire, "remote-linux", "1.2.3");
        Assert.Null(linux.ErreurLecture);
        Assert.Contains(linux.Composants, c => c.Nom == "Avalonia");
        Assert.Contains(linux.Composants, c => c.Nom == "Tmds.DBus.Protocol");
        Assert.DoesNotContain(linux.Composants, c => c.Nom == "NAudio");
        Assert.Contains(AvisLicences.Lire("remote-windows"), c => c.Nom == "NAudio");
        Assert.Equal(linux.Composants.OrderBy(c => c.Nom, StringComparer.OrdinalIgnoreCase), linux.Composants);
        Assert.All(linux.Composants, c => Assert.NotEqual("", AvisLicences.Texte(c.Licence)));
        Assert.Equal("Version 1.2.3", linux.Version);

        var npgsql = linux.Composants.Single(c => c.Nom == "Npgsql");
        Assert.StartsWith(npgsql.Copyright + "\n\nPermission to use, copy, modify", linux.TexteLicence(npgsql));
    }

    [Fact]
    public void Des_licences_illisibles_se_disent_au_lieu_d_une_liste_vide_muette()
    {
        var vue = new LicencesVue(AvisLicences.Lire, "remote-mac", "1");
        Assert.Empty(vue.Composants);
        Assert.Contains("remote-mac", vue.ErreurLecture);
        Assert.Equal("0 composant", vue.Compte);
    }

    private static readonly DateTime Jour = new(2026, 5, 2, 14, 22, 0);

    private static List<Intervention> Interventions() =>
    [
        new(Jour, "Paul", "valtavio", "Prise en main", "39 min"),
        new(Jour.AddHours(-1), "Marie", "Mairie", "Assistance par ID et code", null),
        new(Jour.AddHours(-2), "", "valtavio", "le verrouillage a été modifié", null),
        new(Jour.AddHours(-3), "paul", "valtavio", "Redémarrage", null),
    ];

    [Fact]
    public void L_historique_filtre_par_personne_et_par_texte_et_copie_ce_qu_il_montre()
    {
        var vue = new HistoriqueVue("POSTE1", Interventions());
        Assert.Equal([HistoriqueVue.Tous, "Marie", "Paul"], vue.Personnes);
        Assert.Equal("4 interventions", vue.Compte);

        vue.Personne = "Paul";
        Assert.Equal(["Prise en main", "Redémarrage"], vue.Visibles.Select(i => i.Action));
        vue.Recherche = "redém";
        Assert.Equal("1 intervention sur 4", vue.Compte);
        Assert.Equal("Interventions sur POSTE1\n02/05/2026 11:22  paul  Redémarrage", vue.TexteCopie());
    }

    private sealed class Panneau
    {
        public int NonLus;
        public int ToutLu;
        public readonly List<bool> Agrandi = [];
        public readonly List<FormatReduit> Formats = [];
        public readonly PanneauLateralVue Vue;

        public Panneau(FormatReduit format = FormatReduit.Compact)
            => Vue = new PanneauLateralVue(format, () => new DateTime(2026, 5, 2, 14, 0, 0), () => new DateTime(2026, 5, 2, 12, 0, 0),
                () => NonLus, () => { ToutLu++; NonLus = 0; }, Agrandi.Add, Formats.Add);
    }

    [Fact]
    public void Le_panneau_reduit_retient_le_choix_et_le_format_de_l_hote()
    {
        var p = new Panneau();
        var vue = p.Vue;
        Assert.True(vue.PanneauVisible);
        vue.Choisir(true);
        Assert.Equal([false], p.Agrandi);
        Assert.True(vue.CompactVisible);
        Assert.False(vue.PanneauVisible || vue.LanguetteVisible);

        vue.BasculerFormat();
        Assert.Equal([FormatReduit.Languette], p.Formats);
        Assert.True(vue.LanguetteVisible);
        Assert.False(vue.CompactVisible);
        Assert.StartsWith("Réduit en languette", vue.InfobulleFormat);

        vue.Afficher(false);
        Assert.True(vue.PanneauVisible);
        Assert.Single(p.Agrandi);
    }

    [Fact]
    public void Un_panneau_ouvert_en_passant_se_reduit_seul_une_fois_laisse_mais_pas_pendant_une_saisie()
    {
        var p = new Panneau();
        var vue = p.Vue;
        vue.Afficher(true);
        vue.OuvrirSansChoix();
        Assert.True(vue.PanneauVisible);
        for (var i = 0; i < 20; i++) vue.Seconde(saisie: true, confirmation: false);
        vue.EntrerPanneau();
        for (var i = 0; i < 20; i++) vue.Seconde(false, false);
        Assert.True(vue.PanneauVisible);

        vue.SortirPanneau();
        for (var i = 1; i < PanneauLateralVue.Passage.TotalSeconds; i++) vue.Seconde(false, false);
        Assert.True(vue.PanneauVisible);
        vue.Seconde(false, false);
        Assert.True(vue.CompactVisible);
        Assert.Empty(p.Agrandi);

        vue.OuvrirSansChoix();
        vue.Ecrire();
        for (var i = 0; i < 20; i++) vue.Seconde(false, false);
        Assert.True(vue.PanneauVisible);
    }

    [Fact]
    public void Les_messages_non_lus_se_comptent_reduit_et_se_lisent_a_l_ouverture()
    {
        var p = new Panneau();
        var vue = p.Vue;
        vue.Choisir(true);
        p.NonLus = 12;
        vue.Nouveau(duTechnicien: true);
        Assert.Equal(12, vue.NonLus);
        Assert.Equal("9+", vue.TexteNonLus);
        Assert.True(vue.Vive);

        var lus = p.ToutLu;
        vue.Choisir(false);
        Assert.Equal(lus + 1, p.ToutLu);
        Assert.Equal(0, vue.NonLus);
        Assert.False(vue.Vive);
        vue.Survoler(true);
        Assert.True(vue.Vive);
    }

    [Fact]
    public void Les_lignes_du_panneau_disent_qui_voit_ou_controle_et_depuis_quand()
    {
        var vue = new Panneau().Vue;
        var paul = new TechnicienConnecte("k1", "Paul", "Valtavio", new DateTime(2026, 5, 2, 10, 55, 0), Voir: true, ParCode: true, null);
        var anonyme = new TechnicienConnecte("k2", null, null, new DateTime(2026, 5, 2, 11, 59, 30), Voir: false, ParCode: false, null);

        vue.Remplir([paul]);
        Assert.False(vue.Plusieurs);
        Assert.Equal(("Paul", "voit l'écran", true), (vue.CompactNom, vue.CompactNature, vue.CompactVoir));
        Assert.Equal("Valtavio · entré avec le code", vue.Lignes[0].SousTitre);
        Assert.Equal("depuis 1 h 05", vue.Duree(paul));

        vue.Remplir([paul, anonyme]);
        Assert.True(vue.Plusieurs);
        Assert.Equal(("2 techniciens", "contrôle le PC"), (vue.CompactNom, vue.CompactNature));
        Assert.Equal(("Un technicien", "", "Contrôle le PC"), (vue.Lignes[1].Nom, vue.Lignes[1].SousTitre, vue.Lignes[1].Nature));
        Assert.Equal("depuis 30 s", vue.Duree(anonyme));

        Assert.Equal("Terminer la session de Paul ?", PanneauLateralVue.QuestionTerminer("Paul", 2));
        Assert.Equal("Terminer les 2 sessions ?", PanneauLateralVue.QuestionTerminer(null, 2));
        Assert.Contains("avant 14:15", vue.TexteBlocage(TimeSpan.FromMinutes(15)));
    }

    [Fact]
    public void Le_format_reduit_se_relit_tel_qu_il_s_ecrit()
    {
        foreach (var format in Enum.GetValues<FormatReduit>())
            Assert.Equal(format, ReglePanneau.LireFormat(ReglePanneau.EcrireFormat(format)));
        Assert.Equal(FormatReduit.Compact, ReglePanneau.LireFormat(null));
        Assert.Equal(FormatReduit.Compact, ReglePanneau.LireFormat("autre"));
    }

    [Fact]
    public void L_installation_dit_la_date_de_publication_transmise()
    {
        Assert.Equal("publiée le 02/05/2026 à 14:22", InstallationVue.Detail("02/05/26 14:22"));
        Assert.Equal("publiée le demain", InstallationVue.Detail("demain"));
        Assert.Equal("", InstallationVue.Detail(null));
    }
}
