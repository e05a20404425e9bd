using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ElneRel.Relais;
using ElneRel.Tests.Chaine;

namespace ElneRel.Tests.Concentrateur;

/// <summary>Le concentrateur sur 127.0.0.1 : annonce des agents, équipements relayés en TCP et en UDP,
/// WebSocket et canal intérieur, téléchargement, annuaire local et entretien de la réserve.</summary>
public sealed class ConcentrateurTests : IDisposable
{
    readonly string _dossier = Directory.CreateTempSubdirectory("elnerel-concentrateur-").FullName;
    readonly CancellationTokenSource _arret = new(TimeSpan.FromSeconds(60));

    public void Dispose()
    {
        _arret.Cancel();
        try { Directory.Delete(_dossier, true); } catch (IOException) { }
    }

    /// <summary>Un concentrateur lancé comme par la ligne de commande, son journal retenu.</summary>
    sealed class Hub
    {
        public readonly ConcurrentQueue<string> Journal = new();
        public Task Execution = Task.CompletedTask;

        public async Task<bool> AttendreAsync(string texte, int secondes = 10)
        {
            var fin = DateTime.UtcNow.AddSeconds(secondes);
            while (DateTime.UtcNow < fin)
            {
                if (Journal.Any(l => l.Contains(texte, StringComparison.Ordinal))) return true;
                if (Execution.IsFaulted) throw Execution.Exception!;
                await Task.Delay(50);
            }
            return false;
        }
    }

    Hub Lancer(params string[] args)
    {
        var hub = new Hub();
        var config = Configuration.Analyser(["concentrateur", "--certificat", Path.Combine(_dossier, "relais.pfx"), .. args]);
        var mode = new ModeConcentrateur(new Contexte(config, new AffichageJournal(hub.Journal.Enqueue)));
        hub.Execution = Task.Run(() => mode.ExecuterAsync(_arret.Token));
        return hub;
    }

