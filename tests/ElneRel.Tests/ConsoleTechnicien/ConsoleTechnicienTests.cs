using System.Net;
using System.Net.Sockets;
using ElneRel.Relais;

namespace ElneRel.Tests.ConsoleTechnicien;

/// <summary>Un concentrateur de façade sur 127.0.0.1 : chaque liaison reçoit une requête, notée,
/// et la réponse que le test a choisie pour elle.</summary>
internal sealed class ConcentrateurFacade : IAsyncDisposable
{
    private readonly TcpListener _ecoute = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _fin = new();
    private readonly Task _boucle;
    public List<Requete> Recues { get; } = [];

    public ConcentrateurFacade(Func<Requete, Reponse> repondre)
    {
        _ecoute.Start();
        _boucle = Task.Run(async () =>
        {
            while (!_fin.IsCancellationRequested)
            {
                using var socket = await _ecoute.AcceptSocketAsync(_fin.Token);
                await using var flux = new NetworkStream(socket, ownsSocket: false);
                try
                {
                    var requete = await ConsoleProtocole.LireRequeteAsync(flux, _fin.Token);
                    if (requete is null) continue;
                    lock (Recues) Recues.Add(requete);
                    await ConsoleProtocole.EcrireReponseAsync(flux, repondre(requete), _fin.Token);
                }
                catch (IOException) { }  // une liaison coupée par l'autre bout n'arrête pas la façade
            }
        });
    }

    public int Port => ((IPEndPoint)_ecoute.LocalEndpoint).Port;

    public async ValueTask DisposeAsync()
    {
        _fin.Cancel();
        _ecoute.Stop();
        try { await _boucle; } catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }
}

/// <summary>La console du technicien jusqu'au concentrateur : relier un PC, ses refus, et la trace.</summary>
[Collection("Console")]
public class ConsoleClientTests
{
    private static async Task<(int Code, string Sortie, string Erreur)> LancerAsync(params string[] args)
    {
        var (ancienneSortie, ancienneErreur) = (Console.Out, Console.Error);
        var (sortie, erreur) = (new StringWriter(), new StringWriter());
        Console.SetOut(sortie);
        Console.SetError(erreur);
        try
        {
            var code = await ConsoleClient.ExecuterAsync(args, CancellationToken.None);
            return (code, sortie.ToString(), erreur.ToString());
        }
        finally
        {
            Console.SetOut(ancienneSortie);
            Console.SetError(ancienneErreur);
        }
    }

