using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace ElneRel.Relais;

/// <summary>Le relais en service Windows : ce qu'il faut pour qu'il démarre tout seul, Windows redémarrant
/// sur plantage, et pour pouvoir se désinstaller ensuite.
/// L'outil utilisé pour <b>enregistrer</b> le service est <c>sc.exe</c>, fourni par Windows.
///
/// Les arguments complets du relais sont stockés dans le service (encodés : la ligne de commande d'un service
/// ne supporte pas bien les guillemets). La commande est donc la même qu'en mode manuel :
/// <code>elnerel-relais installer --mode-service appel --vers h --nom-serveur x --cle y --service plc=…502 …</code></summary>
public static class ServiceWindows
{
    public const string NomParDefaut = "ElneRelRelais";
    public static string CheminExecutable => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "elnerel-relais.exe");

    public static int Installer(Configuration config, Action<string> tracer)
    {
        var nom = config.Texte("nom", NomParDefaut);
        var description = config.Texte("description", "ElneRel : acces a distance a des equipements");
        var arguments = config.Reconstituer();

        // "installer" ne sert pas dans le service
        foreach (var o in new[] { "nom", "description", "mode-service" })
        {
            arguments = RetirerOption(arguments, o);
        }
        var morceaux = DecouperLigne(arguments);
        morceaux[0] = config.Texte("mode-service", "appel");
        arguments = Rejoindre(morceaux);
        if (!arguments.Contains("--service", StringComparison.Ordinal))
        {
            tracer("ERREUR : preciser le mode et les services, par exemple :");
            tracer("   elnerel-relais installer --mode-service appel --vers 203.0.113.10:7010 --service plc=192.168.10.101:502");
            return 1;
        }
        tracer("arguments du service : " + arguments);

        // ligne de commande du service : binaire + commande + arguments encodés (pour les retrouver à l'état).
        var code = Executer("sc.exe", $"create {nom} binPath= \"\\\"{CheminExecutable}\\\" service --nom {nom} --config {Encoder(arguments)}\" " +
                                      $"start= auto DisplayName= \"{nom}\"", tracer);
        if (code != 0)
        {
            tracer("echec de la creation du service. Cette commande demande une invite administrateur.");
            return code;
        }
        Executer("sc.exe", $"description {nom} \"{description.Replace("\"", "\\\"")}\"", tracer);
        // Windows redemarre le relais s'il plante : 5 s, puis 10 s, puis 30 s ; le compteur repart a zero au bout de 60 s.
        Executer("sc.exe", $"failure {nom} reset= 60 actions= restart/5000/restart/10000/restart/30000", tracer);
        Executer("sc.exe", $"start {nom}", tracer);
        tracer("");
        tracer($"service \"{nom}\" installe et demarre. Il redemarrera tout seul apres un redemarrage du PC.");
        tracer($"pour le retirer : elnerel-relais desinstaller --nom {nom}");
        return 0;
    }

    public static int Desinstaller(Configuration config, Action<string> tracer)
    {
        var nom = config.Texte("nom", NomParDefaut);
        Executer("sc.exe", $"stop {nom}", tracer);
        var code = Executer("sc.exe", $"delete {nom}", tracer);
        if (code != 0)
        {
            tracer("echec de la suppression. Cette commande demande une invite administrateur.");
            return code;
        }
        tracer($"service \"{nom}\" retire. Il ne reste rien dans le systeme.");
        return 0;
    }

    public static int Etat(Configuration config, Action<string> tracer)
    {
        var nom = config.Texte("nom", NomParDefaut);
        // "sc qc" donne la ligne de commande, "sc query" l'état : on prend l'une ET l'autre
        var description = new StringWriter();
        Executer("sc.exe", $"qc {nom}", m => description.WriteLine(m));
        var arguments = ExtraireArgumentsDuBinPath(description.ToString());
        tracer(arguments == null ? "service non installe depuis cet executable" : "arguments : " + arguments);
        return Executer("sc.exe", $"query {nom}", tracer);
    }

    /// <summary>Extrait les arguments encodés que "installer" a mis dans la ligne de commande du service.</summary>
    public static string? ExtraireArgumentsDuBinPath(string sortieScQc)
    {
        const string marque = "--config ";
        var debut = sortieScQc.IndexOf(marque, StringComparison.Ordinal);
        if (debut < 0)
        {
            return null;
        }
        var fin = debut += marque.Length;
        while (fin < sortieScQc.Length && !char.IsWhiteSpace(sortieScQc[fin]) && sortieScQc[fin] != '"')
        {
            fin++;
        }
        try
        {
            return Decoder(sortieScQc[debut..fin]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Lancé par Windows : raconte à l'<c>IHostedService</c> (<c>ServiceRelais</c>) qui doit tourner.</summary>
    public static async Task<int> ExecuterCommeServiceAsync(Configuration config)
    {
        var nom = config.Texte("nom", NomParDefaut);
        var arguments = config.TexteOuNull("config")
            ?? throw new InvalidOperationException("aucun argument : le service doit etre installe avec la commande \"installer\"");
        var morceaux = DecouperLigne(Decoder(arguments));
        var config2 = Configuration.Analyser(morceaux);
        var constructeur = Host.CreateApplicationBuilder();
        constructeur.Services.AddWindowsService(options => options.ServiceName = nom);
        constructeur.Services.AddHostedService(fournisseur => new ServiceRelais(config2, fournisseur.GetRequiredService<ILogger<ServiceRelais>>(),
            fournisseur.GetRequiredService<IHostApplicationLifetime>()));
        await constructeur.Build().RunAsync();
        return 0;
    }

    /// <summary>La ligne sans l'option indiquée (ainsi que sa valeur s'il y en a une).</summary>
    private static string RetirerOption(string ligne, string option)
    {
        var morceaux = DecouperLigne(ligne);
        var gardes = new List<string>();
        for (var i = 0; i < morceaux.Count; i++)
        {
            var m = morceaux[i];
            if (m.Equals("--" + option, StringComparison.OrdinalIgnoreCase))
            {
                // l'option est seule : sa valeur (si elle en a une) est le mot qui suit, pas un morceau pour soi
                if (i + 1 < morceaux.Count && !morceaux[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    i++;
                }
                continue;
            }
            gardes.Add(m);
        }
        return Rejoindre(gardes);
    }

    public static string Rejoindre(IEnumerable<string> morceaux) => string.Join(' ', morceaux.Select(m => m.Contains(' ') ? "\"" + m + "\"" : m));

    /// <summary>Découpe une ligne de commande en morceaux, guillemets compris (et retirés).</summary>
    public static List<string> DecouperLigne(string ligne)
    {
        var morceaux = new List<string>();
        var courant = new System.Text.StringBuilder();
        var entreGuillemets = false;
        foreach (var c in ligne)
        {
            if (c == '"')
            {
                entreGuillemets = !entreGuillemets;
                continue;
            }
            if (c == ' ' && !entreGuillemets)
            {
                if (courant.Length > 0)
                {
                    morceaux.Add(courant.ToString());
                    courant.Clear();
                }
                continue;
            }
            courant.Append(c);
        }
        if (courant.Length > 0)
        {
            morceaux.Add(courant.ToString());
        }
        return morceaux;
    }

    public static string Encoder(string ligne) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ligne));

    public static string Decoder(string encode) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encode));

    /// <summary>Délai au-delà duquel un outil du système est arrêté.</summary>
    private static readonly TimeSpan DelaiOutil = TimeSpan.FromMinutes(1);

    /// <summary>Lance un outil Windows et renvoie son code de retour. Sa sortie est <b>vidée en continu</b>
    /// (sinon, plus de ~4 Ko d'erreurs, <c>WaitForExit</c> bloque à l'infini) et il n'est pas attendu au-delà
    /// de <paramref name="delai"/>.</summary>
    internal static int Executer(string programme, string arguments, Action<string> tracer, TimeSpan? delai = null)
    {
        var infos = new ProcessStartInfo(programme, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // Un outil Windows (sc.exe) : ailleurs, il ne se lance pas.
        using var p = OperatingSystem.IsWindows() ? Process.Start(infos) : null;
        if (p == null)
        {
            tracer("impossible de lancer " + programme);
            return 1;
        }
        var sortie = LectureTubes.Lire(p.StandardOutput);
        var erreurs = LectureTubes.Lire(p.StandardError);
        if (!p.WaitForExit(delai ?? DelaiOutil))
        {
            try
            {
                p.Kill(entireProcessTree: true);
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // le processus a fini entre les deux
            }
            p.WaitForExit(5000);
            tracer($"{programme} {arguments.Split(' ')[0]} : arrete, pas fini apres {(delai ?? DelaiOutil).TotalSeconds:0} s");
            return -1;
        }
        var (texte, erreurs2) = LectureTubes.Finir(sortie, erreurs, programme + " " + arguments.Split(' ')[0], tracer);
        texte = texte.Trim();
        erreurs2 = erreurs2.Trim();
        if (texte.Length > 0)
        {
            tracer(texte);
        }
        if (erreurs2.Length > 0)
        {
            tracer(erreurs2);
        }
        return p.ExitCode;
    }
}

/// <summary>Le service lui-même : Microsoft.Extensions.Hosting.BackgroundService, qui fait tourner le relais
/// et le relance en cas d'échec.</summary>
public sealed class ServiceRelais(Configuration config, ILogger<ServiceRelais> journal, IHostApplicationLifetime vie) : BackgroundService
{
    private readonly Configuration config = config;
    private readonly ILogger<ServiceRelais> journal = journal;

    protected override async Task ExecuteAsync(CancellationToken jeton)
    {
        var modes = new Modes(config, new AffichageJournal(message => journal.LogInformation("{Message}", message)));
        while (!jeton.IsCancellationRequested)
        {
            try
            {
                await modes.ExecuterAsync(jeton);
                vie.StopApplication();
                break; // le mode a fini de lui-même : le service s'arrête
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception erreur)
            {
                journal.LogError(erreur, "le relais s'est arrete, nouvelle tentative dans 10 s");
                await Task.Delay(TimeSpan.FromSeconds(10), jeton);
            }
        }
    }
}
