namespace ElneRel.Relais;

/// <summary>
/// Un flux dont le premier octet, déjà lu pour reconnaître la nature de la liaison, est rendu
/// à la lecture suivante ; le reste passe tel quel au flux d'origine.
/// </summary>
public sealed class FluxRejoue(byte premier, Stream interne) : Stream
{
    private bool _rendu;

    public override bool CanRead => true;
    public override bool CanWrite => interne.CanWrite;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (buffer.Length == 0) return 0;
        if (!_rendu)
        {
            _rendu = true;
            buffer[0] = premier;
            return 1;
        }
        return interne.Read(buffer);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.Length == 0) return ValueTask.FromResult(0);
        if (!_rendu)
        {
            _rendu = true;
            buffer.Span[0] = premier;
            return ValueTask.FromResult(1);
        }
        return interne.ReadAsync(buffer, cancellationToken);
    }

    public override void Write(byte[] buffer, int offset, int count) => interne.Write(buffer, offset, count);

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => interne.WriteAsync(buffer, offset, count, cancellationToken);

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        => interne.WriteAsync(buffer, cancellationToken);

    public override void Flush() => interne.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => interne.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) interne.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await interne.DisposeAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}
