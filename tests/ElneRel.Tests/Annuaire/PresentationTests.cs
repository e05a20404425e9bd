using System.Security.Cryptography;
using ElneRel.Relais;

namespace ElneRel.Tests.Annuaire;

/// <summary>
/// L'annonce d'un PC côté annuaire (<see cref="AnnuaireConcentrateur.Presenter"/>) : clés, inscription, PC à ranger ;
/// puis les décisions qui en découlent (ranger, régler l'avertissement, demandes à aviser).
/// </summary>
public sealed class PresentationTests : IDisposable
{
    readonly string _dossier = Directory.CreateTempSubdirectory("presentation-").FullName;
    readonly AnnuaireConcentrateur _annuaire;

    public PresentationTests()
    {
        _annuaire = new AnnuaireConcentrateur(new ReserveSessions(), Path.Combine(_dossier, "annuaire.json"), _ => { });
    }

    public void Dispose() => Directory.Delete(_dossier, true);

    [Fact]
    public void Un_ID_connu_n_est_repris_que_par_sa_cle_signee()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (annonce, id) = ServeurAnnuaireTests.AnnonceSignee("pc-1", cle);
        Assert.Null(_annuaire.Presenter(annonce, ServeurAnnuaireTests.Inscription("acme"), () => true).Refus);

        // Même ID, autre clé : refusé, avec un soupçon.
        var (autre, _) = ServeurAnnuaireTests.AnnonceSignee("pc-1");
        var usurpe = _annuaire.Presenter(autre with { Id = id }, null, () => true);
        Assert.Equal("une autre cle a deja cet ID", usurpe.Refus);
        Assert.NotNull(usurpe.Soupcon);

        // Le même PC par la clé partagée (non signé) : refusé.
        var partagee = _annuaire.Presenter(annonce with { Cle = null }, null, () => true);
        Assert.Equal("ce PC s'annonce signe : la cle partagee n'est plus admise pour lui", partagee.Refus);

