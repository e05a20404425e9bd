using System.Runtime.CompilerServices;

// Les essais redirigent la console du processus et partagent le dossier de données : un à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneRel.Tests;

/// <summary>Dossier de données propre aux essais, hors du dossier de l'utilisateur.</summary>
internal static class Environnement
{
    [ModuleInitializer]
    internal static void Preparer()
    {
        var dossier = Path.Combine(Path.GetTempPath(), "elnerel-essais-" + Environment.ProcessId);
        Directory.CreateDirectory(dossier);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dossier);
    }
}
