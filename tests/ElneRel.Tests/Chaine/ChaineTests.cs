using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using ElneRel.Relais;

namespace ElneRel.Tests.Chaine;

/// <summary>
/// Un seul montage sur 127.0.0.1 : un concentrateur avec comptes, TLS et annuaire, un PC (<c>appel --console</c>)
/// inscrit par un code d'inscription, un compte créé par la ligne de commande. Le poste du technicien a ses
/// réglages (<c>support.json</c>) dans le dossier de données des essais.
/// </summary>
public sealed class Montage : IAsyncLifetime
{
    public const string MotDePasse = "motdepasse-chaine";
    public const string Email = "tech@chaine.fr";
    public const string Pc = "pc-chaine";
    public const string SecretPortail = "secret-du-portail-de-la-chaine-0123456789";

    public readonly string Dossier = Directory.CreateTempSubdirectory("elnerel-chaine-").FullName;
    public readonly CancellationTokenSource Arret = new(TimeSpan.FromMinutes(3));
    public readonly ConcurrentQueue<string> JournalHub = new();
    public readonly ConcurrentQueue<string> JournalPc = new();
    public X509Certificate2 Certificat = null!;
    public int PortAgents;
    public string SecretTotp = "";
    public string IdPc = "";
    public Task Hub = Task.CompletedTask;
    public Task Agent = Task.CompletedTask;
    long _periode;

    public string FichierComptes => Path.Combine(Dossier, "comptes.json");
    public string JournalConsole => Path.Combine(Dossier, "console.log");

