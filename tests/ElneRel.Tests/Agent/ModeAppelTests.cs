using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using ElneRel.Relais;
using ElneRel.Tests.Chaine;

namespace ElneRel.Tests.Agent;

/// <summary>L'agent `appel` sur 127.0.0.1 face à un concentrateur d'essai qui parle le côté poste avec le code
/// de Tunnel : annonce, sessions prêtes, signal d'ouverture, relais vers un équipement TCP ou UDP, TLS épinglé,
/// lignes signées envoyées au poste.</summary>
[Collection(nameof(AssistancePonctuelle))]
public sealed class ModeAppelTests : IDisposable
{
    readonly string _dossier = Directory.CreateTempSubdirectory("elnerel-agent-").FullName;
    readonly CancellationTokenSource _arret = new(TimeSpan.FromSeconds(60));

    // La voie et l'adresse du serveur sont celles du processus : un agent qui n'aboutit pas les fait tourner
    // (VoieEchouee) ; chaque essai, et ceux des autres classes après eux, repartent du domaine.
    public ModeAppelTests() => RemettreVoie();

    public void Dispose()
    {
        _arret.Cancel();
        Thread.Sleep(200);
        RemettreVoie();
        try { Directory.Delete(_dossier, true); } catch (IOException) { }
    }

    static void RemettreVoie()
    {
        (Tunnel.Voie, Tunnel.IpServeur) = (default, null);
        Tunnel.VoieReussie();
    }

    /// <summary>Le côté poste de maintenance : accueille les agents comme le concentrateur (premier octet,
    /// annonce lue par Tunnel), garde les sessions annoncées et retient les lignes E/A/F/B reçues.</summary>
    sealed class PosteEssai
    {
        readonly TcpListener _ecoute = new(IPAddress.Loopback, 0);
        readonly X509Certificate2? _certificat;
        public readonly Channel<(Tunnel.Annonce Annonce, Stream Flux, Socket Socket)> Sessions = Channel.CreateUnbounded<(Tunnel.Annonce, Stream, Socket)>();
        public readonly ConcurrentQueue<string> Lignes = new();
        public int Annonces;
        public int Port => ((IPEndPoint)_ecoute.LocalEndpoint).Port;

        public PosteEssai(CancellationToken jeton, X509Certificate2? certificat = null)
        {
            _certificat = certificat;
            _ecoute.Start();
            _ = Task.Run(async () =>
            {
                using var arret = jeton.Register(_ecoute.Stop);
                while (!jeton.IsCancellationRequested)
                {
                    Socket socket;
                    try { socket = await _ecoute.AcceptSocketAsync(jeton); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => AccueillirAsync(socket, jeton));
                }
            });
        }

        async Task AccueillirAsync(Socket socket, CancellationToken jeton)
        {
            try
            {
                Stream flux = await Tunnel.AccepterAsync(socket, _certificat, jeton);
                var premier = new byte[1];
                if (await flux.ReadAsync(premier, jeton) == 0) return;
                // L'état « ETAT » et l'annonce « ELNEREL » commencent par le même octet : le second les départage.
                var second = new byte[1];
                if (premier[0] == 'E' && await flux.ReadAsync(second, jeton) == 0) return;
                if (premier[0] is (byte)'F' or (byte)'A' or (byte)'B' || premier[0] == 'E' && second[0] == 'T')
                {
                    Lignes.Enqueue(Encoding.ASCII.GetString(premier[0] == 'E' ? [premier[0], second[0]] : premier)
                                   + await LireLigneAsync(flux, jeton));
                    await flux.WriteAsync("OK\n"u8.ToArray(), jeton);
                    await flux.DisposeAsync();
                    socket.Dispose();
                    return;
                }
                flux = premier[0] == 'E' ? new FluxRejoue(premier[0], new FluxRejoue(second[0], flux)) : new FluxRejoue(premier[0], flux);
                var annonce = await Tunnel.LireAnnonceAsync(flux, null, jeton);
                if (annonce is null) { socket.Dispose(); return; }
                if (annonce.Signee) await Tunnel.RepondreAnnonceAsync(flux, null, jeton, "entreprise-essai");
                Interlocked.Increment(ref Annonces);
                Sessions.Writer.TryWrite((annonce, flux, socket));
            }
            catch (Exception) { socket.Dispose(); }
        }

