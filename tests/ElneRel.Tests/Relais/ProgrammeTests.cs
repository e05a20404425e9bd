using ElneRel.Relais;

namespace ElneRel.Tests.Relais;

/// <summary>Démarrage de elnerel-relais : le premier mot choisit le mode.</summary>
public class ProgrammeTests
{
    private static (int Code, string Sortie, string Erreur) Lancer(params string[] args)
    {
        var (sortie, erreur) = (new StringWriter(), new StringWriter());
        var (ancienneSortie, ancienneErreur) = (Console.Out, Console.Error);
        Console.SetOut(sortie);
        Console.SetError(erreur);
        try { return (Programme.Main(args), sortie.ToString(), erreur.ToString()); }
        finally
        {
            Console.SetOut(ancienneSortie);
            Console.SetError(ancienneErreur);
        }
    }

    [Fact]
    public void UnMotInconnuEstRefuseAvecLaListeDesModes()
    {
        var (code, _, erreur) = Lancer("nimporte-quoi", "--vers", "127.0.0.1:7010");
        Assert.Equal(2, code);
        Assert.Contains("mode inconnu \"nimporte-quoi\"", erreur);
        Assert.Contains("trace", erreur);
    }

    [Fact]
    public void LaVersionSAfficheSansLancerDeMode()
    {
        var (code, sortie, _) = Lancer("--version");
        Assert.Equal(0, code);
        Assert.Equal(Identite.Libelle, sortie.Trim());
    }

    [Fact]
    public void LaTraceSAfficheParSonMot()
    {
        var (code, _, erreur) = Lancer("trace");
        Assert.Equal(0, code);
        Assert.Contains(TraceSupport.Fichier, erreur);
    }
}