    [Fact]
    public async Task UnPcInconnuDonneLeRefusDuConcentrateurEtLaTraceLeNote()
    {
        var refus = $"PC-{Guid.NewGuid():N} : pas de liaison, le PC n'est pas connecte";
        await using var hub = new ConcentrateurFacade(_ => Reponse.Echec(refus));
        var avant = File.Exists(TraceSupport.FichierJson) ? new FileInfo(TraceSupport.FichierJson).Length : 0;

        var (code, _, erreur) = await LancerAsync("ls", "/tmp", "--client", "PC-INCONNU", "--port", hub.Port.ToString());

        Assert.Equal(3, code);
        Assert.Contains("ERREUR : " + refus, erreur);
        var relier = Assert.Single(hub.Recues);
        Assert.Equal(("relier", "PC-INCONNU"), (relier.Op, relier.Texte));
        // La console a activé la trace : l'échange refusé y est, avec le PC visé pour site.
        Assert.True(TraceSupport.Actif);
        using var lecture = new FileStream(TraceSupport.FichierJson, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        lecture.Position = Math.Min(avant, lecture.Length);
        var lignes = (await new StreamReader(lecture).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var echange = Assert.Single(lignes.Select(TraceSupport.Lire), e => e?.Resultat == refus)!;
        Assert.Equal(("relier", "PC-INCONNU", false, "cli"), (echange.Op, echange.Site, echange.Reussi, echange.Origine));
        // « trace » la montre en clair.
        var (_, affichee, _) = await LancerTraceAsync();
        Assert.Contains("PC-INCONNU  >> relier", affichee);
        Assert.Contains("<< ERREUR : " + refus, affichee);
    }

    private static async Task<(int, string, string)> LancerTraceAsync()
    {
        var ancienne = Console.Out;
        var (sortie, erreur) = (new StringWriter(), new StringWriter());
        var ancienneErreur = Console.Error;
        Console.SetOut(sortie);
        Console.SetError(erreur);
        try { return (await TraceSupport.AfficherAsync(["trace"], CancellationToken.None), sortie.ToString(), erreur.ToString()); }
        finally
        {
            Console.SetOut(ancienne);
            Console.SetError(ancienneErreur);
        }
    }

    [Fact]
    public async Task SansConcentrateurLeMessageNommeLePort()
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();

        var (code, _, erreur) = await LancerAsync("info", "--client", "PC-1", "--port", port.ToString());

        Assert.Equal(3, code);
        Assert.Contains("ERREUR : connexion au concentrateur impossible", erreur);
        Assert.Contains("--hote/--port", erreur);
    }
}

/// <summary>Les demandes du technicien au serveur seul : ce qui part, ce qui revient, les refus.</summary>
public class LiaisonConsoleTests
{
    [Fact]
    public async Task LesDemandesAuServeurPortentLeursChampsEtRendentSaReponse()
    {
        var fiches = new List<FicheClient>
        {
            new("pc-1", "Accueil", "Bureau", null, true, "2026-01-01", "valtavio", "123456789", "ACCUEIL", null, null),
            new("pc-2", null, null, null, false, "2026-01-01", "valtavio", null, "COMPTA", null, null),
        };
        await using var hub = new ConcentrateurFacade(r => r.Op switch
        {
            "annuaire" => new Reponse { Ok = true, Fiches = fiches },
            "historique" => new Reponse { Ok = true, SortieStandard = "ligne 1\nligne 2" },
            _ => new Reponse { Ok = true, SortieStandard = "fait : " + r.Op },
        });

        var annuaire = await LiaisonConsole.AnnuaireAsync("127.0.0.1", hub.Port, CancellationToken.None);
        var historique = await LiaisonConsole.HistoriqueAsync("127.0.0.1", hub.Port, CancellationToken.None);
        await LiaisonConsole.ModifierFicheAsync("127.0.0.1", hub.Port, "pc-1", "Accueil", "Bureau", "imprimante", false, CancellationToken.None);
        await LiaisonConsole.ModifierFicheAsync("127.0.0.1", hub.Port, "pc-2", null, null, null, true, CancellationToken.None);
        await LiaisonConsole.NommerPourMoiAsync("127.0.0.1", hub.Port, "pc-1", "Mon accueil", "Perso", CancellationToken.None);
        var admin = await LiaisonConsole.AdministrerAsync("127.0.0.1", hub.Port, new Requete { Op = "comptes" }, CancellationToken.None);
        var connectes = await ModeSupport.ClientsConnectesAsync(new ModeSupport.ReglagesSupport(Annuaire: hub.Port), CancellationToken.None);

        Assert.Equal(["pc-1", "pc-2"], annuaire.Select(f => f.Pc));
        Assert.Equal("ligne 1\nligne 2", historique);
        Assert.Equal("fait : comptes", admin);
        Assert.Equal(["pc-1"], connectes);
        Assert.Collection(hub.Recues,
            r => Assert.Equal("annuaire", r.Op),
            r => Assert.Equal("historique", r.Op),
            r => Assert.Equal(("fiche", "pc-1", "Accueil", "Bureau", "imprimante"), (r.Op, r.Texte, r.Commande, r.Dossier, r.Arguments)),
            r => Assert.Equal(("oublier", "pc-2"), (r.Op, r.Texte)),
            r => Assert.Equal(("pc-perso", "pc-1", "Mon accueil", "Perso"), (r.Op, r.Texte, r.Commande, r.Dossier)),
            r => Assert.Equal("comptes", r.Op),
            r => Assert.Equal("annuaire", r.Op));
    }

    [Fact]
    public async Task UnRefusDuServeurDevientSonMessageEtUnAnnuaireAbsentEstNomme()
    {
        await using var hub = new ConcentrateurFacade(_ => Reponse.Echec("reserve a VALTAVIO"));
        var refus = await Assert.ThrowsAsync<InvalidOperationException>(
            () => LiaisonConsole.MoiAsync("127.0.0.1", hub.Port, CancellationToken.None));
        Assert.Equal("reserve a VALTAVIO", refus.Message);

        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        var absent = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ModeSupport.AssurerTunnelAsync(new ModeSupport.ReglagesSupport(Annuaire: port)));
        Assert.Contains($"127.0.0.1:{port}", absent.Message);
    }
}

/// <summary>Les versions des clients et leur mise à jour, lues par l'annuaire local.</summary>
[Collection("Console")]
public class VersionsSupportTests
{
    [Fact]
    public async Task LesVersionsListentLesPcConnectesEtNommentCeuxQuiNeRepondentPas()
    {
        var fiches = new List<FicheClient>
        {
            new("pc-muet", null, null, null, true, "2026-01-01", "valtavio", null, "MUET", null, null),
            new("pc-eteint", null, null, null, false, "2026-01-01", "valtavio", null, "ETEINT", null, null),
        };
        await using var hub = new ConcentrateurFacade(r => r.Op == "annuaire"
            ? new Reponse { Ok = true, Fiches = fiches }
            : Reponse.Echec("client hors ligne"));
        var (ancienne, sortie) = (Console.Out, new StringWriter());
        Console.SetOut(sortie);
        int code;
        try { code = await VersionsSupport.VersionsAsync(new ModeSupport.ReglagesSupport(Annuaire: hub.Port), CancellationToken.None); }
        finally { Console.SetOut(ancienne); }

        Assert.Equal(0, code);
        Assert.Contains("Ce poste :", sortie.ToString());
        Assert.Matches(@"pc-muet\s+ne repond pas", sortie.ToString());
        Assert.DoesNotContain("pc-eteint", sortie.ToString());
        Assert.Contains(hub.Recues, r => r.Op == "relier" && r.Texte == "pc-muet");
    }

