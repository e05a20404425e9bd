using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace ElneRel.Relais;

/// <summary>
/// Ce que partagent les modes : la configuration, l'affichage, les traces et les
/// utilitaires réseau communs (écoute, connexion entretenue, hôte:port).
/// </summary>
public sealed class Contexte(Configuration config, IAffichage affichage)
{
    public Configuration Config { get; } = config;
    public IAffichage Affichage { get; } = affichage;

    /// <summary>Octets relayés par service ; null tant que personne ne les compte.</summary>
    public CompteursServices? Compteurs { get; init; }

    /// <summary>Trace de détail, pour qui passe une fonction <c>Action&lt;string&gt;</c>.</summary>
    public Action<string> Tracer => TracerDetail;

    public void TracerDetail(string message) => Affichage.Detail(message);

    public void TracerService(string service, string message) => Affichage.Detail($"[{service}] {message}");

    /// <summary>Écoute TCP ouverte sur l'adresse et le port donnés.</summary>
    public static Socket EcouterTcp(IPAddress adresse, int port, int backlog)
    {
        var socket = new Socket(adresse.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(adresse, port));
            socket.Listen(backlog);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Socket TCP prête à se connecter, entretenue.</summary>
    public static Socket ConnexionTcp() =>
        Entretenir(new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true });

    /// <summary>Garde la liaison vivante à travers les NAT : sondes TCP toutes les 30 s.</summary>
    public static Socket Entretenir(Socket socket)
    {
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
        }
        catch (SocketException) { }
        return socket;
    }

    /// <summary>Le nom de l'hôte quand il y en a un, sinon l'adresse vue de la liaison.</summary>
    public static string NomOuAdresse(string? hote, string? adresse) =>
        !string.IsNullOrEmpty(hote) ? hote : adresse ?? "";

    /// <summary><c>hote:port</c>, le port par défaut quand il manque.</summary>
    public static (string Hote, int Port) SeparerHotePort(string texte, int portDefaut)
    {
        var deuxPoints = texte.LastIndexOf(':');
        if (deuxPoints < 0 || texte.IndexOf(':') != deuxPoints)
            return (texte, portDefaut);
        return (texte[..deuxPoints], int.Parse(texte[(deuxPoints + 1)..], CultureInfo.InvariantCulture));
    }

    /// <summary>Octets relayés dans chaque sens, par service.</summary>
    public sealed class CompteursServices
    {
        private readonly ConcurrentDictionary<string, (long Aller, long Retour)> _octets = new();

        public void Aller(string service, long octets) =>
            _octets.AddOrUpdate(service, (octets, 0), (_, t) => (t.Aller + octets, t.Retour));

        public void Retour(string service, long octets) =>
            _octets.AddOrUpdate(service, (0, octets), (_, t) => (t.Aller, t.Retour + octets));
    }
}
