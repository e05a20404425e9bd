using ElneRel.Relais;

namespace ElneRel.Tests.Annuaire;

/// <summary>
/// Ce que l'annuaire garde à côté des fiches : carnet personnel (pc-perso), commandes partagées, codes d'inscription,
/// et le réglage d'avertissement tel qu'il s'écrit et se compare.
/// </summary>
public sealed class CarnetsTests : IDisposable
{
    readonly string _dossier = Directory.CreateTempSubdirectory("carnets-").FullName;
    static readonly Comptes.Identite Tech = new("tech@acme.example", "Tech", "acme", false, false);
    static readonly Comptes.Identite Admin = new("admin@acme.example", "Admin", "acme", true, false);

    public void Dispose() => Directory.Delete(_dossier, true);

    static FicheClient Fiche(string pc, string? id, string? dossier) =>
        new(pc, null, dossier, null, false, "2026-12-01T00:00:00Z", "acme", id, pc, null, null);

    [Fact]
    public void Le_carnet_personnel_remplace_nom_et_dossier_pour_son_seul_compte()
    {
        var carnet = new CarnetPersonnel(_dossier);
        Assert.True(carnet.Traiter(new Requete { Op = "pc-perso", Texte = "123 456 789", Commande = "Poste de Léa", Dossier = "Compta" }, Tech).Ok);
        Assert.True(carnet.Traiter(new Requete { Op = "pc-perso", Texte = "pc-b", Dossier = "Atelier" }, Tech).Ok);

        var fiches = carnet.Appliquer(Tech, [Fiche("pc-a", "123456789", "bureau"), Fiche("pc-b", null, null), Fiche("pc-c", null, "zz")]);
        Assert.Equal(["pc-b", "pc-a", "pc-c"], fiches.Select(f => f.Pc));
        var a = fiches.Single(f => f.Pc == "pc-a");
        Assert.Equal(("Poste de Léa", "Compta", "bureau", true), (a.Nom, a.Dossier, a.DossierEntreprise, a.Personnel));
        Assert.False(fiches.Single(f => f.Pc == "pc-c").Personnel);
        Assert.All(carnet.Appliquer(Admin, [Fiche("pc-a", "123456789", "bureau")]), f => Assert.False(f.Personnel));

        // Un changement d'ID suit l'annotation ; nom et dossier vides la retirent.
        carnet.ChangerId("123456789", "987654321");
        Assert.Equal("Compta", carnet.Appliquer(Tech, [Fiche("pc-a", "987654321", "bureau")])[0].Dossier);
        Assert.True(carnet.Traiter(new Requete { Op = "pc-perso", Texte = "987654321" }, Tech).Ok);
        Assert.False(carnet.Appliquer(Tech, [Fiche("pc-a", "987654321", "bureau")])[0].Personnel);

        Assert.Equal("pc-perso : la fiche du PC ou son ID", carnet.Traiter(new Requete { Op = "pc-perso", Texte = " " }, Tech).Erreur);
        Assert.Equal("nom ou dossier trop long (120 caracteres au plus)", carnet.Traiter(new Requete { Op = "pc-perso", Texte = "pc-a", Commande = new string('x', 121) }, Tech).Erreur);
    }

    [Fact]
    public void Les_commandes_partagees_se_lisent_a_deux_et_l_entreprise_s_ecrit_par_un_administrateur()
    {
        var commandes = new CommandesPartagees(_dossier);
        const string liste = """[{"Categorie":"Reseau","Nom":"ping","Script":"ping -c 1 127.0.0.1"}]""";
        Assert.True(commandes.Traiter(new Requete { Op = "commandes-ecrire", Action = "personnel", Arguments = liste }, Tech).Ok);
        Assert.Equal("seuls les administrateurs de l'entreprise modifient ses commandes",
            commandes.Traiter(new Requete { Op = "commandes-ecrire", Action = "entreprise", Arguments = liste }, Tech).Erreur);
        Assert.True(commandes.Traiter(new Requete { Op = "commandes-ecrire", Action = "entreprise", Arguments = """[{"Categorie":"","Nom":"maj","Script":"apt upgrade"}]""" }, Admin).Ok);

        string lu = commandes.Traiter(new Requete { Op = "commandes" }, Tech).SortieStandard!;
        Assert.Contains("\"Nom\":\"maj\"", lu);
        Assert.Contains("\"Nom\":\"ping\"", lu);
        Assert.Contains("\"EntrepriseModifiable\":false", lu);
        Assert.DoesNotContain("ping", commandes.Traiter(new Requete { Op = "commandes" }, Admin).SortieStandard);

        Assert.StartsWith("bibliotheque illisible", commandes.Traiter(new Requete { Op = "commandes-ecrire", Action = "personnel", Arguments = "[{" }, Tech).Erreur);
        Assert.Equal("chaque commande a un nom et un script", commandes.Traiter(new Requete { Op = "commandes-ecrire", Action = "personnel", Arguments = """[{"Categorie":"","Nom":" ","Script":"x"}]""" }, Tech).Erreur);
        Assert.Equal("commandes-ecrire : Action entreprise ou personnel", commandes.Traiter(new Requete { Op = "commandes-ecrire", Arguments = liste }, Tech).Erreur);
    }

