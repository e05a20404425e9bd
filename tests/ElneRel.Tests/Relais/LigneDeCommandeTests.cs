using ElneRel.Relais;

namespace ElneRel.Tests.Relais;

/// <summary>Ligne de commande : valeurs intégrées et analyse des options.</summary>
public class LigneDeCommandeTests
{
    [Fact]
    public void LesValeursIntegreesCompletentUnAppelSansEcraserLaLigne()
    {
        var ligne = ValeursIntegrees.Completer(["--vers", "127.0.0.1:7010"], "serveur.example:7010", "EMPREINTE", "", "site1");
        Assert.Equal(["appel", "--vers", "127.0.0.1:7010", "--empreinte", "EMPREINTE", "--site", "site1", "--tls", "--console"], ligne);
    }

    [Fact]
    public void SansConsoleEtAideRestentTelsQuels()
    {
        Assert.DoesNotContain("--console", ValeursIntegrees.Completer(["appel", "--sans-console"], "h:1", "", "", ""));
        Assert.Equal(["--aide"], ValeursIntegrees.Completer(["--aide"], "h:1", "E", "", ""));
        Assert.Equal(["concentrateur", "--annuaire", "5099"], ValeursIntegrees.Completer(["concentrateur", "--annuaire", "5099"], "h:1", "E", "", ""));
    }

    [Fact]
    public void LesServicesSontLusEtUnServiceMalFormeEstRefuse()
    {
        var config = Configuration.Analyser(["appel", "--service", "plc=127.0.0.1:502", "--service-udp", "son=127.0.0.1", "--tls"]);
        Assert.Equal("appel", config.Mode);
        Assert.True(config.Drapeau("tls"));
        Assert.Equal([("plc", "127.0.0.1", 502), ("son", "127.0.0.1", 502)],
            config.Services.Select(s => (s.Nom, s.SeparerCible().Hote, s.SeparerCible().Port)));
        Assert.True(config.Services[1].Udp);
        Assert.Throws<ArgumentException>(() => Configuration.Analyser(["appel", "--service", "plc"]));
    }
}
