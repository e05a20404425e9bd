using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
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
        // L'agent d'aide que l'accueil lance de lui-même vise ce poste, jamais le serveur intégré : un port qui
        // accepte et se tait, où ses appels attendent la poignée de main. Sur un port fermé, ses échecs feraient
        // tourner la voie du processus (Tunnel.VoieEchouee) sous les agents des autres essais.
        var muet = new TcpListener(IPAddress.Loopback, 0);
        muet.Start();
        _ = Task.Run(async () => { while (true) Muets.Add(await muet.AcceptTcpClientAsync()); });
        Environment.SetEnvironmentVariable("ELNEREL_VERS", $"127.0.0.1:{((IPEndPoint)muet.LocalEndpoint).Port}");
    }

    private static readonly ConcurrentBag<TcpClient> Muets = [];
}
