using System.Text.Json;
using ElneRel.Relais;

namespace ElneRel.Tests.ComptesRelais;

/// <summary>Le stockage par défaut : des fichiers JSON écrits d'un seul tenant à côté du fichier des comptes.</summary>
[Collection("ComptesRelais")]
public class StockageTests
{
    [Fact]
    public void LesComptesEntreprisesEtSessionsSontDesFichiersJsonVoisins()
    {
        Assert.IsType<StockageFichiers>(Stockage.Courant);
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        Assert.Null(comptes.AjouterEntreprise("acme", "Acme"));
        var secret = comptes.Ajouter("tech@acme.fr", "Tech", "motdepasse-10", false, "acme");
        comptes.Connecter("tech@acme.fr", "motdepasse-10", Dossier.Totp(secret));

        Assert.Equal(["comptes.json", "entreprises.json", "sessions.json"], Directory.GetFiles(d.Chemin).Select(Path.GetFileName).Order());
        using var fichier = JsonDocument.Parse(File.ReadAllText(d.Fichier));
        var compte = fichier.RootElement.GetProperty("tech@acme.fr");
        Assert.Equal("acme", compte.GetProperty("Entreprise").GetString());
        Assert.NotEqual("motdepasse-10", compte.GetProperty("Condense").GetString());
        // Les clés se lisent sans casse.
        Assert.True(Stockage.Courant.LireDictionnaire<Comptes.Compte>("comptes", d.Fichier).ContainsKey("TECH@acme.fr"));
    }

    [Fact]
    public void UnFichierAbsentOuVideVautVideEtUnFichierAbimeSeSignale()
    {
        using var d = new Dossier();
        var fichier = Path.Combine(d.Chemin, "sous", "x.json");
        Assert.Empty(Stockage.Courant.LireDictionnaire<int>("x", fichier));
        Assert.Empty(Stockage.Courant.LireListe<int>("x", fichier));

        Stockage.Courant.EcrireListe("x", fichier, [1, 2, 3]);
        Assert.Equal([1, 2, 3], Stockage.Courant.LireListe<int>("x", fichier));
        Assert.Equal(["x.json"], Directory.GetFiles(Path.GetDirectoryName(fichier)!).Select(Path.GetFileName));

        File.WriteAllText(fichier, "");
        Assert.Empty(Stockage.Courant.LireListe<int>("x", fichier));
        File.WriteAllText(fichier, "[1, 2");
        Assert.ThrowsAny<JsonException>(() => Stockage.Courant.LireListe<int>("x", fichier));
        // Un fichier des sessions abîmé n'empêche pas de démarrer : les sessions sont perdues.
        File.WriteAllText(Path.Combine(d.Chemin, "sessions.json"), "{abime");
        Assert.Equal(0, new Comptes(d.Fichier).SessionsOuvertes);
    }
}