    internal static int PortLibre()
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        return port;
    }

    /// <summary>Un code de l'application d'authentification jamais servi encore (le serveur refuse un code rejoué).</summary>
    public string Totp()
    {
        var periode = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30, _periode + 1);
        _periode = periode;
        return Comptes.Code(Comptes.DeBase32(SecretTotp), periode);
    }

    /// <summary>La session de la console d'administration web, ouverte avec le secret du portail.</summary>
    public string Portail = "";

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("PORTAIL_SECRET", SecretPortail);
        // Le compte, par la ligne de commande : mot de passe sur l'entrée standard, secret TOTP sur la sortie.
        var (code, sortie) = Console2.Capturer($"{MotDePasse}\n{MotDePasse}\n",
            () => Comptes.Gerer(["compte-ajouter", "--comptes", FichierComptes, "--email", Email, "--nom", "Tech Chaine", "--admin"]));
        Assert.True(code == 0, sortie);
        SecretTotp = Regex.Match(sortie, @"cle ([A-Z2-7]{32}), basee sur l'heure").Groups[1].Value;

        var pfx = Path.Combine(Dossier, "relais.pfx");
        Certificat = Tunnel.ObtenirCertificat(pfx, "elnerel", _ => { })!;
        PortAgents = PortLibre();
        var config = Configuration.Analyser(["concentrateur", "--certificat", pfx, "--ecoute-agents", $"{PortAgents}", "--tls",
            "--comptes", FichierComptes, "--annuaire", $"{PortLibre()}", "--ecoute-locale", "127.0.0.1", "--cle", "secret-du-site"]);
        var mode = new ModeConcentrateur(new Contexte(config, new AffichageJournal(JournalHub.Enqueue)));
        Hub = Task.Run(() => mode.ExecuterAsync(Arret.Token));
        Preparer();
        await AttendreAsync(() => JournalHub.Any(l => l.Contains("empreinte a reporter", StringComparison.Ordinal)), Hub);
        await Task.Delay(200);

        // Le technicien se connecte par mot de passe et code TOTP, ce poste retenu comme machine de confiance ;
        // puis le portail (son secret, le même compte) crée le code d'inscription du PC.
        Assert.Equal("Tech Chaine", await ConnexionTechnicien.ConnecterAsync(Email, MotDePasse, Totp(), true, Arret.Token));
        var portail = await Chaine.DemanderAsync(new Requete { Op = "connexion", Action = "portail", Shell = SecretPortail, Texte = Email,
            Arguments = MotDePasse, Commande = Totp(), Vers = "portail-essai" }, null, Arret.Token);
        Assert.True(portail.Ok, portail.Erreur);
        Portail = portail.SortieStandard!;
        var inscription = await Chaine.DemanderAsync(new Requete { Op = "jeton", Texte = Portail },
            new Requete { Op = "inscription-creer", Chemin = "atelier" }, Arret.Token);
        Assert.True(inscription.Ok, inscription.Erreur);

        IdPc = ChiffrementBout.IdClient();
        var appel = Configuration.Analyser(["appel", "--vers", $"127.0.0.1:{PortAgents}", "--tls", "--empreinte", Tunnel.Empreinte(Certificat),
            "--cle", "secret-du-site", "--console", "--site", Pc, "--inscription", inscription.SortieStandard!,
            "--journal-console", JournalConsole, "--sessions", "2"]);
        var agent = new ModeAppel(new Contexte(appel, new AffichageJournal(JournalPc.Enqueue)));
        Agent = Task.Run(() => agent.ExecuterAsync(Arret.Token));
        await AttendreAsync(() => JournalHub.Any(l => l.Contains(Pc, StringComparison.Ordinal)), Agent);
        await Task.Delay(500);
    }

    async Task AttendreAsync(Func<bool> condition, Task execution)
    {
        var fin = DateTime.UtcNow.AddSeconds(20);
        while (!condition() && DateTime.UtcNow < fin)
        {
            if (execution.IsFaulted) throw execution.Exception!;
            await Task.Delay(50);
        }
        Assert.True(condition(), string.Join('\n', JournalHub) + "\n--\n" + string.Join('\n', JournalPc));
    }

    /// <summary>Les états du processus dont la chaîne dépend, posés pour chaque essai : d'autres essais ont pu
    /// les changer (certificat retenu du serveur, dossier de la clé du PC, réglages du poste technicien).</summary>
    public void Preparer()
    {
        typeof(Tunnel).GetProperty(nameof(Tunnel.CertificatServeur))!.SetValue(null, Certificat);
        if (Environment.GetEnvironmentVariable("ELNEREL_DOSSIER_POSTE") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("ELNEREL_DOSSIER_POSTE", Path.Combine(Dossier, "poste"));
        Environment.SetEnvironmentVariable("PORTAIL_SECRET", SecretPortail);
        Directory.CreateDirectory(ModeSupport.DossierDonnees);
        File.WriteAllText(ModeSupport.FichierReglages,
            $$"""{"adresse":"127.0.0.1:{{PortAgents}}","cle":"{{Tunnel.Empreinte(Certificat)}}"}""");
    }

    /// <summary>La session du technicien sur ce poste ; sans elle, reconnexion sans code (machine de confiance).</summary>
    public async Task SessionAsync()
    {
        if (ConnexionTechnicien.Technicien is null)
            await ConnexionTechnicien.ConnecterAsync(Email, MotDePasse, "", false, Arret.Token);
    }

    public async Task DisposeAsync()
    {
        Arret.Cancel();
        try { await Task.WhenAll(Hub, Agent).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception) { }
        ConnexionTechnicien.Deconnecter(conserverIdentite: false);
        File.Delete(ModeSupport.FichierReglages);
        Environment.SetEnvironmentVariable("PORTAIL_SECRET", null);
        try { Directory.Delete(Dossier, true); } catch (IOException) { }
    }
}

/// <summary>La console du processus, redirigée le temps d'un appel.</summary>
internal static class Console2
{
    public static (int Code, string Sortie) Capturer(string entree, Func<int> action)
    {
        var (e, s, r) = (Console.In, Console.Out, Console.Error);
        var sortie = new StringWriter();
        try
        {
            Console.SetIn(new StringReader(entree));
            Console.SetOut(sortie);
            Console.SetError(sortie);
            return (action(), sortie.ToString());
        }
        finally
        {
            Console.SetIn(e);
            Console.SetOut(s);
            Console.SetError(r);
        }
    }

    public static async Task<(int Code, string Sortie, string Erreur)> CapturerAsync(Func<Task<int>> action)
    {
        var (s, r) = (Console.Out, Console.Error);
        var (sortie, erreur) = (new StringWriter(), new StringWriter());
        try
        {
            Console.SetOut(sortie);
            Console.SetError(erreur);
            var code = await action();
            return (code, sortie.ToString(), erreur.ToString());
        }
        finally
        {
            Console.SetOut(s);
            Console.SetError(r);
        }
    }
}

/// <summary>La chaîne technicien → concentrateur → console du PC, une tâche par essai.</summary>
[Collection(nameof(AssistancePonctuelle))]
public sealed class Chaine : IClassFixture<Montage>
{
    readonly Montage _m;

    public Chaine(Montage montage)
    {
        _m = montage;
        _m.Preparer();
    }

