using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace ElneRel.Relais;

/// <summary>
/// Liaison directe (P2P) établie par <see cref="EtablissementP2P"/> : un port UDP, une session, l'adresse de
/// l'autre bout. Elle porte des canaux <see cref="FluxP2P"/>, chacun fiable et ordonné ; le chiffrement est
/// celui du protocole de console servi dessus. Chaque datagramme commence par le même en-tête de 17 octets
/// que le BON du perçage : type, session, canal, numéro, cumul (entiers gros-boutiens).
/// </summary>
public sealed class LienP2P : IAsyncDisposable
{
    const int EnTete = 17;
    const byte Segment = 1, Accuse = 2, Veille = 3, SegmentFin = 4, Parite = 9;

    /// <summary>Sans rien reçu pendant ce temps, la liaison est tenue pour morte.</summary>
    public static readonly TimeSpan Silence = TimeSpan.FromSeconds(20);

    readonly UdpClient _udp;
    readonly uint _session;
    readonly bool _technicien;
    readonly ConcurrentDictionary<uint, FluxP2P> _canaux = new();
    readonly Channel<FluxP2P> _entrants = Channel.CreateUnbounded<FluxP2P>();
    readonly CancellationTokenSource _fin = new();
    readonly Task _reception;
    readonly Timer _veille;
    long _dernier = Environment.TickCount64;
    int _prochainCanal;

    /// <summary>L'adresse de l'autre bout.</summary>
    public IPEndPoint Distant { get; }

    public LienP2P(UdpClient udp, uint session, IPEndPoint distant, bool technicien)
    {
        _udp = udp;
        _session = session;
        Distant = distant;
        _technicien = technicien;
        // Les canaux ouverts par le technicien sont impairs, ceux du relais pairs.
        _prochainCanal = technicien ? 1 : 2;
        _reception = Task.Run(RecevoirAsync);
        _veille = new Timer(_ => Envoyer(Veille, 0, 0, 0, []), null, 2_000, 2_000);
    }

    /// <summary>Vrai tant que l'autre bout s'est fait entendre récemment.</summary>
    public bool Vivant => !_fin.IsCancellationRequested && Environment.TickCount64 - Interlocked.Read(ref _dernier) < Silence.TotalMilliseconds;

    /// <summary>Ouvre un canal vers l'autre bout.</summary>
    public FluxP2P Ouvrir()
    {
        var canal = (uint)Interlocked.Add(ref _prochainCanal, 2) - 2;
        var flux = new FluxP2P(this, canal);
        _canaux[canal] = flux;
        return flux;
    }

    /// <summary>Les canaux ouverts par l'autre bout, à mesure qu'ils arrivent.</summary>
    public IAsyncEnumerable<FluxP2P> CanauxEntrantsAsync(CancellationToken jeton) => _entrants.Reader.ReadAllAsync(jeton);

    /// <summary>Envoie un datagramme du canal ; une erreur d'envoi vaut une perte (le flux retransmet).</summary>
    internal void Envoyer(byte type, uint canal, uint numero, uint cumul, ReadOnlySpan<byte> charge)
    {
        var datagramme = new byte[EnTete + charge.Length];
        datagramme[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(datagramme.AsSpan(1), _session);
        BinaryPrimitives.WriteUInt32BigEndian(datagramme.AsSpan(5), canal);
        BinaryPrimitives.WriteUInt32BigEndian(datagramme.AsSpan(9), numero);
        BinaryPrimitives.WriteUInt32BigEndian(datagramme.AsSpan(13), cumul);
        charge.CopyTo(datagramme.AsSpan(EnTete));
        try { _udp.Send(datagramme, datagramme.Length, Distant); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    /// <summary>Rend le numéro d'un canal fermé.</summary>
    internal void Oublier(uint canal) => _canaux.TryRemove(canal, out _);

    async Task RecevoirAsync()
    {
        try
        {
            while (!_fin.IsCancellationRequested)
            {
                var recu = await _udp.ReceiveAsync(_fin.Token).ConfigureAwait(false);
                var d = recu.Buffer;
                if (d.Length < EnTete || !recu.RemoteEndPoint.Equals(Distant)
                    || BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(1)) != _session) continue;
                Interlocked.Exchange(ref _dernier, Environment.TickCount64);
                var canal = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(5));
                var numero = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(9));
                var cumul = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(13));
                var charge = d.AsMemory(EnTete);
                switch (d[0])
                {
                    case Segment or Parite:
                        if (!_canaux.TryGetValue(canal, out var flux))
                        {
                            // Un canal inconnu n'est accepté que dans la numérotation de l'autre bout.
                            if ((canal % 2 == 1) == _technicien) continue;
                            flux = _canaux.GetOrAdd(canal, c => new FluxP2P(this, c));
                            _entrants.Writer.TryWrite(flux);
                        }
                        if (d[0] == Segment) flux.Recevoir(numero, charge);
                        else flux.RecevoirParite(numero, (int)cumul, charge);
                        break;
                    case Accuse:
                        if (_canaux.TryGetValue(canal, out var envoi)) envoi.Accuser(numero, cumul);
                        break;
                    case SegmentFin:
                        if (_canaux.TryRemove(canal, out var ferme)) ferme.FermeeParLAutre();
                        break;
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
        finally
        {
            _entrants.Writer.TryComplete();
            foreach (var flux in _canaux.Values) flux.FermeeParLAutre();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_fin.IsCancellationRequested) return;
        await _veille.DisposeAsync().ConfigureAwait(false);
        await _fin.CancelAsync().ConfigureAwait(false);
        _udp.Dispose();
        await _reception.ConfigureAwait(false);
    }
}