        // Sa propre clé, de nouveau : la même fiche, rangée chez acme.
        var revenu = _annuaire.Presenter(annonce with { Site = "pc-1-renomme" }, null, () => true);
        Assert.Equal(("pc-1", null, "Accès sans code : techniciens autorisés de acme."), (revenu.Fiche, revenu.Refus, revenu.Appartenance));
        Assert.Equal(cle.ExportSubjectPublicKeyInfo(), Convert.FromBase64String(_annuaire.ClePcParId(id)));
    }

    [Fact]
    public void Un_PC_nouveau_sans_code_reste_a_ranger_jusqu_a_une_decision()
    {
        var (annonce, id) = ServeurAnnuaireTests.AnnonceSignee("pc-neuf");
        Assert.Equal("trop de PC nouveaux depuis cette adresse", _annuaire.Presenter(annonce, null, () => false).Refus);

        var p = _annuaire.Presenter(annonce, null, () => true);
        Assert.Equal(("pc-neuf", false, "En attente d'acceptation : accès seulement avec ce code."), (p.Fiche, p.Inscrit, p.Appartenance));
        var attente = Assert.Single(_annuaire.ListeEnAttente());
        Assert.Equal(("pc-neuf", id, false), (attente.Fiche, attente.Id, attente.Connecte));
        Assert.Contains("pc-neuf", _annuaire.EnAttente());

        // Un code d'inscription plus tard range la fiche dans son entreprise.
        var inscrit = _annuaire.Presenter(annonce, ServeurAnnuaireTests.Inscription("acme", "atelier"), () => true);
        Assert.True(inscrit.Inscrit);
        Assert.Empty(_annuaire.ListeEnAttente());
        Assert.Equal("pas de PC en attente : pc-neuf", _annuaire.Decider("pc-neuf", "beta", null));
    }

    [Fact]
    public void Decider_range_ou_oublie_un_PC_en_attente()
    {
        var (a, _) = ServeurAnnuaireTests.AnnonceSignee("pc-a");
        var (b, _) = ServeurAnnuaireTests.AnnonceSignee("pc-b");
        _annuaire.Presenter(a, null, () => true);
        _annuaire.Presenter(b, null, () => true);
        Assert.Null(_annuaire.Decider("pc-a", "acme", " atelier "));
        Assert.Null(_annuaire.Decider("pc-b", null, null));
        Assert.Empty(_annuaire.ListeEnAttente());
        var admin = new Comptes.Identite("admin@acme.example", "Admin", "acme", true, false);
        var (erreur, acces) = _annuaire.AccesPc("pc-a", admin, new Comptes(Path.Combine(_dossier, "comptes.json")));
        Assert.Null(erreur);
        Assert.Equal(("acme", "atelier"), (acces!.Entreprise, acces.Dossier));
        Assert.Equal("client inconnu : pc-b", _annuaire.AccesPc("pc-b", admin, new Comptes(Path.Combine(_dossier, "comptes.json"))).Erreur);
    }

    [Fact]
    public void Regler_l_avertissement_est_reserve_aux_administrateurs_et_verifie_le_reglage()
    {
        var (annonce, _) = ServeurAnnuaireTests.AnnonceSignee("pc-r");
        _annuaire.Presenter(annonce, ServeurAnnuaireTests.Inscription("acme"), () => true);
        var admin = new Comptes.Identite("admin@acme.example", "Admin", "acme", true, false);
        var simple = new Comptes.Identite("t@acme.example", "Tech", "acme", false, false, [new Comptes.Acces("acme")]);

        Assert.StartsWith("reglage attendu", _annuaire.ReglerAccord("pc-r", "1:301", admin));
        Assert.StartsWith("reglage attendu", _annuaire.ReglerAccord("pc-r", "1:5:x", admin));
        Assert.Equal("client inconnu : pc-x", _annuaire.ReglerAccord("pc-x", "1:5", admin));
        Assert.Equal("regler l'avertissement des PC : reserve aux administrateurs de l'entreprise", _annuaire.ReglerAccord("pc-r", "1:5", simple));

        Assert.Null(_annuaire.ReglerAccord("pc-r", "1:30:r", admin));
        var accord = ReglageAccord.Lire(_annuaire.AccesPc("pc-r", admin, new Comptes(Path.Combine(_dossier, "comptes.json"))).Acces!.Accord);
        Assert.Equal((true, 30, true), (accord!.Actif, accord.Secondes, accord.RefuserSansReponse));
    }

    [Fact]
    public void Pendant_une_intervention_seul_un_reglage_plus_strict_passe()
    {
        var (annonce, _) = ServeurAnnuaireTests.AnnonceSignee("pc-i");
        _annuaire.Presenter(annonce, ServeurAnnuaireTests.Inscription("acme"), () => true);
        var admin = new Comptes.Identite("admin@acme.example", "Admin", "acme", true, false);
        _annuaire.Stats = new Statistiques(Path.Combine(_dossier, "stats.json"));
        Assert.Null(_annuaire.ReglerAccord("pc-i", "1:30", admin));
        long liaison = _annuaire.Stats.Debut("Tech", "pc-i", false);

        Assert.Equal("réglage plus faible refusé pendant une intervention : un technicien est connecté à ce PC", _annuaire.ReglerAccord("pc-i", "1:10", admin));
        Assert.Null(_annuaire.ReglerAccord("pc-i", "1:30:r", admin));
        _annuaire.Stats.Fin(liaison);
        Assert.Null(_annuaire.ReglerAccord("pc-i", "0:0", admin));
    }

    [Fact]
    public void Les_demandes_a_aviser_vont_aux_administrateurs_puis_sont_marquees()
    {
        var (annonce, id) = ServeurAnnuaireTests.AnnonceSignee("pc-d");
        _annuaire.Presenter(annonce, null, () => true);          // à ranger
        var demandeur = new Comptes.Identite("t@beta.example", "Tech Beta", "beta", false, false);
        Assert.Null(_annuaire.DemanderPc(id, annonce.Cle, demandeur, "pour la maintenance").Erreur);

        var comptes = new Comptes(Path.Combine(_dossier, "comptes.json"));
        comptes.Ajouter("admin@beta.example", "Admin Beta", "mot-de-passe-long-1", true, "beta");
        comptes.Ajouter("t@beta.example", "Tech Beta", "mot-de-passe-long-2", false, "beta");
        var avis = Assert.Single(_annuaire.DemandesAAviser(comptes));
        Assert.Equal(("pc-d", "Tech Beta", "pour la maintenance"), (avis.Fiche, avis.Demande.ParNom, avis.Demande.Message));
        Assert.Equal(["admin@beta.example"], avis.Administrateurs);

        _annuaire.MarquerAvisees(["pc-d"]);
        Assert.Empty(_annuaire.DemandesAAviser(comptes));

        // Rangé chez acme, le PC demandé par beta : la demande externe va aux comptes d'acme.
        Assert.Null(_annuaire.Decider("pc-d", "acme", null));
        comptes.Ajouter("chef@acme.example", "Chef Acme", "mot-de-passe-long-3", true, "acme");
        var externe = _annuaire.DemanderPc(id, annonce.Cle, demandeur, "encore");
        Assert.Equal((null, "pc-d", "acme", true), (externe.Erreur, externe.Fiche, externe.Proprietaire, externe.Acceptee));
        avis = Assert.Single(_annuaire.DemandesAAviser(comptes));
        Assert.Equal(("t@beta.example", "encore"), (avis.Demande.Par, avis.Demande.Message));
        Assert.Equal(["chef@acme.example"], avis.Administrateurs);
        _annuaire.MarquerAvisees(["pc-d\tt@beta.example"]);
        Assert.Empty(_annuaire.DemandesAAviser(comptes));
        Assert.Empty(_annuaire.ListeEnAttente(new Comptes.Identite("chef@acme.example", "Chef Acme", "acme", true, false)));
    }
}