    [Fact]
    public async Task SansVersionDeReferenceLaMiseAJourNePartPas()
    {
        Assert.False(File.Exists(VersionsSupport.ClientDeReference));
        var (ancienne, erreur) = (Console.Error, new StringWriter());
        Console.SetError(erreur);
        int code;
        try { code = await VersionsSupport.MettreAJourAsync("PC1", 1, false, CancellationToken.None, "pc-1"); }
        finally { Console.SetError(ancienne); }

        Assert.Equal(2, code);
        Assert.StartsWith("ERREUR : version de reference introuvable", erreur.ToString());
    }
}

/// <summary>Les touches de la console : noms, notation SendKeys, ordre d'appui et de relâche.</summary>
public class GestesTests
{
    [Fact]
    public void LesSequencesDonnentLesAccordsEtLesTextes()
    {
        Assert.Equal([0x11, 0x10, 0x1B], Assert.Single(ConsoleClient.Gestes("ctrl+shift+esc")).Touches);
        Assert.Equal([0x12, 0x73], Assert.Single(ConsoleClient.Gestes("alt+f4")).Touches);
        Assert.Equal([0x11, 'S'], Assert.Single(ConsoleClient.Gestes("^s")).Touches);
        // Un mot qui n'est pas un nom de touche est tapé tel quel.
        Assert.Equal("bonjour", Assert.Single(ConsoleClient.Gestes("bonjour")).Texte);
        Assert.Collection(ConsoleClient.Gestes("ab{ENTER 2}"),
            g => Assert.Equal("ab", g.Texte),
            g => Assert.Equal([0x0D], g.Touches),
            g => Assert.Equal([0x0D], g.Touches));
        Assert.Throws<ArgumentException>(() => ServeurMcp.CodesTouches("ctrl+truc"));
        Assert.Throws<ArgumentException>(() => ConsoleClient.Gestes("{TRUC}"));
        Assert.Throws<ArgumentException>(() => ConsoleClient.Gestes("x^"));
    }

    [Fact]
    public void UnAccordSAppuieDansLOrdreEtSeRelacheALEnvers()
    {
        var requetes = ConsoleClient.Requetes(new ConsoleClient.Geste(null, [0x11, 0x10, 0x1B])).ToList();
        Assert.Equal(["touche-bas", "touche-bas", "touche-bas", "touche-haut", "touche-haut", "touche-haut"], requetes.Select(r => r.Action));
        Assert.Equal([0x11, 0x10, 0x1B, 0x1B, 0x10, 0x11], requetes.Select(r => r.Touche));
    }
}

/// <summary>Le service Windows vu d'ailleurs : sc.exe absent, arguments encodés dans la ligne du service.</summary>
public class ServiceWindowsTests
{
    [Fact]
    public async Task HorsWindowsScExeNeSeLancePasEtLesArgumentsSeRelisent()
    {
        if (OperatingSystem.IsWindows()) return;  // sc.exe y existe
        var messages = new List<string>();
        var code = ServiceWindows.Installer(Configuration.Analyser(["installer", "--nom", "essai", "--mode-service", "appel", "--service", "plc=127.0.0.1:502"]), messages.Add);
        Assert.NotEqual(0, code);
        Assert.Contains("impossible de lancer sc.exe", messages);
        Assert.Contains(messages, m => m.StartsWith("echec de la creation du service", StringComparison.Ordinal));
        Assert.Contains("arguments du service : appel --service plc=127.0.0.1:502", messages);

        var sansService = new List<string>();
        Assert.Equal(1, ServiceWindows.Installer(Configuration.Analyser(["installer", "--nom", "essai"]), sansService.Add));
        Assert.StartsWith("ERREUR : preciser le mode", sansService[0]);

        var etat = new List<string>();
        Assert.Equal(1, ServiceWindows.Etat(Configuration.Analyser(["etat", "--nom", "essai"]), etat.Add));
        Assert.Equal(["service non installe depuis cet executable", "impossible de lancer sc.exe"], etat);
        var sansConfig = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ServiceWindows.ExecuterCommeServiceAsync(Configuration.Analyser(["service", "--nom", "essai"])));
        Assert.StartsWith("aucun argument", sansConfig.Message);

        var ligne = "appel --vers 127.0.0.1:7010 --service \"plc=127.0.0.1:502\"";
        Assert.Equal(ligne, ServiceWindows.ExtraireArgumentsDuBinPath($"BINARY_PATH_NAME : \"C:\\elnerel-relais.exe\" service --nom x --config {ServiceWindows.Encoder(ligne)}\""));
        Assert.Null(ServiceWindows.ExtraireArgumentsDuBinPath("BINARY_PATH_NAME : C:\\autre.exe"));
    }
}
