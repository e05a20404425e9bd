using System.Runtime.CompilerServices;

// Les essais redirigent la console du processus et partagent le dossier de données : un à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneRel.Tests;

/// <summary>Dossier de données propre aux essais, hors du dossier de l'utilisateur, et serveur local.</summary>
internal static class Environnement
{
    [ModuleInitializer]
    internal static void Preparer()
    {
        var dossier = Path.Combine(Path.GetTempPath(), "elnerel-essais-" + Environment.ProcessId);
        Directory.CreateDirectory(dossier);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dossier);
        // L'agent d'aide que l'accueil lance de lui-même vise ce poste, jamais le serveur intégré.
        Environment.SetEnvironmentVariable("ELNEREL_VERS", "127.0.0.1:47999");
    }
}
