namespace ElneRel.Relais;

/// <summary>
/// Point d'entrée de <c>elnerel-relais</c> : complète la ligne avec les valeurs intégrées,
/// l'analyse, puis confie le travail au mode que nomme le premier mot.
/// </summary>
public static class Programme
{
    /// <summary>Mots du gestionnaire de comptes (<see cref="Comptes.Gerer"/>).</summary>
    private static readonly string[] MotsComptes =
    [
        "comptes", "entreprises", "entreprise-ajouter", "entreprise-activer", "entreprise-desactiver",
        "compte-supprimer", "acces-donner", "acces-retirer", "compte-nom", "compte-deconnecter",
        "compte-appareils", "compte-email", "compte-ajouter",
    ];

    /// <summary>Les mots de la ligne de commande et ce qui les sert.</summary>
    private static readonly Dictionary<string, Func<string[], Configuration, CancellationToken, Task<int>>> Mots = Preparer();

    private static Dictionary<string, Func<string[], Configuration, CancellationToken, Task<int>>> Preparer()
    {
        var mots = new Dictionary<string, Func<string[], Configuration, CancellationToken, Task<int>>>(StringComparer.OrdinalIgnoreCase)
        {
            ["appel"] = LancerModeAsync,
            ["concentrateur"] = LancerModeAsync,
            ["installer"] = (_, config, _) => Task.FromResult(ServiceWindows.Installer(config, Console.WriteLine)),
            ["desinstaller"] = (_, config, _) => Task.FromResult(ServiceWindows.Desinstaller(config, Console.WriteLine)),
            ["etat"] = (_, config, _) => Task.FromResult(ServiceWindows.Etat(config, Console.WriteLine)),
            ["service"] = (_, config, _) => ServiceWindows.ExecuterCommeServiceAsync(config),
            ["versions"] = (_, _, jeton) => VersionsSupport.VersionsAsync(ModeSupport.ReglagesSupport.Lire() ?? new(), jeton),
            ["mettre-a-jour"] = (_, config, jeton) => VersionsSupport.MettreAJourAsync(config.Texte("site", config.Texte("client", "?")),
                config.Entier("port", (ModeSupport.ReglagesSupport.Lire() ?? new()).Annuaire), config.Drapeau("forcer"), jeton, config.TexteOuNull("client")),
            ["trace"] = (args, _, jeton) => TraceSupport.AfficherAsync(args, jeton),
        };
        foreach (var mot in MotsComptes)
            mots[mot] = (args, _, _) => Task.FromResult(Comptes.Gerer(args));
        foreach (var mot in ConsoleClient.SousCommandes)
            mots[mot] = (args, _, jeton) => ConsoleClient.ExecuterAsync(args, jeton);
        return mots;
    }

    /// <summary><c>appel</c> et <c>concentrateur</c> : le relais tourne jusqu'à Ctrl+C.</summary>
    private static async Task<int> LancerModeAsync(string[] args, Configuration config, CancellationToken jeton)
    {
        var affichage = new AffichageConsole();
        affichage.Enseigne();
        await new Modes(config, affichage).ExecuterAsync(jeton);
        return 0;
    }

    public static int Main(string[] args)
    {
        args = ValeursIntegrees.Completer(args);
        if (args.Length == 0 || args[0] is "--aide" or "--help")
        {
            Console.WriteLine("elnerel-relais MODE [--option valeur]...");
            Console.WriteLine("modes : " + string.Join(", ", Mots.Keys.Order()));
            return args.Length == 0 ? 2 : 0;
        }
        if (args[0] == "--version")
        {
            Console.WriteLine(Identite.Libelle);
            return 0;
        }

        using var arret = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            arret.Cancel();
        };
        try
        {
            var config = Configuration.Analyser(args);
            if (Mots.TryGetValue(config.Mode, out var mode))
                return mode(args, config, arret.Token).GetAwaiter().GetResult();
            Console.Error.WriteLine($"ERREUR : mode inconnu \"{config.Mode}\" (modes : {string.Join(", ", Mots.Keys.Order())}).");
            return 2;
        }
        catch (OperationCanceledException) when (arret.IsCancellationRequested)
        {
            return 0;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException)
        {
            Console.Error.WriteLine("ERREUR : " + e.Message);
            return 2;
        }
    }
}
