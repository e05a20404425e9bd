using System.Collections.Concurrent;
using System.Security.Cryptography;
using ElneRel.Relais;

namespace ElneRel.Tests.Agent;

/// <summary>Le téléchargement en arrière-plan d'une mise à jour : débit freiné sous la limite tant que personne
/// n'attend, fichier vérifié par son empreinte.</summary>
public sealed class TelechargementFondTests
{
    [Fact]
    public async Task LeFondSeTelechargeSousLaLimiteDeDebitPuisEstPret()
    {
        var dossier = Directory.CreateTempSubdirectory("elnerel-fond-").FullName;
        try
        {
            var contenu = RandomNumberGenerator.GetBytes(200_000);
            var sha = Convert.ToHexString(SHA256.HashData(contenu));
            var pauses = new ConcurrentQueue<TimeSpan>();
            var fond = new TelechargementFond(dossier, "ElneRel-Client", ".exe", limite: () => 100_000,
                attendre: (pause, _) => { pauses.Enqueue(pause); return Task.CompletedTask; });
            fond.Viser(sha, (debut, _) => Task.FromResult(new TelechargementFond.Lecture(
                new MemoryStream(contenu[(int)debut..]), debut, contenu.Length)));

            var fin = DateTime.UtcNow.AddSeconds(20);
            while (fond.Actuel.Etape != TelechargementFond.Etape.Pret && DateTime.UtcNow < fin) await Task.Delay(50);
            Assert.Equal(TelechargementFond.Etape.Pret, fond.Actuel.Etape);
            // Les pauses ne durent pas ici : la dernière porte l'avance prise sur 200 000 octets à 100 000 octets
            // par seconde, soit près de deux secondes.
            Assert.InRange(pauses.Max().TotalSeconds, 1.5, 2.05);
            var chemin = Assert.Single(Directory.GetFiles(dossier, "ElneRel-Client-*.exe"));
            Assert.Equal(contenu, await File.ReadAllBytesAsync(chemin));
        }
        finally { Directory.Delete(dossier, true); }
    }

    [Fact]
    public async Task UnAppelantArriveApresDeuxEchecsLaisseEncoreTroisEssais()
    {
        var dossier = Directory.CreateTempSubdirectory("elnerel-fond-").FullName;
        try
        {
            var contenu = RandomNumberGenerator.GetBytes(1_000);
            int lectures = 0, pauses = 0;
            // La deuxième pause dure jusqu'au réveil par l'appelant, les autres 200 ms ; les quatre premières lectures restent muettes.
            var fond = new TelechargementFond(dossier, "ElneRel-Client", ".exe", blocage: TimeSpan.FromMilliseconds(300),
                attendre: (_, jeton) => Task.Delay(Interlocked.Increment(ref pauses) == 2 ? Timeout.Infinite : 200, jeton));
            fond.Viser(Convert.ToHexString(SHA256.HashData(contenu)), (debut, _) => Task.FromResult(new TelechargementFond.Lecture(
                Interlocked.Increment(ref lectures) <= 4 ? new System.IO.Pipelines.Pipe().Reader.AsStream() : new MemoryStream(contenu),
                0, contenu.Length)));

            var fin = DateTime.UtcNow.AddSeconds(20);
            while (fond.Actuel is not { Etape: TelechargementFond.Etape.Attente, Echecs: 2 } && DateTime.UtcNow < fin) await Task.Delay(20);
            var chemin = await fond.AttendreAsync(null, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal(contenu, await File.ReadAllBytesAsync(chemin));
            Assert.Equal(5, lectures);
        }
        finally { Directory.Delete(dossier, true); }
    }

    [Fact]
    public void SansLimiteLeMorceauEstLeTamponEtAucunePauseNEstDemandee()
    {
        var frein = new FreinDebit();
        Assert.Equal(65_536, FreinDebit.Morceau(null, 65_536));
        Assert.Equal(FreinDebit.MorceauMin, FreinDebit.Morceau(1_000, 65_536));
        Assert.Equal(10_000, FreinDebit.Morceau(100_000, 65_536));
        Assert.Equal(TimeSpan.Zero, frein.Apres(1_000_000, null, 0.1));
        Assert.Equal(TimeSpan.Zero, frein.Apres(50_000, 100_000, 0.1)); // la limite arrive : le compte part d'ici
        Assert.Equal(0.4, frein.Apres(50_000, 100_000, 0.2).TotalSeconds, 3);
    }
}