    /// <summary>Une liaison TLS au concentrateur des réglages : une première requête, puis une commande s'il y en a.</summary>
    internal static async Task<Reponse> DemanderAsync(Requete premiere, Requete? commande, CancellationToken jeton)
    {
        var reglages = ModeSupport.ReglagesSupport.Lire()!;
        var (hote, port) = Contexte.SeparerHotePort(reglages.Adresse, 7010);
        using var socket = await ConsoleClient.ConnecterAsync(hote, port, jeton);
        await using var flux = await Tunnel.ConnecterAsync(socket, hote, true, reglages.Cle, _ => { }, jeton);
        await ConsoleProtocole.EcrireRequeteAsync(flux, premiere, jeton);
        var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton);
        if (commande is null || !reponse.Ok) return reponse;
        await ConsoleProtocole.EcrireRequeteAsync(flux, commande, jeton);
        return await ConsoleProtocole.LireReponseAsync(flux, jeton);
    }

    /// <summary>Une commande du technicien sur la session retenue par le poste.</summary>
    async Task<Reponse> CommanderAsync(Requete commande)
    {
        var (socket, flux) = await ConnexionTechnicien.OuvrirAsync(_m.Arret.Token);
        using (socket)
        await using (flux)
        {
            await ConsoleProtocole.EcrireRequeteAsync(flux, commande, _m.Arret.Token);
            return await ConsoleProtocole.LireReponseAsync(flux, _m.Arret.Token);
        }
    }

    static Task<(int Code, string Sortie, string Erreur)> ConsoleAsync(params string[] args)
        => Console2.CapturerAsync(() => Task.FromResult(Programme.Main(args)));

    [Fact]
    public async Task LeTechnicienSeConnecteParMotDePasseEtTotpEtMoiRepond()
    {
        // La connexion par mot de passe et TOTP du montage a laissé une session retenue et ce poste de confiance.
        await _m.SessionAsync();
        Assert.Equal("Tech Chaine", ConnexionTechnicien.Technicien);
        Assert.Equal(Montage.Email, ConnexionTechnicien.Compte);
        Assert.Equal(Montage.Email, ConnexionTechnicien.DernierEmail);
        Assert.True(ConnexionTechnicien.MachineDeConfiance(Montage.Email));
        Assert.False(ConnexionTechnicien.SessionCourte);
        Assert.False(ConnexionTechnicien.SessionLimiteeActive);

        var moi = await CommanderAsync(new Requete { Op = "moi" });
        Assert.True(moi.Ok, moi.Erreur);
        Assert.Contains(Montage.Email, moi.SortieStandard);

        // Un compte dont ce poste n'est pas machine de confiance : le code est demandé ;
        // un mot de passe faux est refusé avec le message du serveur.
        Assert.False(ConnexionTechnicien.MachineDeConfiance("autre@chaine.fr"));
        await Assert.ThrowsAsync<CodeDemandeException>(() => ConnexionTechnicien.ConnecterAsync("autre@chaine.fr", Montage.MotDePasse, "", false));
        var faux = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnexionTechnicien.ConnecterAsync(Montage.Email, "pas-le-bon", "123456", false));
        Assert.Contains("identifiant, mot de passe ou code incorrect", faux.Message);
        Assert.Equal("Tech Chaine", ConnexionTechnicien.Technicien); // la session retenue reste

        // La déconnexion explicite ferme la session sur le serveur : son jeton ne vaut plus rien.
        var ancien = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(ModeSupport.DossierDonnees, "session-technicien.json")))
            .RootElement.GetProperty("Jeton").GetString();
        Assert.Null(await ConnexionTechnicien.DeconnecterExpliciteAsync());
        Assert.Null(ConnexionTechnicien.Technicien);
        Assert.Equal(Montage.Email, ConnexionTechnicien.DernierEmail);
        Assert.False((await DemanderAsync(new Requete { Op = "jeton", Texte = ancien }, null, _m.Arret.Token)).Ok);
        await Assert.ThrowsAsync<SessionAbsenteException>(() => ConnexionTechnicien.OuvrirAsync(_m.Arret.Token));

        // Machine de confiance : la reconnexion se passe du code.
        Assert.Equal("Tech Chaine", await ConnexionTechnicien.ConnecterAsync(Montage.Email, Montage.MotDePasse, "", false));
        Assert.True((await CommanderAsync(new Requete { Op = "moi" })).Ok);
    }

    [Fact]
    public async Task LaConnexionSansCodeOuvreUneSessionLimiteeAuSupportParIdEtCode()
    {
        try
        {
            var refus = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnexionTechnicien.ConnecterSansCodeAsync(Montage.Email, "pas-le-bon", _m.Arret.Token));
            Assert.Contains("identifiant ou mot de passe incorrect", refus.Message);
            Assert.Equal("Tech Chaine", await ConnexionTechnicien.ConnecterSansCodeAsync(Montage.Email, Montage.MotDePasse, _m.Arret.Token));
            Assert.True(ConnexionTechnicien.SessionLimiteeActive);
            Assert.True(ConnexionTechnicien.SessionCourte);

            // Le PC par son nom de fiche : refusé à une session limitée ; le message du serveur arrive à la console.
            var (code, _, erreur) = await ConsoleAsync("ls", "/", "--client", Montage.Pc);
            Assert.Equal(3, code);
            Assert.Contains("session limitée au support par ID et code", erreur);
        }
        finally
        {
            ConnexionTechnicien.Deconnecter();
            await _m.SessionAsync();
        }
        Assert.False(ConnexionTechnicien.SessionLimiteeActive);
    }

    [Fact]
    public async Task LeTechnicienSeRenommeVoitSesRecentsEtUnCompteSeDemandeAuServeur()
    {
        await _m.SessionAsync();
        Assert.Equal("Tech Renomme", await ConnexionTechnicien.RenommerAsync("  Tech Renomme ", _m.Arret.Token));
        Assert.Equal("Tech Renomme", ConnexionTechnicien.Technicien);
        var refus = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnexionTechnicien.RenommerAsync(new string('x', 65), _m.Arret.Token));
        Assert.Contains("64 caracteres au plus", refus.Message);
        Assert.Equal("Tech Chaine", await ConnexionTechnicien.RenommerAsync("Tech Chaine", _m.Arret.Token));
        Assert.Empty(await ConnexionTechnicien.RecentsCodeAsync(_m.Arret.Token));

        // Demande de compte : la clé neuve, le code qu'elle donne ; la demande arrive au portail.
        var secret = ConnexionTechnicien.NouveauSecret();
        var code = Comptes.Code(Comptes.DeBase32(secret), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var faux = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnexionTechnicien.DemanderCompteAsync(
            "nouveau@chaine.fr", "Nouveau", "Atelier", "motdepasse-nouveau", code == "000000" ? "111111" : "000000", "", secret, _m.Arret.Token));
        Assert.Contains("code de l'application d'authentification incorrect", faux.Message);
        Assert.Contains("demande envoyee", await ConnexionTechnicien.DemanderCompteAsync(
            "nouveau@chaine.fr", "Nouveau", "Atelier", "motdepasse-nouveau", code, "bonjour", secret, _m.Arret.Token));
        var demandes = await DemanderAsync(new Requete { Op = "jeton", Texte = _m.Portail }, new Requete { Op = "demandes" }, _m.Arret.Token);
        Assert.True(demandes.Ok, demandes.Erreur);
        Assert.Contains("nouveau@chaine.fr", demandes.SortieStandard);
    }

    [Fact]
    public async Task UneOpDAdministrationPasseParLeSecretDuPortailEtSansLuiEstRefusee()
    {
        await _m.SessionAsync();
        var commande = new Requete { Op = "entreprise-ajouter", Texte = "acme", Commande = "Acme" };
        var refus = await CommanderAsync(commande);
        Assert.False(refus.Ok);
        Assert.Contains("réservé à la console d'administration web", refus.Erreur);

        var ok = await DemanderAsync(new Requete { Op = "jeton", Texte = _m.Portail }, commande, _m.Arret.Token);
        Assert.True(ok.Ok, ok.Erreur);
        var liste = await DemanderAsync(new Requete { Op = "jeton", Texte = _m.Portail }, new Requete { Op = "entreprises" }, _m.Arret.Token);
        Assert.Contains("acme", liste.SortieStandard);

        // Un secret faux n'ouvre pas la console d'administration.
        var faux = await DemanderAsync(new Requete { Op = "connexion", Action = "portail", Shell = "x" + Montage.SecretPortail, Texte = Montage.Email,
            Arguments = Montage.MotDePasse, Commande = "123456" }, null, _m.Arret.Token);
        Assert.False(faux.Ok);
        Assert.Contains("console d'administration non reconnue", faux.Erreur);
    }

    [Fact]
    public async Task LesMotsDeLaConsoleAffichentCeQueLePcContient()
    {
        await _m.SessionAsync();
        var distant = Directory.CreateTempSubdirectory("elnerel-chaine-pc-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(distant, "present.txt"), "contenu du PC");
            var (code, sortie, erreur) = await ConsoleAsync("ls", distant, "--client", Montage.Pc);
            Assert.True(code == 0, erreur);
            Assert.Contains("present.txt", sortie);

            var recu = Path.Combine(_m.Dossier, "recu.txt");
            (code, _, erreur) = await ConsoleAsync("get", Path.Combine(distant, "present.txt"), "--sortie", recu, "--client", Montage.Pc);
            Assert.True(code == 0, erreur);
            Assert.Equal("contenu du PC", File.ReadAllText(recu));

            var local = Path.Combine(_m.Dossier, "envoi.txt");
            File.WriteAllText(local, "depose par le technicien");
            (code, sortie, erreur) = await ConsoleAsync("put", Path.Combine(distant, "depose.txt"), "--source", local, "--client", Montage.Pc);
            Assert.True(code == 0, erreur);
            Assert.Contains("envoye", sortie);
            Assert.Equal("depose par le technicien", File.ReadAllText(Path.Combine(distant, "depose.txt")));

            (code, sortie, erreur) = await ConsoleAsync("exec", "--shell", "sh", "echo chaine-$((6*7))", "--client", Montage.Pc);
            Assert.True(code == 0, erreur);
            Assert.Contains("chaine-42", sortie);

            (code, sortie, erreur) = await ConsoleAsync("info", "--client", Montage.Pc);
            Assert.True(code == 0, erreur);
            Assert.Contains(Environment.MachineName, sortie);

            (code, sortie, erreur) = await ConsoleAsync("ps", "--client", Montage.Pc);
            Assert.True(code == 0, erreur);
            Assert.Contains($"{Environment.ProcessId,8}", sortie);
        }
        finally { Directory.Delete(distant, true); }
    }

    [Fact]
    public async Task UnArgumentManquantOuUnPcInconnuDonnentLeMessageDuCodeEtLaTraceMontreLesEchanges()
    {
        await _m.SessionAsync();
        var (code, _, erreur) = await ConsoleAsync("get", "--client", Montage.Pc);
        Assert.Equal(2, code);
        Assert.Contains("get attend un chemin distant", erreur);

        (code, _, erreur) = await ConsoleAsync("ls", "/", "--client", "pc-inconnu");
        Assert.Equal(3, code);
        Assert.Contains("accès refusé ou PC inconnu pour ce compte : pc-inconnu", erreur);

        (code, _, _) = await ConsoleAsync("ls", "/", "--client", Montage.Pc);
        Assert.Equal(0, code);
        var (codeTrace, trace, erreurTrace) = await Console2.CapturerAsync(() => TraceSupport.AfficherAsync(["trace"], _m.Arret.Token));
        Assert.True(codeTrace == 0, erreurTrace);
        Assert.Contains("relier", trace);
        Assert.Contains("ls", trace);
    }

    [Fact]
    public async Task UnMauvaisCodeDeSupportEstRefuseParLePcATraversLaChaine()
    {
        await _m.SessionAsync();
        var faux = AssistancePonctuelle.Code == "000000" ? "111111" : "000000";
        var (code, _, erreur) = await ConsoleAsync("ls", "/", "--client", _m.IdPc, "--code", faux);
        Assert.Equal(3, code);
        Assert.Contains("code faux", erreur);
        Assert.Contains("Tech Chaine (VALTAVIO) : code refuse (code faux", File.ReadAllText(_m.JournalConsole));
    }

    /// <summary>Un code faux donné au PC est signalé au concentrateur (<see cref="CodeFaux.Signaler"/>),
    /// au nom du technicien attesté.</summary>
    [Fact]
    public async Task UnMauvaisCodeDeSupportEstSignaleAuConcentrateur()
    {
        await _m.SessionAsync();
        var faux = AssistancePonctuelle.Code == "000000" ? "111111" : "000000";
        await ConsoleAsync("ls", "/", "--client", _m.IdPc, "--code", faux);

        var fichier = Path.Combine(_m.Dossier, "codes-faux.json");
        var fin = DateTime.UtcNow.AddSeconds(10);
        while (!(File.Exists(fichier) && File.ReadAllText(fichier).Contains(_m.IdPc, StringComparison.Ordinal)) && DateTime.UtcNow < fin)
            await Task.Delay(100);
        Assert.Contains(_m.IdPc, File.ReadAllText(fichier));
    }
}
