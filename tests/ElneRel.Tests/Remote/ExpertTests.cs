using ElneRel.Relais;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>La bibliothèque du mode expert (ExpertVue, RegleBibliotheque) et le choix des PC où un script s'exécute.</summary>
public sealed class ExpertTests
{
    private static readonly Commande Livree = new() { Categorie = "Réseau", Nom = "IP", Script = "ipconfig /all" };
    private static readonly Commande Autre = new() { Categorie = "Réseau", Nom = "Ping", Script = "ping 127.0.0.1" };

    private static ExpertVue Vue() => new([Livree, Autre], c => c);

    private static IEnumerable<ExpertVue.Noeud> Tous(IEnumerable<ExpertVue.Noeud> noeuds)
        => noeuds.SelectMany(n => new[] { n }.Concat(Tous(n.Enfants ?? [])));

    private static ExpertVue.Source Source(Commande c, bool entreprise)
        => new(c.Categorie, c.Nom, c.Script, c.Description, c, entreprise);

    [Fact]
    public void Une_commande_livree_se_masque_sur_ce_poste_puis_se_reaffiche()
    {
        var vue = Vue();
        IReadOnlyList<string> masques = [];

        var retrait = vue.Retrait(Source(Livree, true), masques);
        Assert.Equal(RetraitCommande.Masquer, retrait);
        Assert.Equal("Masquer", ExpertVue.LibelleRetrait(retrait));

        masques = RegleBibliotheque.Masquer(masques, ExpertVue.Ligne(Livree));
        Assert.DoesNotContain(Tous(vue.Arbre("", masques, false, [])), n => n.Titre.StartsWith("IP"));
        Assert.Contains(Tous(vue.Arbre("", masques, true, [])), n => n.Titre == "IP (masqué)" && n.Discret);

        retrait = vue.Retrait(Source(Livree, true), masques);
        Assert.Equal(RetraitCommande.Reafficher, retrait);
        Assert.Equal("Réafficher", ExpertVue.LibelleRetrait(retrait));

        masques = RegleBibliotheque.Reafficher(masques, ExpertVue.Ligne(Livree));
        Assert.Empty(masques);
        Assert.Contains(Tous(vue.Arbre("", masques, false, [])), n => n.Titre == "IP");
    }

    [Fact]
    public void Masquer_deux_fois_ne_double_pas_et_ne_touche_que_la_commande_visee()
    {
        var une = RegleBibliotheque.Masquer([], ExpertVue.Ligne(Livree));
        Assert.Same(une, RegleBibliotheque.Masquer(une, ExpertVue.Ligne(Livree)));
        var deux = RegleBibliotheque.Masquer(une, ExpertVue.Ligne(Autre));
        Assert.Equal(2, deux.Count);
        Assert.Single(RegleBibliotheque.Reafficher(deux, ExpertVue.Ligne(Livree)));
    }

    [Fact]
    public void Une_commande_changee_par_l_entreprise_n_est_plus_livree_elle_se_supprime_avec_le_droit_seulement()
    {
        var changee = new Commande { Categorie = "Réseau", Nom = "IP", Script = "ipconfig" };
        var vue = Vue();
        vue.Recevoir([changee], [], entrepriseModifiable: false);
        var masques = RegleBibliotheque.Masquer([], ExpertVue.Ligne(Livree));

        Assert.False(RegleBibliotheque.EstMasquee(ExpertVue.Ligne(changee), vue.Livrees, masques));
        Assert.Equal(RetraitCommande.Aucun, vue.Retrait(Source(changee, true), masques));
        vue.EntrepriseModifiable = true;
        Assert.Equal(RetraitCommande.Supprimer, vue.Retrait(Source(changee, true), masques));
        Assert.Equal(RetraitCommande.Aucun, vue.Retrait(null, masques));
    }