    [Fact]
    public void Un_code_d_inscription_se_valide_par_son_empreinte_et_se_retire_par_son_debut()
    {
        var inscriptions = new Inscriptions(Path.Combine(_dossier, "comptes.json"));
        string code = inscriptions.Creer("acme", "atelier", "Admin");
        Assert.Matches("^[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$", code);
        Assert.DoesNotContain(code, File.ReadAllText(Path.Combine(_dossier, "inscriptions.json")));

        var saisi = Inscriptions.Normaliser(" " + code.ToLowerInvariant().Replace("-", " ") + " ");
        Assert.Equal(code, saisi);
        var inscription = inscriptions.Valider(saisi!);
        Assert.Equal(("acme", "atelier", code[..4]), (inscription!.Entreprise, inscription.Dossier, inscription.Debut));
        Assert.Null(inscriptions.Valider("AAAA-AAAA"));
        Assert.Null(Inscriptions.Normaliser("ABCD-EFG1"));   // 1 hors de l'alphabet

        Assert.Empty(inscriptions.Liste("beta"));
        Assert.False(inscriptions.Supprimer(code[..4], "beta"));
        Assert.True(inscriptions.Supprimer(code[..4] + "-....", "acme"));
        Assert.Null(inscriptions.Valider(code));

        // Un fichier illisible n'est pas remplacé par la seule inscription créée.
        var fichier = Path.Combine(_dossier, "inscriptions.json");
        File.WriteAllText(fichier, "[{");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => inscriptions.Creer("acme", "atelier", "Admin"));
        Assert.Equal("[{", File.ReadAllText(fichier));
    }

    [Fact]
    public void Les_statistiques_comptent_les_liaisons_et_refusent_un_bilan_inconnu()
    {
        var stats = new Statistiques(Path.Combine(_dossier, "stats.json")) { Instant = () => (3, 2, 1) };
        long a = stats.Debut("Tech", "pc-a", true);
        stats.Octets(a, 1000);
        Assert.True(stats.EnCoursSur("PC-A"));
        Assert.True(stats.Bilan("direct"));
        Assert.False(stats.Bilan("inconnu"));
        var point = stats.Noter(DateTime.UtcNow.AddMinutes(5));
        Assert.Equal((3, 1, 1000L, 1), (point.PcConnectes, point.Liaisons, point.OctetsTcp, point.Direct));
        stats.Fin(a);
        Assert.False(stats.EnCoursSur("pc-a"));

        // Le récit survit au redémarrage.
        var relu = new Statistiques(Path.Combine(_dossier, "stats.json")).Lire();
        Assert.Equal(1000L, Assert.Single(relu.Historique).OctetsTcp);
        Assert.Empty(relu.Liaisons);
    }

    [Fact]
    public void Le_reglage_d_avertissement_s_ecrit_se_relit_et_se_compare()
    {
        var r = new ReglageAccord(true, 30, 1767225600, true);
        Assert.Equal("1:30:1767225600:r", r.Ecrire());
        Assert.Equal(r, ReglageAccord.Lire(r.Ecrire()));
        Assert.Equal(new ReglageAccord(false, 0, 5), ReglageAccord.Lire("0:0:5:a"));
        // Chaque durée proposée se relit ; au-delà de la plus longue, non.
        Assert.All(RegleAccord.Durees(30), d => Assert.NotNull(ReglageAccord.Lire($"1:{d}:1")));
        foreach (string faux in new[] { "", "1:5", "2:5:1", "1:301:1", "1:-1:1", "1:5:x", "1:5:1:z", "1:5:1:r:r" })
            Assert.Null(ReglageAccord.Lire(faux));
        Assert.Equal(ReglageAccord.Defaut, ReglageAccord.Recent(null, null));

        var ancien = new ReglageAccord(true, 10, 100);
        var recent = new ReglageAccord(false, 0, 200);
        Assert.Same(recent, ReglageAccord.Recent(ancien, recent));
        Assert.Same(recent, ReglageAccord.Recent(recent, ancien));
        Assert.Same(ancien, ReglageAccord.Recent(ancien, null));

        Assert.True(recent.PlusFaibleQue(ancien));
        Assert.True(new ReglageAccord(true, 5, 0).PlusFaibleQue(ancien));
        Assert.True(new ReglageAccord(true, 10, 0).PlusFaibleQue(new ReglageAccord(true, 10, 0, true)));
        Assert.False(new ReglageAccord(true, 30, 0, true).PlusFaibleQue(ancien));
        Assert.False(ancien.PlusFaibleQue(recent));
    }
}