        /// <summary>Prend une session prête, comme le concentrateur à l'appel d'un outil.</summary>
        public async Task<(Tunnel.Annonce Annonce, Stream Flux, Socket Socket)> ProchaineAsync(CancellationToken jeton)
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
            delai.CancelAfter(TimeSpan.FromSeconds(15));
            return await Sessions.Reader.ReadAsync(delai.Token);
        }
    }

    static async Task<string> LireLigneAsync(Stream flux, CancellationToken jeton)
    {
        var octets = new List<byte>();
        var un = new byte[1];
        while (await flux.ReadAsync(un, jeton) == 1 && un[0] != '\n') octets.Add(un[0]);
        return Encoding.UTF8.GetString([.. octets]);
    }

    /// <summary>Un équipement TCP qui répond « ok: » suivi de ce qu'il reçoit.</summary>
    static int EquipementTcp(CancellationToken jeton)
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        _ = Task.Run(async () =>
        {
            using var arret = jeton.Register(ecoute.Stop);
            while (!jeton.IsCancellationRequested)
            {
                var client = await ecoute.AcceptTcpClientAsync(jeton);
                _ = Task.Run(async () =>
                {
                    using var c = client;
                    var flux = c.GetStream();
                    var tampon = new byte[256];
                    int n;
                    while ((n = await flux.ReadAsync(tampon, jeton)) > 0)
                        await flux.WriteAsync(Encoding.ASCII.GetBytes("ok:" + Encoding.ASCII.GetString(tampon, 0, n)), jeton);
                });
            }
        });
        return ((IPEndPoint)ecoute.LocalEndpoint).Port;
    }

    /// <summary>La clé du PC d'essai va dans un dossier temporaire commun, gardé : les autres essais du même
    /// processus gardent la même clé.</summary>
    static void DossierDuPoste()
    {
        if (Environment.GetEnvironmentVariable("ELNEREL_DOSSIER_POSTE") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("ELNEREL_DOSSIER_POSTE", Path.Combine(Path.GetTempPath(), "elnerel-essais-poste"));
    }

    (Task Execution, ConcurrentQueue<string> Journal) Agent(params string[] args)
    {
        var journal = new ConcurrentQueue<string>();
        var config = Configuration.Analyser(["appel", .. args]);
        var agent = new ModeAppel(new Contexte(config, new AffichageJournal(journal.Enqueue)));
        return (Task.Run(() => agent.ExecuterAsync(_arret.Token)), journal);
    }

    static async Task<string> EchangerAsync(Stream flux, string texte, int attendus, CancellationToken jeton)
    {
        await flux.WriteAsync(Encoding.ASCII.GetBytes(texte), jeton);
        await flux.FlushAsync(jeton);
        var tampon = new byte[attendus];
        Assert.True(await PompeTcp.LireExactementAsync(flux, tampon, jeton));
        return Encoding.ASCII.GetString(tampon);
    }

    static async Task<bool> AttendreAsync(Func<bool> condition, int secondes = 10)
    {
        var fin = DateTime.UtcNow.AddSeconds(secondes);
        while (DateTime.UtcNow < fin)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        return condition();
    }

    [Fact]
    public async Task UnEquipementTcpEstRelaieDeBoutEnBoutParLaSessionAnnoncee()
    {
        var jeton = _arret.Token;
        var poste = new PosteEssai(jeton);
        var equipement = EquipementTcp(jeton);
        var (_, journal) = Agent("--vers", $"127.0.0.1:{poste.Port}", "--site", "salle-verte",
            "--service", $"plc=127.0.0.1:{equipement}", "--sessions", "1");

        var (annonce, flux, _) = await poste.ProchaineAsync(jeton);
        Assert.Equal(("salle-verte", "plc", false, false), (annonce.Site, annonce.Service, annonce.Udp, annonce.Signee));
        Assert.True(await AttendreAsync(() => journal.Any(l => l.StartsWith("PRET : ", StringComparison.Ordinal))));

        await flux.WriteAsync(new byte[1], jeton); // signal d'ouverture
        Assert.Equal("ok:lecture 40001", await EchangerAsync(flux, "lecture 40001", 16, jeton));
        Assert.Equal("ok:ecriture", await EchangerAsync(flux, "ecriture", 11, jeton));

        // La session partie vers l'équipement, une autre vient prendre sa place dans la réserve.
        var (suivante, _, _) = await poste.ProchaineAsync(jeton);
        Assert.Equal("plc", suivante.Service);
    }

    [Fact]
    public async Task LesSessionsDemandeesSontTenuesPretesPourChaqueService()
    {
        var jeton = _arret.Token;
        var poste = new PosteEssai(jeton);
        Agent("--vers", $"127.0.0.1:{poste.Port}", "--service", "plc=127.0.0.1:1", "--service", "hmi=127.0.0.1:2",
            "--sessions", "3");

        var vues = new List<string>();
        for (var i = 0; i < 6; i++) vues.Add((await poste.ProchaineAsync(jeton)).Annonce.Service);
        Assert.Equal(3, vues.Count(s => s == "plc"));
        Assert.Equal(3, vues.Count(s => s == "hmi"));
        await Task.Delay(500, jeton);
        Assert.Equal(6, poste.Annonces); // pas plus tant qu'aucune n'est prise
    }

    [Fact]
    public async Task LaLiaisonTlsEpingleeAboutitEtUneAutreEmpreinteEstRefusee()
    {
        var jeton = _arret.Token;
        var certificat = Tunnel.ObtenirCertificat(Path.Combine(_dossier, "poste.pfx"), "essai", _ => { })!;
        var poste = new PosteEssai(jeton, certificat);
        var equipement = EquipementTcp(jeton);
        Agent("--vers", $"127.0.0.1:{poste.Port}", "--tls", "--empreinte", Tunnel.Empreinte(certificat),
            "--service", $"plc=127.0.0.1:{equipement}", "--sessions", "1");
        var (_, flux, _) = await poste.ProchaineAsync(jeton);
        await flux.WriteAsync(new byte[1], jeton);
        Assert.Equal("ok:tls", await EchangerAsync(flux, "tls", 6, jeton));

        // Une empreinte qui n'est pas celle du poste : aucune annonce ne passe, le problème est dit.
        var autre = new PosteEssai(jeton, certificat);
        var (_, journal) = Agent("--vers", $"127.0.0.1:{autre.Port}", "--tls", "--empreinte", new string('A', 64),
            "--service", $"plc=127.0.0.1:{equipement}", "--sessions", "1");
        Assert.True(await AttendreAsync(() => journal.Any(l => l.StartsWith("PROBLEME : ", StringComparison.Ordinal)
                                                               && l.Contains("127.0.0.1", StringComparison.Ordinal))));
        Assert.Contains(journal, l => l.Contains("empreinte refusee", StringComparison.Ordinal));
        Assert.Equal(0, autre.Annonces);
    }

    [Fact]
    public async Task UnEquipementUdpRecoitLesDatagrammesEtRenvoieSesReponses()
    {
        var jeton = _arret.Token;
        var poste = new PosteEssai(jeton);
        using var equipement = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var portEquipement = ((IPEndPoint)equipement.Client.LocalEndPoint!).Port;
        Agent("--vers", $"127.0.0.1:{poste.Port}", "--service-udp", $"capteur=127.0.0.1:{portEquipement}", "--sessions", "1");

        var (annonce, flux, _) = await poste.ProchaineAsync(jeton);
        Assert.True(annonce.Udp);
        await flux.WriteAsync(new byte[1], jeton);
        await PompeUdp.EcrireDatagrammeAsync(flux, "mesure?"u8.ToArray(), jeton);
        var recu = await equipement.ReceiveAsync(jeton);
        Assert.Equal("mesure?", Encoding.ASCII.GetString(recu.Buffer));
        await equipement.SendAsync("21.5"u8.ToArray(), recu.RemoteEndPoint, jeton);
        Assert.Equal("21.5", Encoding.ASCII.GetString((await PompeUdp.LireDatagrammeAsync(flux, jeton))!));
    }

    [Fact]
    public async Task LesReglagesImposesAvantLeSignalSontAppliquesPuisLaSessionSert()
    {
        var jeton = _arret.Token;
        var poste = new PosteEssai(jeton);
        var equipement = EquipementTcp(jeton);
        Agent("--vers", $"127.0.0.1:{poste.Port}", "--service", $"plc=127.0.0.1:{equipement}", "--sessions", "1");

        var (_, flux, _) = await poste.ProchaineAsync(jeton);
        var heure = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1_000;
        await flux.WriteAsync(new byte[] { 3 }, jeton);
        await flux.WriteAsync(Encoding.ASCII.GetBytes(EtatPc.EnTeteReglages(new ReglageAccord(true, 45, heure, false))), jeton);
        await flux.WriteAsync(new byte[1], jeton);
        try
        {
            Assert.Equal("ok:apres", await EchangerAsync(flux, "apres", 8, jeton));
            Assert.Equal(45, RegleAccord.Pc.Courant.Secondes);
        }
        finally
        {
            // Le réglage imposé (daté dans le futur) ne doit pas suivre les PC des autres essais de ce processus.
            if (Directory.Exists(ModeSupport.DossierDonnees)) File.Delete(Path.Combine(ModeSupport.DossierDonnees, "accord.txt"));
            RegleAccord.ChargerPc();
        }
    }

    [Fact]
    public async Task UnSignalInconnuUnEnTeteIllisibleOuUnPosteQuiRaccrocheFontRappelerLAgent()
    {
        var jeton = _arret.Token;
        var poste = new PosteEssai(jeton);
        Agent("--vers", $"127.0.0.1:{poste.Port}", "--service", "plc=127.0.0.1:1", "--sessions", "1");

        var (_, flux, _) = await poste.ProchaineAsync(jeton);
        await flux.WriteAsync(new byte[] { 9 }, jeton); // signal que l'agent ne connaît pas
        var (_, flux2, _) = await poste.ProchaineAsync(jeton);
        Assert.Equal(0, await flux.ReadAsync(new byte[1], jeton)); // la session au signal inconnu est fermée
        await flux2.WriteAsync(new byte[] { SessionLimitee.ReveilLimite }, jeton);
        await flux2.WriteAsync("LIMITE court 1700000000\n"u8.ToArray(), jeton); // en-tête de session limitée illisible
        var (_, _, socket2) = await poste.ProchaineAsync(jeton);
        Assert.Equal(0, await flux2.ReadAsync(new byte[1], jeton));
        socket2.Dispose(); // le poste raccroche une session prête
        var (annonce, _, _) = await poste.ProchaineAsync(jeton);
        Assert.Equal("plc", annonce.Service);
    }

    [Fact]
    public async Task UnPosteInjoignableEstDitUneFoisAvecLaCause()
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        var (_, journal) = Agent("--vers", $"127.0.0.1:{port}", "--service", "plc=127.0.0.1:1", "--sessions", "2");
        Assert.True(await AttendreAsync(() => journal.Any(l => l.StartsWith("PROBLEME : ", StringComparison.Ordinal))));
        await Task.Delay(2500);
        var problemes = journal.Where(l => l.StartsWith("PROBLEME : ", StringComparison.Ordinal)).ToList();
        Assert.Single(problemes);
        Assert.Contains($"refuse le port {port}", problemes[0]);
    }

    [Fact]
    public async Task UnPortFermeDesLePremierAppelFaitPasserALaVoieSuivanteApresTroisEchecs()
    {
        var port = Montage.PortLibre();
        var (_, journal) = Agent("--vers", $"127.0.0.1:{port}", "--vers-ip", "127.0.0.1", "--tls", "--empreinte", new string('A', 64),
            "--service", "plc=127.0.0.1:1", "--sessions", "1");
        Assert.True(await AttendreAsync(() => journal.Any(l => l.Contains("voie suivante : Ip", StringComparison.Ordinal)), 15),
            string.Join('\n', journal));
        // Le troisième refus fait passer à la voie suivante : deux sont déjà dits avant.
        var lignes = journal.ToList();
        Assert.Equal(2, lignes.Take(lignes.FindIndex(l => l.Contains("voie suivante", StringComparison.Ordinal)))
            .Count(l => l.StartsWith("[plc] ", StringComparison.Ordinal) && l.Contains($"refuse le port {port}", StringComparison.Ordinal)));
    }

    [Fact]
    public async Task AvecUneConsoleLAnnonceEstSigneeEtUnCodeFauxEstSignaleAuPoste()
    {
        var jeton = _arret.Token;
        DossierDuPoste();
        var poste = new PosteEssai(jeton);
        Agent("--vers", $"127.0.0.1:{poste.Port}", "--site", "accueil", "--console",
            "--journal-console", Path.Combine(_dossier, "console.log"), "--sessions", "1");

        var (annonce, _, _) = await poste.ProchaineAsync(jeton);
        Assert.True(annonce.Signee && annonce.ReglesLimite);
        Assert.Equal(ChiffrementBout.IdClient(), annonce.Id);
        Assert.True(await AttendreAsync(() => ModeAppel.Appartenance == "entreprise-essai")); // l'appartenance acquittée par le poste

        CodeFaux.Signaler("Technicien Essai");
        Assert.True(await AttendreAsync(() => poste.Lignes.Any(l => l.StartsWith("FAUX " + annonce.Id + " ", StringComparison.Ordinal))));
    }

    [Fact]
    public async Task LesSessionsDeConsoleOuvertesParLePosteSontServiesParLaConsoleDuPc()
    {
        var jeton = _arret.Token;
        DossierDuPoste();
        var poste = new PosteEssai(jeton);
        Agent("--vers", $"127.0.0.1:{poste.Port}", "--site", "accueil", "--console",
            "--journal-console", Path.Combine(_dossier, "console.log"), "--sessions", "1");

        // Session ordinaire, puis session limitée (en-tête LIMITE du poste) : la console répond aux deux,
        // et refuse ce qui n'ouvre pas le chiffrement de bout en bout.
        var (_, flux, _) = await poste.ProchaineAsync(jeton);
        await flux.WriteAsync(new byte[1], jeton);
        await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "ls", Chemin = "/" }, jeton);
        var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton);
        Assert.False(reponse.Ok);
        Assert.Contains("chiffrement", reponse.Erreur);

        var (_, limitee, _) = await poste.ProchaineAsync(jeton);
        await limitee.WriteAsync(new byte[] { SessionLimitee.ReveilLimite }, jeton);
        await limitee.WriteAsync(System.Text.Encoding.ASCII.GetBytes(SessionLimitee.EnTete(
            SessionLimitee.Identifiant("jeton-essai"), DateTime.UtcNow + SessionLimitee.DureeBillet)), jeton);
        await ConsoleProtocole.EcrireRequeteAsync(limitee, new Requete { Op = "ls", Chemin = "/" }, jeton);
        Assert.Contains("chiffrement", (await ConsoleProtocole.LireReponseAsync(limitee, jeton)).Erreur);
    }

    [Fact]
    public async Task LeVraiConcentrateurEtLAgentPortentUnEchangeTcpDeLOutilALEquipement()
    {
        var jeton = _arret.Token;
        var (agents, plc) = (Montage.PortLibre(), Montage.PortLibre());
        var journalPoste = new ConcurrentQueue<string>();
        var config = Configuration.Analyser(["concentrateur", "--certificat", Path.Combine(_dossier, "relais.pfx"),
            "--ecoute-agents", $"{agents}", "--cle", "secret-du-site", "--service", $"plc={plc}"]);
        _ = Task.Run(() => new ModeConcentrateur(new Contexte(config, new AffichageJournal(journalPoste.Enqueue))).ExecuterAsync(jeton));
        var equipement = EquipementTcp(jeton);
        Agent("--vers", $"127.0.0.1:{agents}", "--cle", "secret-du-site", "--site", "salle-verte",
            "--service", $"plc=127.0.0.1:{equipement}", "--sessions", "2");
        Assert.True(await AttendreAsync(() => journalPoste.Any(l => l.Contains("site \"salle-verte\" connecte", StringComparison.Ordinal))));

        // L'outil du poste de maintenance se branche sur le port local du service, comme un automate.
        using var outil = new TcpClient();
        await outil.ConnectAsync(IPAddress.Loopback, plc, jeton);
        Assert.Equal("ok:lecture 40001", await EchangerAsync(outil.GetStream(), "lecture 40001", 16, jeton));
    }
}
