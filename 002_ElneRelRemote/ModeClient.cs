using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ElneRel.Protocole;
using ElneRel.Relais;

namespace ElneRel.Remote;

public static class ModeClient
{
    private const string PrefixeInterface = "ElneRelClient-Interface";

    private static Mutex? _unique;
    private static EventWaitHandle? _ouvrir;
    private static Socket? _prise;

    public static bool Actif { get; private set; }
    // Sans fenetre par-dessus l'ecran: lance au demarrage ou en interface.
    public static bool Reduite { get; private set; }
    public static bool Agent { get; private set; }
    public static bool Interface { get; private set; }
    // Canal passe par --canal, retenu seulement en mode interface.
    public static string? Canal { get; private set; }

    public static bool ServiceDejaActif { get; private set; }

    // Le lanceur du logiciel s'annonce par son nom.
    private static bool EstExecutableClient => Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
        .StartsWith("ElneRel-Client", StringComparison.OrdinalIgnoreCase);

    public static bool Demande(string[] args) =>
        (EstExecutableClient || args.Contains("--client")) && (args.Length == 0 || args[0].StartsWith("--", StringComparison.Ordinal))
        && !args.Any(a => a == "--remplacer" || a == "--essai" || a == "--essai-video" || a == "--version" || a == "--aide" || a == "--help");

    public static bool DemandeAgent(string[] args) =>
        Environment.GetEnvironmentVariable("ELNEREL_AGENT_SYSTEME") == "1"
        && (args.Length == 0 || args[0].StartsWith("--", StringComparison.Ordinal))
        && !args.Any(a => a == "--remplacer" || a == "--essai" || a == "--essai-video" || a == "--version" || a == "--aide" || a == "--help");

    public static int Lancer(string[] args)
    {
        Actif = true;
        Agent = Environment.GetEnvironmentVariable("ELNEREL_AGENT_SYSTEME") == "1";
        Interface = !Agent && OperatingSystem.IsWindows() && args.Contains("--interface");
        Reduite = args.Contains("--demarrage") || Interface;
        var position = Array.IndexOf(args, "--canal");
        if (Interface && position >= 0 && position + 1 < args.Length && CanalValide(args[position + 1]))
            Canal = args[position + 1];
        // --canal et son nom sont retires des arguments.
        if (position >= 0)
            args = [.. args[..position], .. args[Math.Min(args.Length, position + 2)..]];
        Ligne = [.. args.Where(a => a != "--client" && a != "--demarrage" && a != "--interface")];

        MiseAJourClient.ExecutableClient = true;

        if (Agent)
            return AgentSansFenetre.Executer(Ligne);

        ServiceDejaActif = OperatingSystem.IsWindows() && ValeursIntegrees.Presentes
            && (Interface || ServiceClient.Installe());

        if (!Premier(signaler: !Interface) && !Interface)
            return 0;

        return Program.BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static bool CanalValide(string nom) =>
        nom.StartsWith(PrefixeInterface + "-", StringComparison.Ordinal)
        && nom.Length <= PrefixeInterface.Length + 65
        && nom[(PrefixeInterface.Length + 1)..] is { Length: > 0 } suite
        && suite.All(char.IsAsciiHexDigit);

    private static bool Premier(bool signaler = true)
    {
        if (!OperatingSystem.IsWindows())
            return PremierUnix();

        _ouvrir = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ElneRelClient-Ouvrir");
        _unique = new Mutex(true, @"Local\ElneRelClient", out var cree);
        if (!cree)
        {
            // Un processus mort en laisse le mutex abandonne: WaitOne le recupere.
            try { cree = _unique.WaitOne(0); } catch (AbandonedMutexException) { cree = true; }
        }
        if (!cree)
        {
            // Deja ouvert: on demande a la premiere instance de venir au premier plan.
            if (signaler)
                _ouvrir.Set();
            return false;
        }

        var ecoute = new Thread(() =>
        {
            while (_ouvrir!.WaitOne())
                Dispatcher.UIThread.Post(ZoneClient.Montrer);
        }) { IsBackground = true, Name = "ouvrir" };
        ecoute.Start();
        return true;
    }

    // L'equivalent unix du mutex: la prise Unix dans $XDG_RUNTIME_DIR tient lieu de mutex (n'importe
    // quel occupant la fait refuser a un second processus), et recevoir une connexion dessus tient
    // lieu d'evenement nomme.
    private static bool PremierUnix()
    {
        var dossier = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        var chemin = Path.Combine(
            dossier is { Length: > 0 } ? dossier : Path.GetTempPath(),
            $"elnerel-client-{Environment.UserName}.prise");

        var adresse = new UnixDomainSocketEndPoint(chemin);
        try
        {
            using var essai = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            essai.Connect(adresse);
            return false; // Deja ouvert: l'occupant vient au premier plan a notre connexion.
        }
        catch (SocketException)
        {
            // Personne a l'ecoute: prise orpheline d'un processus tue (ECONNREFUSED).
            File.Delete(chemin);
        }

        _prise = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        _prise.Bind(adresse);
        _prise.Listen(4);

        new Thread(() =>
        {
            while (true)
            {
                try { _prise.Accept().Dispose(); }
                catch (SocketException) { break; }
                Dispatcher.UIThread.Post(ZoneClient.Montrer);
            }
        }) { IsBackground = true, Name = "ouvrir" }.Start();

        return true;
    }

    public static string[] Ligne { get; private set; } = [];
}