    [Fact]
    public void Une_copie_personnelle_identique_a_la_base_ne_se_repete_pas_dans_l_arbre()
    {
        var vue = Vue();
        var copie = new Commande { Categorie = Livree.Categorie, Nom = Livree.Nom, Script = Livree.Script };
        var modifiee = new Commande { Categorie = Livree.Categorie, Nom = Livree.Nom, Script = "ipconfig /release" };
        vue.Recevoir([], [copie, modifiee], false);

        var perso = vue.Arbre("", [], false, []).Single(n => n.Titre == ExpertVue.TitrePersonnels);
        var feuilles = Tous(perso.Enfants!).Where(n => n.Tag is ExpertVue.Choix).ToList();
        Assert.Same(modifiee, Assert.IsType<ExpertVue.Choix>(Assert.Single(feuilles).Tag).Commande);
    }

    [Fact]
    public void Le_nom_de_copie_prend_le_premier_numero_libre()
    {
        var vue = Vue();
        Assert.Equal("IP Copie", vue.NomDeCopie("IP"));
        vue.Personnelles = [new() { Nom = "IP Copie" }, new() { Nom = "ip copie_2" }];
        Assert.Equal("IP Copie_3", vue.NomDeCopie("IP"));
    }

    [Fact]
    public void Ecraserait_compare_categorie_et_nom_pas_le_script()
    {
        Assert.True(RegleBibliotheque.Ecraserait("Réseau", "IP", [ExpertVue.Ligne(Livree)]));
        Assert.False(RegleBibliotheque.Ecraserait("Disque", "IP", [ExpertVue.Ligne(Livree)]));
        Assert.False(RegleBibliotheque.Ecraserait("Réseau", "Ping", []));
    }

    [Fact]
    public void Le_resultat_d_une_commande_dit_sortie_erreur_troncature_et_code()
    {
        var passages = ExpertVue.Resultat(new Reponse { Ok = true, SortieStandard = "bonjour", SortieErreur = "attention", Code = 1, Tronque = true },
            TimeSpan.FromSeconds(1.25));
        Assert.Equal(["bonjour\n", "attention\n", "(sortie tronquée : trop volumineuse ou incomplète)\n", "code 1 · 1.3 s\n\n"],
            passages.Select(p => p.Texte.Replace(',', '.')));
        Assert.Equal(ExpertVue.Genre.Avertissement, passages[^1].Genre);
        Assert.Contains(ExpertVue.Resultat(new Reponse { Ok = false, Erreur = "refusé" }, TimeSpan.Zero),
            p => p.Texte == "ERREUR : refusé\n" && p.Genre == ExpertVue.Genre.Erreur);
    }

    private sealed record Pc(string Titre, bool ParId, bool Coche);

    [Fact]
    public void Les_cibles_sont_les_pc_coches_sinon_le_pc_choisi()
    {
        var a = new Pc("A", false, true);
        var b = new Pc("B", false, false);
        var parId = new Pc("ID", true, true);
        List<Pc> liste = [a, b, parId];

        Assert.Equal([a], RegleCiblesExpert.Cibles(liste, p => p.ParId, p => p.Coche, parId));
        Assert.Equal([parId], RegleCiblesExpert.Cibles([b, parId], p => p.ParId, p => p.Coche, parId));
        Assert.Empty(RegleCiblesExpert.Cibles([b], p => p.ParId, p => p.Coche, null));
        Assert.False(RegleCiblesExpert.Cochable(true));
        Assert.True(RegleCiblesExpert.Visible(true, false, true));
        Assert.False(RegleCiblesExpert.Visible(true, true, false));
        Assert.False(RegleCiblesExpert.Visible(false, false, true));
    }

    [Fact]
    public void L_annonce_nomme_les_cibles_et_le_pc_par_id_laisse_de_cote()
    {
        Assert.Equal("Exécuter sur A", RegleCiblesExpert.Annonce(["A"], null));
        var annonce = RegleCiblesExpert.Annonce(["A", "B"], "PC de Paul");
        Assert.StartsWith("Exécuter sur 2 PC : A, B", annonce);
        Assert.Contains("PC de Paul n'est pas inclus", annonce);
        Assert.StartsWith("Aucun PC", RegleCiblesExpert.Annonce([], null));
    }
}
