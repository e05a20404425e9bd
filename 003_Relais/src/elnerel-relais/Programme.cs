namespace ElneRel.Relais;

/// <summary>
/// Point d'entrée de <c>elnerel-relais</c> : complète la ligne avec les valeurs intégrées,
/// l'analyse, puis confie le travail au mode que nomme le premier mot.
/// </summary>
public static class Programme
{
    /// <summary>Les mots de la ligne de commande et ce qui les sert.</summary>
    private static readonly Dictionary<string, Func<string[], Configuration, CancellationToken, Task<int>>> Mots =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["trace"] = (args, _, jeton) => TraceSupport.AfficherAsync(args, jeton),
        };

    /// <summary>Mots connus dont le mode n'est pas encore dans cette construction.</summary>
    private static readonly string[] Absents =
    [
        "appel", "concentrateur", "installer", "desinstaller", "service", "etat", "versions", "mettre-a-jour",
        "comptes", "entreprises", "entreprise-ajouter", "entreprise-activer", "entreprise-desactiver",
        "compte-supprimer", "acces-donner", "acces-retirer", "compte-nom", "compte-deconnecter",
        "compte-appareils", "compte-email", "compte-ajouter",
        "exec", "ls", "get", "put", "rm", "mv", "stat", "ps", "kill", "lancer", "info", "ecran", "ping", "journal",
        "session-fin", "clic", "molette", "defiler", "taper", "touches", "fenetres", "onglets", "controles",
    ];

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
            Console.Error.WriteLine(Absents.Contains(config.Mode, StringComparer.OrdinalIgnoreCase)
                ? $"ERREUR : le mode \"{config.Mode}\" n'est pas dans cette construction."
                : $"ERREUR : mode inconnu \"{config.Mode}\" (modes : {string.Join(", ", Mots.Keys.Order())}).");
            return 2;
        }
        catch (OperationCanceledException) when (arret.IsCancellationRequested)
        {
            return 0;
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine("ERREUR : " + e.Message);
            return 2;
        }
    }
}
