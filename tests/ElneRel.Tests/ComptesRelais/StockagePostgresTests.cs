using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ElneRel.Relais;
using Npgsql;
using Xunit.Abstractions;
using ElneRel.Tests.Chaine;

namespace ElneRel.Tests.ComptesRelais;

/// <summary>
/// Les comptes sur PostgreSQL (<c>ELNEREL_BASE</c>), quand <c>ELNEREL_BASE_ESSAI</c> nomme un serveur d'essai
/// (.ci/postgresql le lance). <see cref="Stockage.Courant"/> lit <c>ELNEREL_BASE</c> une fois par processus :
/// le relais tourne donc ici dans des processus à lui, et ce processus d'essai reste en fichiers.
/// </summary>
[Collection("ComptesRelais")]
public sealed class StockagePostgresTests(ITestOutputHelper sortie) : IDisposable
{
    private const string MotDePasse = "motdepasse-10";
    private const string SecretPortail = "secret-du-portail-pour-les-essais";

    private readonly Dossier _dossier = new();
    private readonly List<Process> _relais = [];
    private string? _base;

    public void Dispose()
    {
        foreach (var p in _relais)
        {
            if (!p.HasExited) p.Kill(entireProcessTree: true);
            p.WaitForExit();
            p.Dispose();
        }
        if (_base != null)
        {
            using var c = Ouvrir(Environment.GetEnvironmentVariable("ELNEREL_BASE_ESSAI")!);
            Executer(c, $"DROP DATABASE IF EXISTS {_base} WITH (FORCE)");
        }
        _dossier.Dispose();
    }

    /// <summary>Une base neuve sur le serveur d'essai ; null (et le motif en sortie) sans serveur.</summary>
    private string? BaseNeuve()
    {
        var essai = Environment.GetEnvironmentVariable("ELNEREL_BASE_ESSAI");
        if (string.IsNullOrEmpty(essai))
        {
            sortie.WriteLine("ELNEREL_BASE_ESSAI absente : pas de PostgreSQL d'essai, rien d'essaye (voir .ci/postgresql)");
            return null;
        }
        Assert.Null(Environment.GetEnvironmentVariable(Stockage.Variable));
        _base = "elnerel_" + Guid.NewGuid().ToString("N");
        using (var c = Ouvrir(essai)) Executer(c, "CREATE DATABASE " + _base);
        return new NpgsqlConnectionStringBuilder(essai) { Database = _base }.ConnectionString;
    }

