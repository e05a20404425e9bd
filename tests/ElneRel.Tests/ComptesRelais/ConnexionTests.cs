using ElneRel.Relais;

namespace ElneRel.Tests.ComptesRelais;

/// <summary>La connexion d'un technicien telle que <see cref="Comptes"/> la vérifie : mot de passe, code TOTP, blocage.</summary>
[Collection("ComptesRelais")]
public class ConnexionTests
{
    private const string MotDePasse = "motdepasse-10";

    [Fact]
    public void MotDePasseEtCodeDonnentUneSessionQueMoiDecrit()
    {
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        var secret = comptes.Ajouter("tech@exemple.fr", "Tech", MotDePasse, false);

        var (jeton, nom, erreur, machine) = comptes.Connecter("tech@exemple.fr", MotDePasse, Dossier.Totp(secret));
        Assert.Null(erreur);
        Assert.Null(machine);
        Assert.Equal("Tech", nom);
        var qui = comptes.Session(jeton);
        Assert.NotNull(qui);
        Assert.Equal(("tech@exemple.fr", Comptes.Maison, false, false), (qui.Login, qui.Entreprise, qui.Admin, qui.Portail));
        Assert.Contains("Compte : Tech <tech@exemple.fr>", comptes.Decrire(qui));
        Assert.Contains("\"Login\":\"tech@exemple.fr\"", comptes.DecrireJson(qui));

        // La session survit à un redémarrage (fichier des sessions), et se ferme.
        var relu = new Comptes(d.Fichier);
        Assert.Equal("tech@exemple.fr", relu.Session(jeton)?.Login);
        Assert.True(relu.FermerSession(jeton!));
        Assert.Null(relu.Session(jeton));
    }

    [Fact]
    public void CodeAbsentFauxOuRejoueEstRefuse()
    {
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        var secret = comptes.Ajouter("tech@exemple.fr", "Tech", MotDePasse, false);

        Assert.Contains("code de l'application d'authentification demande", comptes.Connecter("tech@exemple.fr", MotDePasse, "").Erreur);
        var bon = Dossier.Totp(secret);
        var faux = bon == "000000" ? "111111" : "000000";
        Assert.Equal("identifiant, mot de passe ou code incorrect", comptes.Connecter("tech@exemple.fr", MotDePasse, faux).Erreur);
        Assert.Equal("identifiant, mot de passe ou code incorrect", comptes.Connecter("tech@exemple.fr", "mauvais-mot-de-passe", bon).Erreur);
        Assert.Null(comptes.Connecter("tech@exemple.fr", MotDePasse, bon).Erreur);
        // Le même code ne sert pas deux fois.
        Assert.NotNull(comptes.Connecter("tech@exemple.fr", MotDePasse, bon).Erreur);
        Assert.Null(comptes.Connecter("tech@exemple.fr", MotDePasse, Dossier.Totp(secret, 1)).Erreur);
        Assert.NotNull(comptes.Connecter("inconnu@exemple.fr", MotDePasse, Dossier.Totp(secret, 1)).Erreur);
    }

    [Fact]
    public void CinqEchecsBloquentLeCompteMemeAvecLeBonMotDePasse()
    {
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        var secret = comptes.Ajouter("tech@exemple.fr", "Tech", MotDePasse, false);
        comptes.Ajouter("autre@exemple.fr", "Autre", MotDePasse, false);

        for (var i = 0; i < 5; i++)
            Assert.Equal("identifiant, mot de passe ou code incorrect", comptes.Connecter("tech@exemple.fr", "faux-mot-de-passe", "123456").Erreur);
        var bloque = comptes.Connecter("TECH@exemple.fr", MotDePasse, Dossier.Totp(secret));
        Assert.Null(bloque.Jeton);
        Assert.Contains("trop d'essais", bloque.Erreur);
        // Le blocage vaut pour ce compte seulement, et pour la connexion par clé aussi.
        Assert.Contains("refusee", comptes.ConnecterParCle("tech@exemple.fr", "x", [1], "x").Erreur);
        Assert.Equal("identifiant, mot de passe ou code incorrect", comptes.Connecter("autre@exemple.fr", "faux-mot-de-passe", "123456").Erreur);
    }

    [Fact]
    public void CompteSuspenduOuEntrepriseDesactiveeNeSeConnectePasEtPerdSaSession()
    {
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        Assert.Null(comptes.AjouterEntreprise("acme", "Acme"));
        var secret = comptes.Ajouter("tech@acme.fr", "Tech", MotDePasse, false, "acme");
        var jeton = comptes.Connecter("tech@acme.fr", MotDePasse, Dossier.Totp(secret)).Jeton;
        Assert.NotNull(comptes.Session(jeton));

        Assert.Null(comptes.ActiverEntreprise("acme", false));
        Assert.Null(comptes.Session(jeton));
        Assert.NotNull(comptes.Connecter("tech@acme.fr", MotDePasse, Dossier.Totp(secret, 1)).Erreur);
        Assert.Null(comptes.ActiverEntreprise("acme", true));
        Assert.Null(comptes.Connecter("tech@acme.fr", MotDePasse, Dossier.Totp(secret, 1)).Erreur);
    }

    [Fact]
    public void LeCompteurDeBlocageCompteRendEtOublie()
    {
        var blocages = new Blocages(StringComparer.OrdinalIgnoreCase);
        var debut = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
        var avis = 0;
        for (var i = 0; i < 3; i++) Assert.True(blocages.Essayer("a", 3, TimeSpan.FromMinutes(15), debut, () => avis++));
        Assert.False(blocages.Bloque("A", debut));
        Assert.False(blocages.Essayer("A", 3, TimeSpan.FromMinutes(15), debut, () => avis++));
        Assert.False(blocages.Essayer("a", 3, TimeSpan.FromMinutes(15), debut.AddMinutes(1), () => avis++));
        Assert.Equal(1, avis);
        Assert.True(blocages.Bloque("a", debut.AddMinutes(14)));
        Assert.False(blocages.Bloque("a", debut.AddMinutes(15)));
        Assert.True(blocages.Essayer("a", 3, TimeSpan.FromMinutes(15), debut.AddMinutes(15), () => avis++));

        // Une tentative rendue ne compte pas ; une réussite remet à zéro ; une vieille tentative ne compte plus.
        Assert.True(blocages.Essayer("b", 1, TimeSpan.FromMinutes(5), debut, out var compte, () => avis++));
        blocages.Rendre("b", compte);
        Assert.True(blocages.Essayer("b", 1, TimeSpan.FromMinutes(5), debut, () => avis++));
        blocages.Reussir("b");
        Assert.True(blocages.Essayer("b", 1, TimeSpan.FromMinutes(5), debut, () => avis++));
        Assert.True(blocages.Essayer("b", 1, TimeSpan.FromMinutes(5), debut.AddMinutes(5), () => avis++));
        Assert.Equal(1, avis);
    }
}
