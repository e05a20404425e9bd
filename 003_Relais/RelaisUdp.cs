using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ElneRel.Relais;

/// <summary>
/// Le relais de repli du transport UDP : les paquets d'un pont assigné qui n'a pas percé
/// passent par le serveur, qui joint les deux cotes de la session.
/// </summary>
/// <remarks>
/// Les paquets ne sont pas lus : on les recoit et on les renvoie tels quels a l'autre cote
/// de la session.
/// </remarks>
public sealed class RelaisUdp : IDisposable
{
    /// <summary>Le paquet d'inscription porte cette marque : la session, puis ce billet signe.</summary>
    /// <remarks>
    /// Le billet prouve que le poste tient la session. Sans lui, un poste quelconque pourrait
    /// s'inscrire dans une session et en recevoir les paquets.
    /// </remarks>
    public const byte Inscription = 8;
    // Expiration (8) + signature HMAC-SHA256 (32).
    public const int TailleBillet = 40;

    /// <summary>Le debit d'une session. Le reste est jete.</summary>
    private const long OctetsParSeconde = 8L * 1024 * 1024;   // 8 Mio/s

    // Statistiques pour le journal.
    private long _sessionsTotal, _octets, _inscriptions;
    public int Port { get; }
    public int SessionsActives =>
        _sessions.Values.Count(s => s.B is not null && Environment.TickCount64 - s.Derniere < 30_000);
    public long SessionsTotal => Interlocked.Read(ref _sessionsTotal);
    public long OctetsRelayes => Interlocked.Read(ref _octets);
    public long Inscriptions => Interlocked.Read(ref _inscriptions);

    /// <summary>La cle des billets : propre au relais.</summary>
    private readonly byte[] _cle = RandomNumberGenerator.GetBytes(32);
    private readonly UdpClient _udp;
    private readonly ConcurrentDictionary<uint, Paire> _sessions = new();

    public RelaisUdp(int port)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));

        if (OperatingSystem.IsWindows())  // pour que UdpClient ignore les ICMP « port injoignable »
            _udp.Client.IOControl(unchecked((int)0x9800000C), [0, 0, 0, 0], null);  // SIO_UDP_CONNRESET
        Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    }

    /// <summary>Le billet de l'inscription d'une session : expiration publique, signature sur session + expiration (8 + 32).</summary>
    public byte[] Billet(uint session)
    {
        byte[] b = new byte[TailleBillet];
        var s = b.AsSpan();
        BinaryPrimitives.WriteInt64BigEndian(s, DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds());
        Signer(session, b.AsSpan(0, 8)).CopyTo(b, 8);
        return b;
    }

    private byte[] Signer(uint session, ReadOnlySpan<byte> expiration)
    {
        Span<byte> s = stackalloc byte[4 + 8];
        BinaryPrimitives.WriteUInt32BigEndian(s, session);
        expiration.CopyTo(s[4..]);
        return HMACSHA256.HashData(_cle, s);  // HMAC-SHA256
    }
    /// <summary>
    /// La boucle de reception, sur un seul fil.
    /// </summary>
    public async Task ServirAsync(CancellationToken jeton)
    {
        long prochainMenage = Environment.TickCount64 + 10_000;
        while (!jeton.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(jeton).ConfigureAwait(false); }
            catch (SocketException) { continue; }  // ICMP « port injoignable » d'un envoi precedent
            byte[] p = r.Buffer;
            long maintenant = Environment.TickCount64;

            if (maintenant >= prochainMenage)
            {
                foreach (var (id, paire) in _sessions)
                    if (maintenant - paire.Derniere > 30_000) _sessions.TryRemove(id, out _);
                prochainMenage = maintenant + 10_000;
            }

            if (p.Length < 5) continue;
            uint session = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(1));
            if (p[0] == Inscription)
            {
                Inscrire(session, p, r.RemoteEndPoint);  // ce poste l'a joint par l'adresse donnee : c'est son port
                continue;
            }
            if (!_sessions.TryGetValue(session, out Paire? s)) continue;

            IPEndPoint? pair = r.RemoteEndPoint.Equals(s.A) ? s.B
                             : r.RemoteEndPoint.Equals(s.B) ? s.A : null;
            if (pair is null) continue;

            if (maintenant / 1000 != s.Seconde) { s.Seconde = maintenant / 1000; s.Octets = 0; }
            if ((s.Octets += p.Length) > OctetsParSeconde) continue;

            s.Derniere = maintenant;
            try
            {
                await _udp.SendAsync(p, pair, jeton).ConfigureAwait(false);
                Interlocked.Add(ref _octets, p.Length);
            }
            catch (SocketException) { }  // l'autre porte est fermee : le poste a refait un relais entre-temps
        }
    }

    private void Inscrire(uint id, byte[] p, IPEndPoint qui)
    {
        if (p.Length < 5 + TailleBillet) return;
        var b = p.AsSpan(5, TailleBillet);
        if (BinaryPrimitives.ReadInt64BigEndian(b) < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return;
        if (!CryptographicOperations.FixedTimeEquals(Signer(id, b[..8]), b[8..])) return;

        Interlocked.Increment(ref _inscriptions);
        var s = _sessions.GetOrAdd(id, _ => new Paire());
        lock (s)
        {
            if (qui.Equals(s.A) || qui.Equals(s.B)) return;   // deja inscrit
            if (s.A is null)
                s.A = qui;
            else if (s.B is null)
            {
                s.B = qui;
                Interlocked.Increment(ref _sessionsTotal);
            }
            // Une troisieme adresse pour la meme session n'est pas retenue : seule la fraicheur est remise a jour.
            s.Derniere = Environment.TickCount64;
        }
    }

    public void Dispose() => _udp.Dispose();

    private sealed class Paire
    {
        public IPEndPoint? A, B;
        public long Derniere = Environment.TickCount64;
        public long Seconde, Octets;
    }
}
