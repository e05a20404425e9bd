using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace ElneRel.Relais;

/// <summary>Réserve de tunnels TCP pré-connectés, groupée par service : quand un
/// client demande un tunnel pour un service, le relais en prend un directement
/// dans la réserve du service. Les tunnels dont le socket est mort sont refermés
/// au moment où on les croise, pour ne pas laisser de sockets morts s'accumuler.</summary>
public sealed class ReserveSessions
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<SessionDisponible>> _files =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ajoute une session à la réserve de son service, renvoie la
    /// longueur de la file (pour le journal).</summary>
    public int Deposer(string service, SessionDisponible session)
    {
        var file = _files.GetOrAdd(service, _ => new ConcurrentQueue<SessionDisponible>());
        file.Enqueue(session);
        return file.Count;
    }

    /// <summary>Récupère une session encore vivante dans la réserve du service :
    /// les mortes croisées au passage sont fermées, pas renvoyées. Faux si la
    /// réserve est vide ou ne contient plus rien de vivant.</summary>
    public bool Reclamer(string service, out SessionDisponible? session, out int mortesJetees)
    {
        session = null;
        mortesJetees = 0;
        if (!_files.TryGetValue(service, out var file))
            return false;
        while (file.TryDequeue(out var candidate))
        {
            if (EstMorte(candidate.Socket))
            {
                mortesJetees++;
                Fermer(candidate);
                continue;
            }
            session = candidate;
            return true;
        }
        return false;
    }

    /// <summary>Ferme les sessions mortes dans toutes les réserves, renvoie le
    /// nombre de sessions retirées.</summary>
    public int Nettoyer()
    {
        var jetees = 0;
        foreach (var file in _files.Values)
        {
            // Reconstruit la file pour ne garder que les sessions vivantes.
            var conservees = new List<SessionDisponible>();
            while (file.TryDequeue(out var s))
            {
                if (EstMorte(s.Socket))
                {
                    jetees++;
                    Fermer(s);
                    continue;
                }
                conservees.Add(s);
            }
            foreach (var s in conservees)
                file.Enqueue(s);
        }
        return jetees;
    }

    /// <summary>Nombre de sessions en réserve pour un service (sans tenir compte
    /// de la casse du nom du service).</summary>
    public int Nombre(string service)
        => _files.TryGetValue(service, out var file) ? file.Count : 0;

    /// <summary>Sessions en réserve ouvertes depuis une adresse donnée (tous
    /// services confondus).</summary>
    public int NombreDepuis(string adresse)
        => _files.Values.Sum(file => file.Count(s => (s.Adresse ?? AdresseDe(s.Socket)) == adresse));

    /// <summary>Adresse IP distante d'un socket, "?" si elle n'est pas lisible.</summary>
    public static string AdresseDe(Socket socket)
    {
        try { return (socket.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?"; }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return "?"; }
    }

    /// <summary>Total de sessions en réserve tous services confondus.</summary>
    public int Disponibles => _files.Values.Sum(f => f.Count);

    /// <summary>True si le socket pointe déjà sur une fermeture côté pair — on ne
    /// peut pas lire la réserve sans consommer, on jette au moment du réclamer ou
    /// à la rafale de nettoyage.</summary>
    private static bool EstMorte(Socket socket)
    {
        try
        {
            return !socket.Connected || socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return true;
        }
    }

    /// <summary>Referme le tunnel d'une session, puis son socket, sans lever
    /// d'exception (la session peut déjà être refermée).</summary>
    private static void Fermer(SessionDisponible session)
    {
        try { session.Tunnel.Dispose(); } catch (Exception) { /* déjà refermé */ }
        PompeTcp.Fermer(session.Socket);
    }
}
