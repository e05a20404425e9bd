/*
 * Keeps process-wide byte counters of the technician's activity in a limited session. Counting
 * streams wrap the input, file and chat streams and call Noter after each read or write. Noter
 * keeps only the bytes that SessionLimitee.Utile accepts: input toward the PC only, files and chat
 * in both directions. Relever empties the three counters atomically and returns them, and Rendre
 * adds back a reading that was not consumed. Streams for any other usage are returned unwrapped.
 */
namespace ElneRel.Relais;

/// <summary>
/// L'activité du technicien en session limitée : entrées clavier/souris, fichiers et
/// messages chat, en octets, mesurés sur les flux comptés.
/// </summary>
public static class ActiviteTechnicien
{
    /// <summary>
    /// The three totals are shared by every thread of the process and change only through
    /// Interlocked, so concurrent streams can add to them without a lock.
    /// </summary>
    private static long _entrees, _fichiers, _chat;

    /// <summary>Ajoute des octets mesurés d'après l'usage — un usage non pris en compte
    /// n'est pas noté.</summary>
    public static void Noter(string usage, bool versPc, int octets)
    {
        // A zero-byte read (end of stream) adds nothing. Input read from the PC (versPc false) is
        // dropped, because Utile accepts input only toward the PC.
        if (octets <= 0 || !SessionLimitee.Utile(usage, versPc)) return;
        // The switch has no default because Utile has already rejected every other usage, such as
        // video.
        switch (usage)
        {
            case SessionLimitee.UsageEntrees: Interlocked.Add(ref _entrees, octets); break;
            case SessionLimitee.UsageFichiers: Interlocked.Add(ref _fichiers, octets); break;
            case SessionLimitee.UsageChat: Interlocked.Add(ref _chat, octets); break;
        }
    }

    /// <summary>Remet des compteurs relevés (non consommés, repris par la requête
    /// suivante).</summary>
    public static void Rendre(SessionLimitee.Compteurs c)
    {
        // Adding back instead of assigning keeps bytes noted since Relever. For example, if 500
        // bytes were read, 200 more are noted, and the 500 are returned, the counter holds 700.
        Interlocked.Add(ref _entrees, c.Entrees);
        Interlocked.Add(ref _fichiers, c.Fichiers);
        Interlocked.Add(ref _chat, c.Chat);
    }

    /// <summary>Vide les compteurs du processus et les rend.</summary>
    public static SessionLimitee.Compteurs Relever() =>
        new(Interlocked.Exchange(ref _entrees, 0),
            Interlocked.Exchange(ref _fichiers, 0),
            Interlocked.Exchange(ref _chat, 0));

    /// <summary>
    /// Compte les octets lus/écrits sur le flux d'un usage pris en compte ; pour les
    /// autres usages, le flux revient inchangé.
    /// </summary>
    public static System.IO.Stream Compter(System.IO.Stream flux, string usage) =>
        usage is SessionLimitee.UsageEntrees or SessionLimitee.UsageFichiers or SessionLimitee.UsageChat
            ? new FluxCompte(flux, usage) : flux;

    /// <summary>
    /// Forwards reads and writes to the inner stream and notes their bytes. It does not support
    /// seeking or length, so no position is tracked.
    /// </summary>
    private sealed class FluxCompte : System.IO.Stream
    {
        private readonly System.IO.Stream _interieur;
        private readonly string _usage;

        public FluxCompte(System.IO.Stream interieur, string usage) { _interieur = interieur; _usage = usage; }

        public override bool CanRead => _interieur.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => _interieur.CanWrite;
        public override long Length => throw new System.NotSupportedException();
        public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public override void Flush() => _interieur.Flush();
        public override System.Threading.Tasks.Task FlushAsync(System.Threading.CancellationToken jeton) => _interieur.FlushAsync(jeton);
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new System.NotSupportedException();
        public override void SetLength(long value) => throw new System.NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            int lus = _interieur.Read(buffer, offset, count);
            // Notes the bytes actually returned, not the requested count, in the direction away
            // from the PC.
            Noter(_usage, false, lus);
            return lus;
        }

        public override async System.Threading.Tasks.ValueTask<int> ReadAsync(System.Memory<byte> buffer, System.Threading.CancellationToken jeton = default)
        {
            int lus = await _interieur.ReadAsync(buffer, jeton).ConfigureAwait(false);
            Noter(_usage, false, lus);
            return lus;
        }
        /// <summary>
        /// Goes through the Memory overload so that each read is noted exactly once.
        /// </summary>
        public override System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken jeton)
            => ReadAsync(buffer.AsMemory(offset, count), jeton).AsTask();

        public override void Write(byte[] buffer, int offset, int count)
        {
            _interieur.Write(buffer, offset, count);
            // Notes the bytes only after the inner write returns, so a write that throws is not
            // counted.
            Noter(_usage, true, count);
        }

        public override async System.Threading.Tasks.ValueTask WriteAsync(System.ReadOnlyMemory<byte> buffer, System.Threading.CancellationToken jeton = default)
        {
            await _interieur.WriteAsync(buffer, jeton).ConfigureAwait(false);
            Noter(_usage, true, buffer.Length);
        }
        public override System.Threading.Tasks.Task WriteAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken jeton)
            => WriteAsync(buffer.AsMemory(offset, count), jeton).AsTask();

        protected override void Dispose(bool disposing)
        {
            // The wrapper owns the inner stream, so disposing the wrapper also disposes the inner
            // stream.
            if (disposing) _interieur.Dispose();
            base.Dispose(disposing);
        }

        public override System.Threading.Tasks.ValueTask DisposeAsync() => _interieur.DisposeAsync();
    }
}
