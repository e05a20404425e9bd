/*
 * Wraps another stream and passes reads, writes, seeks and length calls straight through, calling
 * the given callback with how far each read, write or seek moved. Disposing the wrapper also
 * disposes the inner stream, unless the constructor was told to keep it open.
 */
namespace ElneRel.Remote;

/// Flux transparent qui compte ce qui passe.
internal sealed class FluxCompte(Stream interne, Action<long> avance, bool garder = false) : Stream
{
    private readonly Stream flux = interne;
    private readonly Action<long> rapporter = avance;
    private readonly bool laisserOuvert = garder;

    public override bool CanRead => flux.CanRead;
    public override bool CanSeek => flux.CanSeek;
    public override bool CanWrite => flux.CanWrite;
    public override long Length => flux.Length;
    /// <summary>
    /// Setting the position goes through Seek, so the jump is reported like any other seek.
    /// </summary>
    public override long Position { get => flux.Position; set => Seek(value, SeekOrigin.Begin); }

    public override void Flush() => flux.Flush();
    /// <summary>
    /// Reports the signed change in position, so a seek from 100 back to 40 reports -60.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin) { var avant = flux.Position; var ou = flux.Seek(offset, origin); rapporter(ou - avant); return ou; }
    public override void SetLength(long value) => flux.SetLength(value);
    /// <summary>
    /// Reports the bytes actually read, which is 0 at end of stream.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) { var n = flux.Read(buffer, offset, count); rapporter(n); return n; }
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken jeton = default) { var n = await flux.ReadAsync(buffer, jeton); rapporter(n); return n; }
    /// <summary>
    /// Reports the full count only after the inner write returns; if it throws, nothing is
    /// reported.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) { flux.Write(buffer, offset, count); rapporter(count); }
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken jeton = default) { await flux.WriteAsync(buffer, jeton); rapporter(buffer.Length); }

    protected override void Dispose(bool disposing) { if (disposing && !laisserOuvert) flux.Dispose(); base.Dispose(disposing); }
}