    static int PortUdpLibre()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    /// <summary>Connexion TCP, réessayée le temps que le concentrateur ouvre ses ports.</summary>
    static async Task<TcpClient> ConnecterAsync(int port)
    {
        for (var essai = 0; ; essai++)
        {
            var client = new TcpClient { NoDelay = true };
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port);
                return client;
            }
            catch (SocketException) when (essai < 100)
            {
                client.Dispose();
                await Task.Delay(50);
            }
        }
    }

    static async Task<string?> LireLigneAsync(Stream flux, CancellationToken jeton)
    {
        var octets = new List<byte>();
        var un = new byte[1];
        while (true)
        {
            if (await flux.ReadAsync(un, jeton) == 0) return octets.Count == 0 ? null : Encoding.UTF8.GetString([.. octets]);
            if (un[0] == '\n') return Encoding.UTF8.GetString([.. octets]);
            octets.Add(un[0]);
        }
    }

    /// <summary>Un équipement TCP derrière l'agent : il renvoie chaque ligne précédée de « plc: ».</summary>
    static (int Port, Task Service) Equipement(CancellationToken jeton)
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var service = Task.Run(async () =>
        {
            using var arret = jeton.Register(ecoute.Stop);
            while (!jeton.IsCancellationRequested)
            {
                var client = await ecoute.AcceptTcpClientAsync(jeton);
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var flux = client.GetStream();
                        while (await LireLigneAsync(flux, jeton) is { } ligne)
                            await flux.WriteAsync(Encoding.UTF8.GetBytes("plc:" + ligne + "\n"), jeton);
                    }
                }, jeton);
            }
        }, jeton);
        return (((IPEndPoint)ecoute.LocalEndpoint).Port, service);
    }

    /// <summary>Le travail d'un agent sur une session : attendre le signal d'ouverture, puis relier l'équipement.</summary>
    static async Task TenirSessionAsync(Stream tunnel, int portEquipement, CancellationToken jeton)
    {
        var signal = new byte[1];
        Assert.Equal(1, await tunnel.ReadAsync(signal, jeton));
        Assert.Equal(0, signal[0]);
        using var equipement = new TcpClient();
        await equipement.ConnectAsync(IPAddress.Loopback, portEquipement, jeton);
        await PompeTcp.RelayerAsync(tunnel, equipement.GetStream(), jeton: jeton);
    }

    [Fact]
    public async Task UnAgentAnnonceRendLEquipementJoignableEtLAnnuaireRepond()
    {
        var jeton = _arret.Token;
        var (portEquipement, _) = Equipement(jeton);
        int agents = Montage.PortLibre(), annuaire = Montage.PortLibre(), plc = Montage.PortLibre();
        var hub = Lancer("--ecoute-agents", $"{agents}", "--annuaire", $"{annuaire}", "--cle", "secret-du-site", "--service", $"plc={plc}");

        using var agent = await ConnecterAsync(agents);
        var tunnel = agent.GetStream();
        await Tunnel.AnnoncerAsync(tunnel, "site-nord", "plc", false, "secret-du-site", jeton);
        var session = TenirSessionAsync(tunnel, portEquipement, jeton);
        Assert.True(await hub.AttendreAsync("site \"site-nord\" connecte"), string.Join('\n', hub.Journal));

        using var outil = await ConnecterAsync(plc);
        var flux = outil.GetStream();
        await flux.WriteAsync("lire 40001\n"u8.ToArray(), jeton);
        Assert.Equal("plc:lire 40001", await LireLigneAsync(flux, jeton));
        await flux.WriteAsync("ecrire 40002\n"u8.ToArray(), jeton);
        Assert.Equal("plc:ecrire 40002", await LireLigneAsync(flux, jeton));
        outil.Close();
        await session.WaitAsync(TimeSpan.FromSeconds(10));

        using var technicien = await ConnecterAsync(annuaire);
        var console = technicien.GetStream();
        await ConsoleProtocole.EcrireRequeteAsync(console, new Requete { Op = "annuaire" }, jeton);
        var reponse = await ConsoleProtocole.LireReponseAsync(console, jeton);
        Assert.True(reponse.Ok, reponse.Erreur);
        Assert.NotNull(reponse.Fiches);
    }

    [Fact]
    public async Task SansAgentLePortRelayeFermeEtUneAnnonceMalScelleeNEstPasGardee()
    {
        var jeton = _arret.Token;
        int agents = Montage.PortLibre(), plc = Montage.PortLibre();
        var hub = Lancer("--ecoute-agents", $"{agents}", "--cle", "bon-secret", "--service", $"plc={plc}");

        // Aucun agent : la connexion locale est acceptée puis fermée, et le problème est dit une fois.
        using (var outil = await ConnecterAsync(plc))
            Assert.Equal(0, await outil.GetStream().ReadAsync(new byte[1], jeton));
        Assert.True(await hub.AttendreAsync("aucun agent ne s'est presente"));

        // Mauvais mot de passe : l'agent est refusé et sa liaison fermée.
        using var intrus = await ConnecterAsync(agents);
        await Tunnel.AnnoncerAsync(intrus.GetStream(), "site-sud", "plc", false, "mauvais-secret", jeton);
        Assert.Equal(0, await intrus.GetStream().ReadAsync(new byte[1], jeton));
        Assert.True(await hub.AttendreAsync("a ete refuse"));
        using (var outil = await ConnecterAsync(plc))
            Assert.Equal(0, await outil.GetStream().ReadAsync(new byte[1], jeton));
    }

    [Fact]
    public async Task UneAnnonceSigneeEstVerifieeEtReserveeAuxConsoles()
    {
        var jeton = _arret.Token;
        int agents = Montage.PortLibre(), plc = Montage.PortLibre();
        Lancer("--ecoute-agents", $"{agents}", "--service", $"plc={plc}");
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Signature juste : le serveur la lit, puis refuse une annonce signee pour un equipement declare.
        using (var agent = await ConnecterAsync(agents))
        {
            var erreur = await Assert.ThrowsAsync<IOException>(() =>
                Tunnel.AnnoncerSigneAsync(agent.GetStream(), "pc-1", "plc", false, cle, null, false, jeton));
            Assert.Contains("reservee aux consoles", erreur.Message);
        }

        // Signature fausse : pas de reponse, la liaison est fermee.
        using (var agent = await ConnecterAsync(agents))
        {
            var flux = agent.GetStream();
            var ligne = $"{Tunnel.PrefixeSigne} pc-1 plc tcp {Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo())} - -";
            await flux.WriteAsync(Encoding.UTF8.GetBytes(ligne + "\n"), jeton);
            var defi = await LireLigneAsync(flux, jeton);
            Assert.StartsWith("DEFI ", defi);
            var autreDefi = Convert.ToBase64String(cle.SignData([.. Tunnel.EtiquetteAnnonce, .. new byte[32], .. Encoding.UTF8.GetBytes(ligne)], HashAlgorithmName.SHA256));
            await flux.WriteAsync(Encoding.ASCII.GetBytes(autreDefi + "\n"), jeton);
            Assert.Null(await LireLigneAsync(flux, jeton));
        }
    }

    [Fact]
    public async Task UnPcQuiSAnnonceSigneEstGardePourLAnnuaire()
    {
        var jeton = _arret.Token;
        int agents = Montage.PortLibre(), annuaire = Montage.PortLibre();
        var hub = Lancer("--ecoute-agents", $"{agents}", "--annuaire", $"{annuaire}");
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        using var agent = await ConnecterAsync(agents);
        // Le defi signe, le PC est accepte (OK, suivi de son appartenance) et sa session attend sous sa fiche.
        await Tunnel.AnnoncerSigneAsync(agent.GetStream(), "pc-console", "console", false, cle, null, false, jeton, "limite1");
        Assert.True(await hub.AttendreAsync("PC \"pc-console\" connecte, joignable par l'annuaire"), string.Join('\n', hub.Journal));
        Assert.True(await hub.AttendreAsync("reserve \"pc:pc-console\" : +1"));
    }

    [Fact]
    public async Task LesDatagrammesDuServiceUdpFontLAllerRetourParLAgent()
    {
        var jeton = _arret.Token;
        int agents = Montage.PortLibre(), capteur = PortUdpLibre();
        var hub = Lancer("--ecoute-agents", $"{agents}", "--service-udp", $"capteur={capteur}");

        using var agent = await ConnecterAsync(agents);
        var tunnel = agent.GetStream();
        await Tunnel.AnnoncerAsync(tunnel, "site-est", "capteur", true, null, jeton);
        var session = Task.Run(async () =>
        {
            var signal = new byte[1];
            Assert.Equal(1, await tunnel.ReadAsync(signal, jeton));
            // L'agent renvoie chaque datagramme retourne, comme le ferait l'equipement.
            while (await PompeUdp.LireDatagrammeAsync(tunnel, jeton) is { } datagramme)
                await PompeUdp.EcrireDatagrammeAsync(tunnel, datagramme.Reverse().ToArray(), jeton);
        }, jeton);
        Assert.True(await hub.AttendreAsync("reserve \"capteur\" : +1"));

        using var logiciel = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        foreach (var envoi in new[] { new byte[] { 1, 2, 3 }, new byte[1400], Array.Empty<byte>() })
        {
            RandomNumberGenerator.Fill(envoi);
            await logiciel.SendAsync(envoi, new IPEndPoint(IPAddress.Loopback, capteur), jeton);
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
            delai.CancelAfter(TimeSpan.FromSeconds(5));
            var recu = await logiciel.ReceiveAsync(delai.Token);
            Assert.Equal(envoi.Reverse().ToArray(), recu.Buffer);
        }
        Assert.False(session.IsFaulted);
    }

    [Fact]
    public async Task LeRelaisUdpNeJointQueLesPostesMunisDUnBilletDeLaSession()
    {
        var jeton = _arret.Token;
        using var relais = new RelaisUdp(0);
        _ = relais.ServirAsync(jeton);
        var adresse = new IPEndPoint(IPAddress.Loopback, relais.Port);
        using UdpClient a = new(new IPEndPoint(IPAddress.Loopback, 0)), b = new(new IPEndPoint(IPAddress.Loopback, 0)), c = new(new IPEndPoint(IPAddress.Loopback, 0));

        static byte[] Paquet(byte marque, uint session, byte[] suite) =>
            [marque, (byte)(session >> 24), (byte)(session >> 16), (byte)(session >> 8), (byte)session, .. suite];

        await a.SendAsync(Paquet(RelaisUdp.Inscription, 7, relais.Billet(7)), adresse, jeton);
        await b.SendAsync(Paquet(RelaisUdp.Inscription, 7, relais.Billet(7)), adresse, jeton);
        // Un billet d'une autre session ne vaut rien pour la session 7.
        await c.SendAsync(Paquet(RelaisUdp.Inscription, 7, relais.Billet(8)), adresse, jeton);
        await Task.Delay(200, jeton);

        var donnees = Paquet(1, 7, "bonjour"u8.ToArray());
        await a.SendAsync(donnees, adresse, jeton);
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(TimeSpan.FromSeconds(5));
        Assert.Equal(donnees, (await b.ReceiveAsync(delai.Token)).Buffer);
        Assert.Equal(1, relais.SessionsActives);

        // Le poste sans billet valable n'est pas relaye.
        await c.SendAsync(Paquet(1, 7, "intrus"u8.ToArray()), adresse, jeton);
        await a.SendAsync(Paquet(1, 7, "suite"u8.ToArray()), adresse, jeton);
        Assert.Equal(Paquet(1, 7, "suite"u8.ToArray()), (await b.ReceiveAsync(delai.Token)).Buffer);
        Assert.Equal(0, c.Available);
    }

    /// <summary>Le frontal https devant le port WebSocket (comme en service sur le 443) : il termine le TLS
    /// avec le certificat du serveur et passe le reste au concentrateur.</summary>
    static int FrontalHttps(int portWebSocket, System.Security.Cryptography.X509Certificates.X509Certificate2 certificat, CancellationToken jeton)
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
                    using (client)
                    using (var amont = new TcpClient())
                    {
                        var tls = new System.Net.Security.SslStream(client.GetStream());
                        await tls.AuthenticateAsServerAsync(certificat);
                        await amont.ConnectAsync(IPAddress.Loopback, portWebSocket, jeton);
                        await PompeTcp.RelayerAsync(tls, amont.GetStream(), jeton: jeton);
                    }
                }, jeton);
            }
        }, jeton);
        return ((IPEndPoint)ecoute.LocalEndpoint).Port;
    }

    [Fact]
    public async Task UnAgentParWebSocketPasseParLeCanalInterieur()
    {
        var jeton = _arret.Token;
        var (portEquipement, _) = Equipement(jeton);
        var pfx = Path.Combine(_dossier, "relais.pfx");
        using var certificat = Tunnel.ObtenirCertificat(pfx, "elnerel", _ => { })!;
        int agents = Montage.PortLibre(), websocket = Montage.PortLibre(), plc = Montage.PortLibre();
        var hub = Lancer("--ecoute-agents", $"{agents}", "--tls", "--ecoute-websocket", $"{websocket}", "--service", $"plc={plc}");
        (await ConnecterAsync(websocket)).Dispose();
        var https = FrontalHttps(websocket, certificat, jeton);

        var tunnel = await EntreeWebSocket.ConnecterAsync($"127.0.0.1:{https}", Tunnel.Empreinte(certificat), _ => { }, jeton);
        await Tunnel.AnnoncerAsync(tunnel, "site-ouest", "plc", false, null, jeton);
        var session = TenirSessionAsync(tunnel, portEquipement, jeton);
        Assert.True(await hub.AttendreAsync("site \"site-ouest\" connecte"), string.Join('\n', hub.Journal));

        using var outil = await ConnecterAsync(plc);
        await outil.GetStream().WriteAsync("etat\n"u8.ToArray(), jeton);
        Assert.Equal("plc:etat", await LireLigneAsync(outil.GetStream(), jeton));

        // Sans canal interieur, le WebSocket est refuse.
        using var sansCanal = await ConnecterAsync(websocket);
        var brut = sansCanal.GetStream();
        await brut.WriteAsync(Encoding.ASCII.GetBytes($"GET {EntreeWebSocket.Chemin} HTTP/1.1\r\nHost: x\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n"), jeton);
        var ws = System.Net.WebSockets.WebSocket.CreateFromStream(brut, false, null, TimeSpan.FromSeconds(15));
        Assert.StartsWith("HTTP/1.1 101", await LireLigneAsync(brut, jeton));
        while (await LireLigneAsync(brut, jeton) is { Length: > 1 }) { }
        await ws.SendAsync("ELNEREL1 x plc tcp -\n"u8.ToArray(), System.Net.WebSockets.WebSocketMessageType.Binary, true, jeton);
        Assert.True(await hub.AttendreAsync("canal interieur obligatoire par le WebSocket"));
    }

    [Fact]
    public async Task LePremierOctetConfieLaLiaisonASonTraitement()
    {
        var jeton = _arret.Token;
        int agents = Montage.PortLibre(), annuaire = Montage.PortLibre();
        Lancer("--ecoute-agents", $"{agents}", "--annuaire", $"{annuaire}");

        async Task<string?> EnvoyerAsync(string ligne)
        {
            using var client = await ConnecterAsync(agents);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(ligne + "\n"), jeton);
            return await LireLigneAsync(client.GetStream(), jeton);
        }

        // Etat, code faux, alerte et billet vont a l'annuaire, qui refuse ces lignes non signees.
        Assert.Equal("REFUS", await EnvoyerAsync("ETAT 123456789 1:5:0 0 0 0 0 signature"));
        Assert.Equal("REFUS", await EnvoyerAsync("FAUX 123456789 dGVjaA== 0 signature"));
        Assert.Equal("REFUS", await EnvoyerAsync("ALERTE 123456789 interface dGV4dGU= 0 signature"));
        Assert.Equal("FIN", await EnvoyerAsync("BILLET inconnu"));
        // Une annonce, qui commence aussi par E, n'est pas prise pour un etat : sans mot de passe ni signature, refusee.
        Assert.Null(await EnvoyerAsync("ELNEREL1 site plc tcp -"));
    }

    [Fact]
    public async Task UneConsoleDeTechnicienSansSessionValideEstRenvoyee()
    {
        var jeton = _arret.Token;
        int agents = Montage.PortLibre(), annuaire = Montage.PortLibre();
        Lancer("--ecoute-agents", $"{agents}", "--annuaire", $"{annuaire}", "--tls", "--comptes", Path.Combine(_dossier, "comptes.json"));

        using var client = await ConnecterAsync(agents);
        var tls = new System.Net.Security.SslStream(client.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync("elnerel-relais");
        await ConsoleProtocole.EcrireRequeteAsync(tls, new Requete { Op = "jeton", Texte = "jeton-inconnu" }, jeton);
        var reponse = await ConsoleProtocole.LireReponseAsync(tls, jeton);
        Assert.False(reponse.Ok);
        Assert.Contains("session expiree ou inconnue", reponse.Erreur);
    }

    [Fact]
    public async Task LeTelechargementSertUnFichierDuDossierEtRefuseLesChemins()
    {
        var jeton = _arret.Token;
        var dossier = Directory.CreateDirectory(Path.Combine(_dossier, "publie")).FullName;
        var contenu = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(dossier, "ElneRel-Client"), contenu);
        File.WriteAllText(Path.Combine(_dossier, "secret.txt"), "non");
        int agents = Montage.PortLibre(), plc = Montage.PortLibre();
        Lancer("--ecoute-agents", $"{agents}", "--telechargements", dossier, "--service", $"plc={plc}");

        async Task<(string? Entete, byte[] Reste)> DemanderAsync(string demande)
        {
            using var client = await ConnecterAsync(agents);
            var flux = client.GetStream();
            await flux.WriteAsync(Encoding.UTF8.GetBytes("T" + demande + "\n"), jeton);
            var entete = await LireLigneAsync(flux, jeton);
            var reste = new MemoryStream();
            await flux.CopyToAsync(reste, jeton);
            return (entete, reste.ToArray());
        }

        var (ok, octets) = await DemanderAsync("ElneRel-Client");
        Assert.Equal($"OK {contenu.Length}", ok);
        Assert.Equal(contenu, octets);
        var (reprise, suite) = await DemanderAsync("ElneRel-Client 299000");
        Assert.Equal($"OK {contenu.Length}", reprise);
        Assert.Equal(contenu[299000..], suite);
        Assert.StartsWith("REFUS", (await DemanderAsync("../secret.txt")).Entete);
        Assert.StartsWith("REFUS fichier inconnu", (await DemanderAsync("absent")).Entete);
    }

    [Fact]
    public async Task LEntretienJetteLesSessionsDUnSiteTombe()
    {
        var jeton = _arret.Token;
        int agents = Montage.PortLibre(), plc = Montage.PortLibre();
        var hub = Lancer("--ecoute-agents", $"{agents}", "--service", $"plc={plc}");
        using (var agent = await ConnecterAsync(agents))
        {
            await Tunnel.AnnoncerAsync(agent.GetStream(), "site-perdu", "plc", false, null, jeton);
            Assert.True(await hub.AttendreAsync("reserve \"plc\" : +1"));
        }
        // Le tour d'entretien (toutes les 10 s) remarque la session morte et le dit.
        Assert.True(await hub.AttendreAsync("un site ne repond plus", 15), string.Join('\n', hub.Journal));
    }

    [Fact]
    public void LesPlacesDAccueilSontBorneesParSourceEtAuTotal()
    {
        var places = new PlacesAccueil(parAdresse: 2, total: 3, garanties: 1);
        var a1 = places.Prendre("10.0.0.1");
        var a2 = places.Prendre("10.0.0.1");
        Assert.NotNull(a1);
        Assert.NotNull(a2);
        Assert.Null(places.Prendre("10.0.0.1"));
        var b1 = places.Prendre("10.0.0.2");
        Assert.NotNull(b1);
        // Total atteint : une source qui a deja sa place garantie n'en a plus, une nouvelle en a une.
        Assert.Null(places.Prendre("10.0.0.2"));
        Assert.NotNull(places.Prendre("10.0.0.3"));
        a1!.Dispose();
        a1.Dispose();
        Assert.Equal(3, places.EnCours);
        Assert.Null(places.Prendre("10.0.0.1"));
        b1!.Dispose();
        Assert.NotNull(places.Prendre("10.0.0.1"));
    }

    [Fact]
    public void UnOctroiAdministrateurConsommeNeSeRouvrePasApresUnRedemarrage()
    {
        var consommes = Path.Combine(_dossier, "outils-admin-consommes.json");
        var octroi = DateTime.UtcNow.AddMinutes(-1);
        var avant = new GardienLimite((_, _) => Task.FromResult<DateTime?>(null), consommes: consommes);
        avant.PoserAdmin("session-1", octroi);
        Assert.True(avant.AdminOuvert("session-1"));

        var apres = new GardienLimite((_, _) => Task.FromResult<DateTime?>(null), consommes: consommes);
        apres.PoserAdmin("session-1", octroi);
        Assert.False(apres.AdminOuvert("session-1"));
        apres.PoserAdmin("session-1", octroi.AddSeconds(30));
        Assert.True(apres.AdminOuvert("session-1"));

        // Un fichier illisible n'empeche pas de demarrer : on repart de rien.
        File.WriteAllText(consommes, "{illisible");
        var notes = new List<string>();
        var relu = new GardienLimite((_, _) => Task.FromResult<DateTime?>(null), consommes: consommes, echec: notes.Add);
        relu.PoserAdmin("session-1", octroi);
        Assert.True(relu.AdminOuvert("session-1"));
        Assert.Single(notes);

        // Un simple nom de fichier est gardé dans le dossier courant.
        var nomSeul = $"consommes-{Guid.NewGuid():N}.json";
        try
        {
            new GardienLimite((_, _) => Task.FromResult<DateTime?>(null), consommes: nomSeul).PoserAdmin("session-1", octroi);
            var redemarre = new GardienLimite((_, _) => Task.FromResult<DateTime?>(null), consommes: nomSeul);
            redemarre.PoserAdmin("session-1", octroi);
            Assert.False(redemarre.AdminOuvert("session-1"));
        }
        finally { File.Delete(nomSeul); }
    }
}
