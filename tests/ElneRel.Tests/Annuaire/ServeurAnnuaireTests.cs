using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ElneRel.Relais;
using ElneRel.Tests.Chaine;

namespace ElneRel.Tests.Annuaire;

/// <summary>
/// Le serveur d'annuaire local du concentrateur (<see cref="AnnuaireConcentrateur.ServirAsync"/> sur 127.0.0.1) :
/// annuaire, fiche, historique, relier, oublier, à travers un PC présenté comme le fait l'accueil des agents.
/// </summary>
public sealed class ServeurAnnuaireTests : IDisposable
{
    readonly string _dossier = Directory.CreateTempSubdirectory("annuaire-").FullName;
    readonly ReserveSessions _reserve = new();
    readonly List<string> _traces = [];
    readonly AnnuaireConcentrateur _annuaire;

    public ServeurAnnuaireTests()
    {
        _annuaire = new AnnuaireConcentrateur(_reserve, Path.Combine(_dossier, "annuaire.json"), t => { lock (_traces) _traces.Add(t); });
    }

    public void Dispose() => Directory.Delete(_dossier, true);

    internal static (Tunnel.Annonce Annonce, string Id) AnnonceSignee(string site, ECDsa? cle = null)
    {
        using var neuve = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] spki = (cle ?? neuve).ExportSubjectPublicKeyInfo();
        string id = AssistancePonctuelle.IdDe(spki);
        return (new Tunnel.Annonce(site, "console", false, id, null, false, Convert.ToBase64String(spki)), id);
    }

    internal static Inscriptions.Inscription Inscription(string entreprise, string? dossier = null)
        => new("condense", "ABCD", entreprise, dossier!, DateTime.UtcNow.AddDays(1), "admin");

    static async Task<Reponse> DemanderAsync(int port, Requete r)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var flux = client.GetStream();
        await ConsoleProtocole.EcrireRequeteAsync(flux, r, CancellationToken.None);
        return await ConsoleProtocole.LireReponseAsync(flux, CancellationToken.None);
    }

    /// <summary>Deux bouts d'une liaison TCP sur 127.0.0.1 : (côté relais, côté agent).</summary>
    internal static async Task<(Socket Relais, Socket Agent)> PaireAsync()
    {
        using var ecoute = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        ecoute.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        ecoute.Listen(1);
        var agent = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        var accepte = ecoute.AcceptAsync();
        await agent.ConnectAsync(ecoute.LocalEndPoint!);
        return (await accepte, agent);
    }

    [Fact]
    public async Task Le_serveur_local_repond_annuaire_fiche_historique_relier_et_oublier()
    {
        var (annonce, id) = AnnonceSignee("pc-atelier");
        var presentation = _annuaire.Presenter(annonce, Inscription("acme", "atelier"), () => true);
        Assert.Null(presentation.Refus);
        Assert.Equal("pc-atelier", presentation.Fiche);
        Assert.True(presentation.Inscrit);

        int port = Montage.PortLibre();
        using var arret = new CancellationTokenSource();
        var serveur = _annuaire.ServirAsync(IPAddress.Loopback, port, arret.Token);

        var liste = await DemanderAsync(port, new Requete { Op = "annuaire" });
        Assert.True(liste.Ok);
        var fiche = Assert.Single(liste.Fiches!);
        Assert.Equal(("pc-atelier", "acme", "atelier", id, false), (fiche.Pc, fiche.Entreprise, fiche.Dossier, fiche.Id, fiche.Connecte));

        var nommer = await DemanderAsync(port, new Requete { Op = "fiche", Texte = "pc-atelier", Commande = " Accueil ", Dossier = "bureau", Arguments = "imprimante" });
        Assert.True(nommer.Ok, nommer.Erreur);
        Assert.Equal("bureau", Assert.Single((await DemanderAsync(port, new Requete { Op = "annuaire" })).Fiches!).Dossier);
        var historique = await DemanderAsync(port, new Requete { Op = "historique" });
        Assert.Contains("[acme]  console : fiche du PC pc-atelier : nom « Accueil » (avant « pc-atelier »), dossier « bureau », notes", historique.SortieStandard);

        var absent = await DemanderAsync(port, new Requete { Op = "relier", Texte = "pc-atelier" });
        Assert.False(absent.Ok);
        Assert.Equal("client absent : pc-atelier", absent.Erreur);

        // Une session d'agent en réserve : relier la prend et relaie dans les deux sens.
        var (relais, agent) = await PaireAsync();
        using (agent)
        {
            _reserve.Deposer("pc:pc-atelier", new SessionDisponible(new NetworkStream(relais, true), relais, "pc-atelier", null, false));
            Assert.True((await DemanderAsync(port, new Requete { Op = "annuaire" })).Fiches![0].Connecte);
            using var technicien = new TcpClient();
            await technicien.ConnectAsync(IPAddress.Loopback, port);
            var flux = technicien.GetStream();
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "relier", Texte = "pc-atelier" }, CancellationToken.None);
            Assert.True((await ConsoleProtocole.LireReponseAsync(flux, CancellationToken.None)).Ok);
            var cote = new NetworkStream(agent, false);
            var entete = new byte[1];
            await cote.ReadExactlyAsync(entete);
            Assert.Equal(0, entete[0]);
            await flux.WriteAsync("ping"u8.ToArray());
            var lu = new byte[4];
            await cote.ReadExactlyAsync(lu);
            Assert.Equal("ping", Encoding.ASCII.GetString(lu));
            await cote.WriteAsync("pong"u8.ToArray());
            await flux.ReadExactlyAsync(lu);
            Assert.Equal("pong", Encoding.ASCII.GetString(lu));
        }
        Assert.Contains("tunnel SSH ouvre pc-atelier", (await DemanderAsync(port, new Requete { Op = "historique" })).SortieStandard);

        Assert.True((await DemanderAsync(port, new Requete { Op = "oublier", Texte = "pc-atelier" })).Ok);
        Assert.Empty((await DemanderAsync(port, new Requete { Op = "annuaire" })).Fiches!);
        Assert.Equal("client inconnu : pc-atelier", (await DemanderAsync(port, new Requete { Op = "fiche", Texte = "pc-atelier" })).Erreur);
        Assert.Equal("annuaire : operation inconnue", (await DemanderAsync(port, new Requete { Op = "inventer" })).Erreur);

        arret.Cancel();
        // Annulé dans l'attente d'une liaison, ou sorti de sa boucle juste avant : le serveur s'arrête sans erreur.
        await Task.WhenAny(serveur).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(serveur.IsFaulted, serveur.Exception?.Message);
    }

    [Fact]
    public async Task Une_assistance_par_ID_reussie_ouvre_les_recents_et_la_demande_par_code()
    {
        var (annonce, id) = AnnonceSignee("pc-client");
        Assert.Null(_annuaire.Presenter(annonce, Inscription("acme"), () => true).Refus);
        var tiers = new Comptes.Identite("tech@beta.example", "Tech Beta", "beta", false, false);

        var avant = _annuaire.DemanderPcParCode(id, tiers, "bonjour");
        Assert.StartsWith("pas d'assistance reussie sur ce PC", avant.Erreur);
        Assert.Empty(_annuaire.RecentsCode(tiers.Login));

        // Relier par l'ID : le technicien envoie 300 Ko à travers la liaison, puis la ferme.
        var (relais, agent) = await PaireAsync();
        var (serveurTech, clientTech) = await PaireAsync();
        _reserve.Deposer("pc:pc-client", new SessionDisponible(new NetworkStream(relais, true), relais, "pc-client", null, false));
        var liaison = _annuaire.TraiterAsync(new NetworkStream(serveurTech, true), new Requete { Op = "relier", Texte = id[..3] + " " + id[3..6] + " " + id[6..] }, CancellationToken.None, tiers);
        var tech = new NetworkStream(clientTech, true);
        Assert.True((await ConsoleProtocole.LireReponseAsync(tech, CancellationToken.None)).Ok);
        var cote = new NetworkStream(agent, true);
        var lecture = Task.Run(async () => { var t = new byte[65536]; long n = 0; int k; while ((k = await cote.ReadAsync(t)) > 0) n += k; return n; });
        await tech.WriteAsync(new byte[300 * 1024]);
        clientTech.Shutdown(SocketShutdown.Send);
        await liaison.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(1 + 300 * 1024, await lecture.WaitAsync(TimeSpan.FromSeconds(20)));

        var recent = Assert.Single(_annuaire.RecentsCode(tiers.Login));
        Assert.Equal((id, "pc-client"), (recent.Id, recent.Nom));
        Assert.True(_annuaire.AssistanceReussie(tiers.Login, "pc-client"));
        var apres = _annuaire.DemanderPcParCode(id, tiers, "bonjour");
        Assert.Null(apres.Erreur);
        Assert.Equal(("pc-client", "acme"), (apres.Fiche, apres.Proprietaire));
        Assert.Contains(_traces, t => t.Contains($"Tech Beta (beta) assistance par code sur pc-client (ID {id})"));

        _annuaire.OublierRecentsCode("TECH@beta.example");
        Assert.Empty(_annuaire.RecentsCode(tiers.Login));
    }

    [Fact]
    public async Task Une_liaison_trop_courte_n_est_pas_une_assistance_reussie()
    {
        var (annonce, id) = AnnonceSignee("pc-court");
        _annuaire.Presenter(annonce, Inscription("acme"), () => true);
        var tiers = new Comptes.Identite("tech@beta.example", "Tech Beta", "beta", false, false);
        var (relais, agent) = await PaireAsync();
        var (serveurTech, clientTech) = await PaireAsync();
        _reserve.Deposer("pc:pc-court", new SessionDisponible(new NetworkStream(relais, true), relais, "pc-court", null, false));
        var liaison = _annuaire.TraiterAsync(new NetworkStream(serveurTech, true), new Requete { Op = "relier", Texte = id }, CancellationToken.None, tiers);
        var tech = new NetworkStream(clientTech, true);
        Assert.True((await ConsoleProtocole.LireReponseAsync(tech, CancellationToken.None)).Ok);
        await tech.WriteAsync(new byte[1000]);
        clientTech.Shutdown(SocketShutdown.Send);
        await liaison.WaitAsync(TimeSpan.FromSeconds(20));
        agent.Dispose();

        Assert.Empty(_annuaire.RecentsCode(tiers.Login));
        Assert.False(_annuaire.AssistanceReussie(tiers.Login, "pc-court"));
    }

    [Fact]
    public async Task Relier_retrouve_un_PC_par_le_nom_de_sa_machine()
    {
        var (annonce, _) = AnnonceSignee("pc-ancien-nom");
        _annuaire.Presenter(annonce, Inscription("acme"), () => true);
        Assert.Equal("pc-ancien-nom", _annuaire.Presenter(annonce with { Site = "pc-nouveau-nom" }, null, () => true).Fiche);
        var (relais, agent) = await PaireAsync();
        using (agent)
        {
            _reserve.Deposer("pc:pc-ancien-nom", new SessionDisponible(new NetworkStream(relais, true), relais, "pc-nouveau-nom", null, false));
            var (serveurTech, clientTech) = await PaireAsync();
            var tech = new NetworkStream(clientTech, true);
            var qui = new Comptes.Identite("t@acme.example", "Tech", "acme", false, false);
            var liaison = _annuaire.TraiterAsync(new NetworkStream(serveurTech, true), new Requete { Op = "relier", Texte = "PC-NOUVEAU-NOM" }, CancellationToken.None, qui);
            Assert.True((await ConsoleProtocole.LireReponseAsync(tech, CancellationToken.None)).Ok);
            clientTech.Shutdown(SocketShutdown.Send);
            await liaison.WaitAsync(TimeSpan.FromSeconds(20));
        }
        Assert.Equal(0, _reserve.Nombre("pc:pc-ancien-nom"));
        Assert.Contains(_traces, t => t == "Tech ouvre PC-NOUVEAU-NOM");
    }

    [Fact]
    public async Task Relier_refuse_une_session_limitee_hors_code_et_une_fiche_invisible()
    {
        var (annonce, _) = AnnonceSignee("pc-acme");
        _annuaire.Presenter(annonce, Inscription("acme"), () => true);
        var (serveurTech, clientTech) = await PaireAsync();
        var tech = new NetworkStream(clientTech, true);

        var limitee = new Comptes.Identite("l@acme.example", "Limite", "acme", false, false, Limite: "jeton");
        await _annuaire.TraiterAsync(new NetworkStream(serveurTech, true), new Requete { Op = "relier", Texte = "pc-acme" }, CancellationToken.None, limitee);
        Assert.StartsWith("session limitée au support par ID et code", (await ConsoleProtocole.LireReponseAsync(tech, CancellationToken.None)).Erreur);

        (serveurTech, clientTech) = await PaireAsync();
        tech = new NetworkStream(clientTech, true);
        var autre = new Comptes.Identite("x@beta.example", "X", "beta", false, false);
        await _annuaire.TraiterAsync(new NetworkStream(serveurTech, true), new Requete { Op = "relier", Texte = "pc-acme" }, CancellationToken.None, autre);
        Assert.StartsWith("accès refusé ou PC inconnu pour ce compte : pc-acme", (await ConsoleProtocole.LireReponseAsync(tech, CancellationToken.None)).Erreur);
    }
}
