using System.Text.RegularExpressions;
using ElneRel.Relais;

namespace ElneRel.Tests.ComptesRelais;

/// <summary>La ligne de commande des comptes (<see cref="Comptes.Gerer"/>), mot de passe lu sur l'entrée standard.</summary>
[Collection("ComptesRelais")]
public class GererTests
{
    /// <summary>Lance un mot de la ligne de commande avec cette entrée ; rend le code et ce qui est écrit.</summary>
    private static (int Code, string Sortie) Gerer(string entree, params string[] args)
    {
        var (ancienneEntree, ancienneSortie, ancienneErreur) = (Console.In, Console.Out, Console.Error);
        var sortie = new StringWriter();
        try
        {
            Console.SetIn(new StringReader(entree));
            Console.SetOut(sortie);
            Console.SetError(sortie);
            return (Comptes.Gerer(args), sortie.ToString());
        }
        finally
        {
            Console.SetIn(ancienneEntree);
            Console.SetOut(ancienneSortie);
            Console.SetError(ancienneErreur);
        }
    }

    [Fact]
    public void CompteAjouterDonneLeSecretPuisComptesLeListeEtIlSeConnecte()
    {
        Assert.True(Console.IsInputRedirected, "l'essai lit le mot de passe sur l'entree standard redirigee");
        using var d = new Dossier();
        var (code, sortie) = Gerer("motdepasse-10\nmotdepasse-10\n", "compte-ajouter", "--comptes", d.Fichier, "--email", "Tech@Exemple.fr", "--nom", "Tech Un");
        Assert.Equal(0, code);
        Assert.Contains("compte tech@exemple.fr cree", sortie);
        var secret = Regex.Match(sortie, @"cle ([A-Z2-7]{32}), basee sur l'heure").Groups[1].Value;
        Assert.NotEmpty(secret);

        var (codeListe, liste) = Gerer("", "comptes", "--comptes", d.Fichier);
        Assert.Equal(0, codeListe);
        Assert.Contains("tech@exemple.fr", liste);
        Assert.Contains("Tech Un", liste);
        Assert.DoesNotContain("motdepasse", liste);

        var (jeton, nom, erreur, _) = new Comptes(d.Fichier).Connecter("tech@exemple.fr", "motdepasse-10", Dossier.Totp(secret));
        Assert.Null(erreur);
        Assert.NotNull(jeton);
        Assert.Equal("Tech Un", nom);
    }

    [Fact]
    public void UnMotDePasseCourtOuDifferentOuUneEntrepriseInconnueNeCreentRien()
    {
        using var d = new Dossier();
        Assert.Equal(2, Gerer("motdepasse-10\nautre-chose-10\n", "compte-ajouter", "--comptes", d.Fichier, "--email", "a@exemple.fr", "--nom", "A").Code);
        Assert.Equal(2, Gerer("court\ncourt\n", "compte-ajouter", "--comptes", d.Fichier, "--email", "a@exemple.fr", "--nom", "A").Code);
        var (code, sortie) = Gerer("motdepasse-10\nmotdepasse-10\n", "compte-ajouter", "--comptes", d.Fichier, "--email", "a@exemple.fr", "--entreprise", "acme");
        Assert.Equal(2, code);
        Assert.Contains("entreprise inconnue : acme", sortie);
        Assert.Equal(2, Gerer("", "compte-ajouter", "--comptes", d.Fichier, "--email", "pas-une-adresse").Code);
        Assert.Empty(new Comptes(d.Fichier).Lire());
    }

    [Fact]
    public void EntreprisesAccesNomEtSuppressionPassentParLaLigneDeCommande()
    {
        using var d = new Dossier();
        Assert.Equal(0, Gerer("motdepasse-10\nmotdepasse-10\n", "compte-ajouter", "--comptes", d.Fichier, "--email", "b@exemple.fr", "--nom", "B").Code);
        Assert.Equal(2, Gerer("", "entreprise-ajouter", "--comptes", d.Fichier, "--code", "A", "--nom", "X").Code);
        Assert.Equal(0, Gerer("", "entreprise-ajouter", "--comptes", d.Fichier, "--code", "acme", "--nom", "Acme").Code);
        Assert.Equal(2, Gerer("", "entreprise-ajouter", "--comptes", d.Fichier, "--code", "acme", "--nom", "Acme").Code);
        Assert.Equal(2, Gerer("", "entreprise-desactiver", "--comptes", d.Fichier, "--code", Comptes.Maison).Code);
        Assert.Equal(0, Gerer("", "entreprise-desactiver", "--comptes", d.Fichier, "--code", "acme").Code);
        Assert.Contains("desactivee", Gerer("", "entreprises", "--comptes", d.Fichier).Sortie);

        // Un accès vise un dossier ou un PC, pas les deux ; l'entreprise doit exister.
        Assert.Equal(2, Gerer("", "acces-donner", "--comptes", d.Fichier, "--email", "b@exemple.fr", "--entreprise", "acme", "--dossier", "x", "--pc", "y").Code);
        Assert.Equal(2, Gerer("", "acces-donner", "--comptes", d.Fichier, "--email", "b@exemple.fr", "--entreprise", "inconnue").Code);
        Assert.Equal(0, Gerer("", "acces-donner", "--comptes", d.Fichier, "--email", "b@exemple.fr", "--entreprise", "acme", "--pc", "poste-1", "--voir").Code);
        Assert.Equal([new Comptes.Acces("acme", null, "poste-1", true)], new Comptes(d.Fichier).Lire()["b@exemple.fr"].Acces!);
        Assert.Equal(0, Gerer("", "acces-retirer", "--comptes", d.Fichier, "--email", "b@exemple.fr", "--entreprise", "acme", "--pc", "poste-1").Code);
        Assert.Equal(2, Gerer("", "acces-retirer", "--comptes", d.Fichier, "--email", "b@exemple.fr", "--entreprise", "acme", "--pc", "poste-1").Code);

        Assert.Equal(0, Gerer("", "compte-nom", "--comptes", d.Fichier, "--email", "b@exemple.fr", "--nom", "Bé").Code);
        Assert.Equal(0, Gerer("", "compte-email", "--comptes", d.Fichier, "--login", "b@exemple.fr", "--email", "c@exemple.fr").Code);
        Assert.Equal("Bé", new Comptes(d.Fichier).Lire()["c@exemple.fr"].Nom);
        Assert.Contains("aucun appareil", Gerer("", "compte-appareils", "--comptes", d.Fichier, "--email", "c@exemple.fr").Sortie);
        Assert.Equal(2, Gerer("", "compte-deconnecter", "--comptes", d.Fichier, "--email", "b@exemple.fr").Code);
        Assert.Contains("inconnu", Gerer("", "compte-supprimer", "--comptes", d.Fichier, "--login", "b@exemple.fr").Sortie);
        Assert.Contains("supprime", Gerer("", "compte-supprimer", "--comptes", d.Fichier, "--login", "c@exemple.fr").Sortie);
        Assert.Empty(new Comptes(d.Fichier).Lire());
    }
}
