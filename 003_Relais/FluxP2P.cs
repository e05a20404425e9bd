using System.Buffers.Binary;
using System.Threading.Channels;

namespace ElneRel.Relais;

/// <summary>
/// Flux fiable, ordonné et chiffré sur une liaison directe.
/// Accusé de réception, fenêtre d'envoi ajustée au temps mesuré,
/// retransmission des segments perdus. Un segment envoyé en double n’est remis qu’une fois.
/// Groupes de segments de redondance : pour huit segments de données au plus, un segment
/// de parité dont la charge porte la longueur de chaque segment sur deux octets, puis
/// le XOR de leurs données complétées par des zéros. Le destinataire
/// reconstruit un segment manquant à l'intérieur d'un même groupe sans attendre
/// la retransmission.
/// </summary>
public sealed class FluxP2P : Stream
{
    readonly LienP2P _lien;
    readonly uint _canal;
    readonly object _verrou = new();
    readonly SortedDictionary<uint, (byte[] Octets, long EnvoyeA, bool Retransmis)> _enVol = new();
    readonly Queue<byte[]> _enAttente = new();
    uint _prochainNumero;
    double _fenetre = 32;
    double _rtt = 100;
    readonly Timer _minuterie;
    readonly SemaphoreSlim _place = new(0);

    const int Groupe = 8;
    const int SegmentMax = 1150;
    const byte Segment = 1, Accuse = 2, SegmentFin = 4, Parite = 9;

    readonly List<byte[]> _groupe = new(Groupe);
    uint _groupeDebut;
    readonly Dictionary<uint, byte[]> _desordre = new();
    readonly Dictionary<uint, byte[]> _recents = new();
    readonly Queue<uint> _ordreRecents = new();
    readonly Dictionary<uint, (int Nombre, byte[] Charge)> _parites = new();

    uint _attendu;
    readonly Channel<byte[]> _recus = Channel.CreateUnbounded<byte[]>();
    byte[] _courant = [];
    int _position;
    bool _ferme;

    internal FluxP2P(LienP2P lien, uint canal)
    {
        _lien = lien;
        _canal = canal;
        _minuterie = new Timer(_ => Renvoyer(), null, 20, 20);
    }

    // ------------------------------------------------------------------
    // Sens de l'envoi
    // ------------------------------------------------------------------

    public override void Write(byte[] buffer, int offset, int count) => Ecrire(buffer.AsSpan(offset, count));

    public override ValueTask WriteAsync(
        ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default) => new(EcrireAsync(buffer, cancellationToken));

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        EcrireAsync(buffer.AsMemory(offset, count), cancellationToken);

    async Task EcrireAsync(ReadOnlyMemory<byte> donnees, CancellationToken jeton)
    {
        Ecrire(donnees.Span);
        // Pression : on ne laisse pas la file en attente grossir sans borne.
        // La borne porte sur le volume en attente, compté en segments pleins.
        while (true)
        {
            lock (_verrou)
                if (_enAttente.Count * SegmentMax < 4 * 1048576 || _ferme)
                    break;
            await _place.WaitAsync(100, jeton).ConfigureAwait(false);
        }
    }

    void Ecrire(ReadOnlySpan<byte> donnees)
    {
        lock (_verrou)
        {
            if (_ferme) throw new IOException("liaison directe fermee");
            for (int decalage = 0; decalage < donnees.Length; decalage += SegmentMax)
                _enAttente.Enqueue(donnees.Slice(decalage, Math.Min(SegmentMax, donnees.Length - decalage)).ToArray());
            Pousser();
        }
    }

    // Les segments par lot sont des copies privees du tampon appelant :
    // aucun aliasing sur les donnees et sur la parite.
    void Pousser()
    {
        while (_enAttente.Count > 0 && _enVol.Count < (int)_fenetre)
        {
            var octets = _enAttente.Dequeue();
            var numero = _prochainNumero++;
            _enVol[numero] = (octets, Environment.TickCount64, false);
            _lien.Envoyer(Segment, _canal, numero, 0, octets);
            if (_groupe.Count == 0) _groupeDebut = numero;
            _groupe.Add(octets);
            if (_groupe.Count == Groupe) EnvoyerParite();
        }
        if (_enAttente.Count == 0 && _groupe.Count > 0)
            EnvoyerParite();
    }

    void EnvoyerParite()
    {
        var longueurMax = _groupe.Max(g => g.Length);
        var charge = new byte[_groupe.Count * 2 + longueurMax];
        for (int i = 0; i < _groupe.Count; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(charge.AsSpan(i * 2), (ushort)_groupe[i].Length);
            Xor(charge.AsSpan(_groupe.Count * 2), _groupe[i]);
        }
        // _groupeDebut est le numero du premier segment du groupe : les segments forment une suite attribuee
        // sans trou sur la liaison, le groupe couvre donc _groupeDebut .. _groupeDebut + _groupe.Count - 1.
        _lien.Envoyer(Parite, _canal, _groupeDebut, (uint)_groupe.Count, charge);
        _groupe.Clear();
    }

    static void Xor(Span<byte> cible, ReadOnlySpan<byte> source)
    {
        for (int i = 0; i < source.Length; i++) cible[i] ^= source[i];
    }

    // ------------------------------------------------------------------
    // Accusés, retransmission et vitesse
    // ------------------------------------------------------------------

