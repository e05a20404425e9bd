using ElneRel.Relais;

namespace ElneRel.Tests.Relais;

/// <summary>Trames de la console : JSON, blocs de fichier et garde-fou de longueur.</summary>
public class ConsoleProtocoleTests
{
    [Fact]
    public async Task RequeteReponseEtFichierTraversentLaLiaison()
    {
        var flux = new MemoryStream();
        await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "put", Chemin = "/tmp/a", Taille = 5, X = 0.25 }, default);
        await ConsoleProtocole.EnvoyerFluxAsync(flux, new MemoryStream("bonjour"u8.ToArray()), default);
        await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec("refuse"), default);
        flux.Position = 0;

        var requete = await ConsoleProtocole.LireRequeteAsync(flux, default);
        Assert.Equal(new Requete { Op = "put", Chemin = "/tmp/a", Taille = 5, X = 0.25 }, requete);
        var copie = new MemoryStream();
        var (taille, sha) = await ConsoleProtocole.RecevoirFluxAsync(flux, copie, default);
        Assert.Equal(7, taille);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("bonjour"u8)), sha);
        var reponse = await ConsoleProtocole.LireReponseAsync(flux, default);
        Assert.False(reponse.Ok);
        Assert.Equal("refuse", reponse.Erreur);
    }

    [Fact]
    public async Task UneLongueurAuDelaDuPlafondEstRefuseeAvantAllocation()
    {
        var flux = new MemoryStream([ConsoleProtocole.TypeJson, 0x00, 0x01, 0x00, 0x01]);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ConsoleProtocole.LireAsync(flux, default, ConsoleProtocole.TailleMaxAvantAuthentification));
    }
}