    private static NpgsqlConnection Ouvrir(string chaine)
    {
        var c = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(chaine) { Pooling = false }.ConnectionString);
        c.Open();
        return c;
    }

    private static void Executer(NpgsqlConnection c, string sql)
    {
        using var commande = new NpgsqlCommand(sql, c);
        commande.ExecuteNonQuery();
    }

    private static List<string> Colonne(string chaine, string sql)
    {
        using var c = Ouvrir(chaine);
        using var commande = new NpgsqlCommand(sql, c);
        using var lecteur = commande.ExecuteReader();
        var valeurs = new List<string>();
        while (lecteur.Read()) valeurs.Add(lecteur.GetString(0));
        return valeurs;
    }

    /// <summary>Le programme elnerel-relais dans un processus à lui, sa base posée dans son environnement.</summary>
    private Process Lancer(string chaine, params string[] args)
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(typeof(Comptes).Assembly.Location);
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment[Stockage.Variable] = chaine;
        info.Environment["XDG_DATA_HOME"] = _dossier.Chemin;
        info.Environment["PORTAIL_SECRET"] = SecretPortail;
        var p = Process.Start(info)!;
        _relais.Add(p);
        return p;
    }

    /// <summary>Un mot de la ligne de commande des comptes ; rend le code et ce qui est écrit.</summary>
    private (int Code, string Sortie) Gerer(string chaine, string entree, params string[] args)
    {
        var p = Lancer(chaine, [.. args, "--comptes", _dossier.Fichier]);
        p.StandardInput.Write(entree);
        p.StandardInput.Close();
        var erreur = p.StandardError.ReadToEndAsync();
        var texte = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60_000), "elnerel-relais " + args[0] + " ne rend pas la main");
        return (p.ExitCode, texte + erreur.Result);
    }

    /// <summary>Un concentrateur dans son processus : le port des consoles, ce qu'il écrit.</summary>
    private sealed record Hub(int Port, ConcurrentQueue<string> Journal, Process Processus);

    /// <summary>Un concentrateur avec les comptes, en TLS.</summary>
    private Hub Concentrateur(string chaine)
    {
        int agents = Montage.PortLibre(), annuaire = Montage.PortLibre();
        var p = Lancer(chaine, "concentrateur", "--ecoute-agents", $"{agents}", "--annuaire", $"{annuaire}", "--tls",
            "--comptes", _dossier.Fichier, "--certificat", Path.Combine(_dossier.Chemin, "relais.pfx"));
        p.StandardInput.Close();
        var journal = new ConcurrentQueue<string>();
        p.OutputDataReceived += (_, e) => { if (e.Data != null) journal.Enqueue(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) journal.Enqueue(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return new Hub(agents, journal, p);
    }

    /// <summary>Une console de technicien : une requête, et la suite sur la même liaison.</summary>
    private static async Task<List<Reponse>> DemanderAsync(Hub hub, params Requete[] requetes)
    {
        using var arret = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var client = new TcpClient();
        for (var essai = 0; ; essai++)
        {
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, hub.Port, arret.Token);
                break;
            }
            catch (SocketException) when (essai < 300)
            {
                await Task.Delay(100, arret.Token);
            }
            catch (SocketException e)
            {
                throw new IOException("concentrateur muet :\n" + string.Join('\n', hub.Journal), e);
            }
        }
        using var tls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync("elnerel-relais");
        var reponses = new List<Reponse>();
        foreach (var r in requetes)
        {
            await ConsoleProtocole.EcrireRequeteAsync(tls, r, arret.Token);
            reponses.Add(await ConsoleProtocole.LireReponseAsync(tls, arret.Token));
        }
        return reponses;
    }

    private static Reponse Ok(Reponse reponse)
    {
        Assert.True(reponse.Ok, reponse.Erreur);
        return reponse;
    }

    [Fact]
    public async Task CompteCreeConnecteRelEtAdministreTiennentEnBase()
    {
        if (BaseNeuve() is not { } chaine) return;

        var (code, texte) = Gerer(chaine, $"{MotDePasse}\n{MotDePasse}\n", "compte-ajouter", "--email", "Chef@Exemple.fr", "--nom", "Chef", "--admin", "--super");
        Assert.True(code == 0, texte);
        var secret = Regex.Match(texte, @"cle ([A-Z2-7]{32}), basee sur l'heure").Groups[1].Value;
        Assert.NotEmpty(secret);
        Assert.Contains("chef@exemple.fr", Gerer(chaine, "", "comptes").Sortie);

        // Les tables sont créées d'emblée ; le compte est une ligne JSON de la base, pas un fichier.
        Assert.Superset(new HashSet<string> { "annuaire", "avatars", "comptes", "demandes", "entreprises", "historique", "inscriptions", "photos", "reprises", "sessions", "stats" },
            Colonne(chaine, "SELECT table_name::text FROM information_schema.tables WHERE table_schema = 'public'").ToHashSet());
        Assert.Equal(["chef@exemple.fr"], Colonne(chaine, "SELECT cle FROM comptes"));
        Assert.Equal(["true"], Colonne(chaine, "SELECT (donnees->'Super')::text FROM comptes"));
        Assert.Empty(Directory.GetFiles(_dossier.Chemin, "*.json"));

        // Mot de passe et code donnent une session, qu'un autre concentrateur relit dans la base.
        var premier = Concentrateur(chaine);
        var jeton = Ok((await DemanderAsync(premier, new Requete { Op = "connexion", Texte = "chef@exemple.fr", Arguments = MotDePasse, Commande = Dossier.Totp(secret) }))[0]).SortieStandard!;
        Assert.Single(Colonne(chaine, "SELECT cle FROM sessions"));
        Assert.Contains(Colonne(chaine, "SELECT texte FROM historique"), l => l.Contains("connexion de Chef", StringComparison.Ordinal));
        premier.Processus.Kill(entireProcessTree: true);

        var second = Concentrateur(chaine);
        var moi = await DemanderAsync(second, new Requete { Op = "jeton", Texte = jeton }, new Requete { Op = "moi" });
        Assert.Equal("Chef", Ok(moi[0]).Executable);
        Assert.Contains("Compte : Chef <chef@exemple.fr>", Ok(moi[1]).SortieStandard);

        // L'administration passe par le portail et son secret, et s'écrit dans la base.
        Assert.Contains("non reconnue", (await DemanderAsync(second, new Requete { Op = "connexion", Action = "portail", Shell = "faux-secret-du-portail-0000", Texte = "chef@exemple.fr", Arguments = MotDePasse, Commande = Dossier.Totp(secret, 1) }))[0].Erreur);
        Assert.StartsWith("réservé à la console d'administration web", (await DemanderAsync(second, new Requete { Op = "jeton", Texte = jeton }, new Requete { Op = "entreprise-ajouter", Texte = "acme", Commande = "Acme" }))[1].Erreur);
        var portail = Ok((await DemanderAsync(second, new Requete { Op = "connexion", Action = "portail", Shell = SecretPortail, Texte = "chef@exemple.fr", Arguments = MotDePasse, Commande = Dossier.Totp(secret, 1) }))[0]).SortieStandard!;
        Ok((await DemanderAsync(second, new Requete { Op = "jeton", Texte = portail }, new Requete { Op = "entreprise-ajouter", Texte = "acme", Commande = "Acme" }))[1]);
        Assert.Contains("acme", Colonne(chaine, "SELECT cle FROM entreprises"));
        Assert.Contains("Acme", Gerer(chaine, "", "entreprises").Sortie);
        Assert.Empty(Directory.GetFiles(_dossier.Chemin, "*.json"));
    }

    [Fact]
    public void LesFichiersJsonDUneInstallationSontReprisUneSeuleFois()
    {
        if (BaseNeuve() is not { } chaine) return;

        // Une installation en fichiers (ce processus-ci), avec une entreprise et un compte.
        var fichiers = new Comptes(_dossier.Fichier);
        Assert.Null(fichiers.AjouterEntreprise("acme", "Acme"));
        var secret = fichiers.Ajouter("tech@acme.fr", "Tech", MotDePasse, false, "acme");
        Assert.True(File.Exists(Path.Combine(_dossier.Chemin, "entreprises.json")));

        // La base vide les reprend à la première lecture, et le dit dans ses reprises.
        Assert.Contains("Acme", Gerer(chaine, "", "entreprises").Sortie);
        Assert.Contains("tech@acme.fr", Gerer(chaine, "", "comptes").Sortie);
        Assert.Equal(["Acme"], Colonne(chaine, "SELECT donnees->>'Nom' FROM entreprises WHERE cle = 'acme'"));
        Assert.Superset(new HashSet<string> { "comptes", "entreprises" }, Colonne(chaine, "SELECT nom FROM reprises").ToHashSet());

        // Ensuite la base fait foi : ce que les fichiers apprennent après n'y entre plus, ce qu'elle retire n'en revient pas.
        Assert.Null(fichiers.AjouterEntreprise("beta", "Beta"));
        Assert.Equal(0, Gerer(chaine, "", "entreprise-ajouter", "--code", "gamma", "--nom", "Gamma").Code);
        Assert.Contains("supprime", Gerer(chaine, "", "compte-supprimer", "--login", "tech@acme.fr").Sortie);
        Assert.Equal(new HashSet<string> { "acme", "gamma", Comptes.Maison }, Colonne(chaine, "SELECT cle FROM entreprises").ToHashSet());
        Assert.Empty(Colonne(chaine, "SELECT cle FROM comptes"));
        // Table vide et fichier présent : la reprise notée empêche d'y revenir.
        Assert.DoesNotContain("tech@acme.fr", Gerer(chaine, "", "comptes").Sortie);
        Assert.Empty(Colonne(chaine, "SELECT cle FROM comptes"));
        // Les fichiers, eux, restent tels quels.
        Assert.Contains("tech@acme.fr", File.ReadAllText(_dossier.Fichier));
        Assert.NotNull(new Comptes(_dossier.Fichier).Connecter("tech@acme.fr", MotDePasse, Dossier.Totp(secret)).Jeton);
    }
}