    internal void Accuser(uint numero, uint cumul)
    {
        lock (_verrou)
        {
            if (_enVol.TryGetValue(numero, out var segment) && !segment.Retransmis)
                _rtt = _rtt * .875 + (Environment.TickCount64 - segment.EnvoyeA) * .125;
            _enVol.Remove(numero);
            // La reconnaissance du recepteur confirme ce segment et, sur ce canal fiable et ordonne, tous les segments
            // d'un numero inferieur a ce qu'il attend deja : on les retire, au lieu d'attendre leur propre accuse.
            var maintenant = Environment.TickCount64;
            foreach (var (ancien, apercu) in _enVol.Where(e => e.Key < Math.Max(numero, cumul)).ToList())
            {
                if (ancien < cumul) _enVol.Remove(ancien);
                else if (ancien + 3 < numero && !apercu.Retransmis && maintenant - apercu.EnvoyeA > _rtt)
                {
                    _enVol[ancien] = (apercu.Octets, maintenant, true);
                    _lien.Envoyer(Segment, _canal, ancien, 0, apercu.Octets);
                }
            }
            _fenetre = Math.Min(1024, _fenetre + (_fenetre < 128 ? 1 : 4 / _fenetre));
            Pousser();
        }
        _place.Release();
    }

    void Renvoyer()
    {
        lock (_verrou)
        {
            if (_ferme) return;
            var delai = (long)Math.Clamp(_rtt * 2 + 20, 60, 2000);
            var maintenant = Environment.TickCount64;
            bool perte = false;
            foreach (var (numero, segment) in _enVol.ToList())
            {
                if (maintenant - segment.EnvoyeA <= delai) continue;
                _enVol[numero] = (segment.Octets, maintenant, true);
                _lien.Envoyer(Segment, _canal, numero, 0, segment.Octets);
                perte = true;
            }
            if (perte) _fenetre = Math.Max(8, _fenetre / 2);
            Pousser();
        }
    }

    // ------------------------------------------------------------------
    // Sens de la réception
    // ------------------------------------------------------------------

    internal void Recevoir(uint numero, ReadOnlyMemory<byte> donnees)
    {
        lock (_verrou) { Prendre(numero, donnees.ToArray()); Reconstruire(numero); }
    }

    // Un segment d’un numero deja remis ou deja en attente est ignore : il n'est ni recopie dans _recents
    // ni remis une seconde fois. L'accuse est tout de meme renvoye.
    void Prendre(uint numero, byte[] segment)
    {
        if (numero >= _attendu && !_desordre.ContainsKey(numero))
        {
            _desordre[numero] = segment;
            _recents[numero] = segment;
            _ordreRecents.Enqueue(numero);
            // Seuls les numeros recents sont gardes pour la reconstruction :
            // les plus anciens sont oublies avec leur parite.
            while (_ordreRecents.Count > 4096 && _ordreRecents.TryDequeue(out var ancien))
            {
                _recents.Remove(ancien);
                _parites.Remove(ancien);
            }
        }
        while (_desordre.Remove(_attendu, out var charge))
        {
            _recus.Writer.TryWrite(charge);
            _attendu++;
        }
        _lien.Envoyer(Accuse, _canal, numero, _attendu, []);
    }

    internal void RecevoirParite(uint debut, int nombre, ReadOnlyMemory<byte> parite)
    {
        if (nombre < 1 || nombre > Groupe || parite.Length < nombre * 2) return;
        lock (_verrou)
        {
            if (debut + (uint)nombre <= _attendu) return; // groupe déjà livré
            _parites[debut] = (nombre, parite.ToArray());
            Reconstruire(debut);
        }
    }

    void Reconstruire(uint numero)
    {
        // Un numéro peut appartenir à un groupe commençant jusqu'à Groupe - 1 numéros plus tôt :
        // on traite le premier groupe dont la parité est connue et qui le couvre. Un seul
        // segment manquant dans ce groupe peut être reconstitué.
        for (uint debut = numero >= Groupe - 1 ? numero - (Groupe - 1) : 0; debut <= numero; debut++)
        {
            if (!_parites.TryGetValue(debut, out var groupe)) continue;
            if (numero >= debut + (uint)groupe.Nombre) continue;
            uint? absent = null;
            for (uint i = debut; i < debut + groupe.Nombre; i++)
            {
                if (i < _attendu || _recents.ContainsKey(i)) continue;
                if (absent != null) return; // deux manquants : impossible
                absent = i;
            }
            _parites.Remove(debut);
            if (absent is not { } manque) return;
            var reconstitue = groupe.Charge.AsSpan(groupe.Nombre * 2).ToArray();
            for (uint i = debut; i < debut + groupe.Nombre; i++)
            {
                if (i == manque) continue;
                if (!_recents.TryGetValue(i, out var copie)) return;
                Xor(reconstitue, copie);
            }
            int longueurReelle = BinaryPrimitives.ReadUInt16BigEndian(
                groupe.Charge.AsSpan((int)(manque - debut) * 2));
            if (longueurReelle <= reconstitue.Length)
                Prendre(manque, reconstitue[..longueurReelle]);
            return;
        }
    }

    // ------------------------------------------------------------------
    // Stream
    // ------------------------------------------------------------------

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_position >= _courant.Length)
        {
            try { _courant = await _recus.Reader.ReadAsync(cancellationToken).ConfigureAwait(false); }
            catch (ChannelClosedException) { return 0; }
            _position = 0;
        }
        int pris = Math.Min(buffer.Length, _courant.Length - _position);
        _courant.AsSpan(_position, pris).CopyTo(buffer.Span);
        _position += pris;
        return pris;
    }

    internal void FermeeParLAutre()
    {
        lock (_verrou) _ferme = true;
        _recus.Writer.TryComplete();
        _minuterie.Dispose();
        _place.Release();
    }

    // A la fermeture locale, on previent l'autre cote par quelques segments de fin
    // avant de rendre le numero de canal.
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_ferme)
        {
            for (int i = 0; i < 3; i++)
                _lien.Envoyer(SegmentFin, _canal, 0, 0, ReadOnlySpan<byte>.Empty);
            _lien.Oublier(_canal);
            FermeeParLAutre();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
