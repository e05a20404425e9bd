using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ElneRel.Relais;

// Chiffrement de bout en bout d'un flux TCP : le serveur TCP ne fait que
// relayer les octets.
//
// Format : bloc de longueur (4 o, big-endian) + bloc chiffré (AES-GCM).
// Chaque sens a sa clé et son compteur de nonce (12 o, 4 o nuls) — ne jamais
// réutiliser un nonce avec une même clé. La longueur déclarée est
// authentifiée (données associées).

internal sealed class FluxChiffre : Stream
{
	private readonly AesGcm _envoi, _reception;
	private readonly MemoryStream _attente = new();
	private Stream _interne;
	private byte[] _lu = [];
	private int _position;
	private ulong _compteurEnvoi, _compteurReception;

	public FluxChiffre(Stream interne, byte[] cleEnvoi, byte[] cleReception)
	{
		_interne = interne;
		_envoi = new AesGcm(cleEnvoi, 16); // tag 128 bits
		_reception = new AesGcm(cleReception, 16);
	}

	public override bool CanRead => true;
	public override bool CanWrite => true;
	public override bool CanSeek => false;
	public override long Length => throw new NotSupportedException();
	public override long Position
	{
		get => throw new NotSupportedException();
		set => throw new NotSupportedException();
	}

	// Les écritures sont tamponnées : Flush produit un bloc chiffré.
	public override void Write(byte[] buffer, int offset, int count) =>
		_attente.Write(buffer, offset, count);
	public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
	{
		_attente.Write(buffer.Span);
		return ValueTask.CompletedTask;
	}

	public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
	{
		_attente.Write(buffer, offset, count);
		return Task.CompletedTask;
	}

	public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();
	public override async Task FlushAsync(CancellationToken cancellationToken)
	{
		if (_attente.Length == 0)
		{
			await _interne.FlushAsync(cancellationToken).ConfigureAwait(false);
			return;
		}

		byte[] clair = _attente.ToArray();
		_attente.SetLength(0);

		byte[] frame = new byte[4 + clair.Length + 16];
		BinaryPrimitives.WriteInt32BigEndian(frame, clair.Length);

		_envoi.Encrypt(Nonce(_compteurEnvoi++), clair, frame.AsSpan(4, clair.Length),
			frame.AsSpan(4 + clair.Length, 16), frame.AsSpan(0, 4));  // AAD = longueur

		await _interne.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
		await _interne.FlushAsync(cancellationToken).ConfigureAwait(false);
	}

	public override int Read(byte[] buffer, int offset, int count) =>
		ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

	// Un bloc déchiffré est consommé en une ou plusieurs lectures : les
	// frontières des envois sont perdues.
	public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
	{
		if (_position >= _lu.Length)
		{
			byte[] entete = new byte[4];
			if (!await PompeTcp.LireExactementAsync(_interne, entete, cancellationToken).ConfigureAwait(false))
				return 0;

			int longueur = BinaryPrimitives.ReadInt32BigEndian(entete);
			if (longueur < 0 || longueur > 64 * 1024 * 1024 + 16)
				throw new InvalidOperationException("bloc chiffre hors bornes");

			byte[] chiffre = new byte[longueur + 16];
			if (!await PompeTcp.LireExactementAsync(_interne, chiffre, cancellationToken).ConfigureAwait(false))
				return 0;

			byte[] clair = new byte[longueur];
			_reception.Decrypt(Nonce(_compteurReception++), chiffre.AsSpan(0, longueur), chiffre.AsSpan(longueur), clair, entete); // AAD = longueur
			_lu = clair;
			_position = 0;
		}

		int copie = Math.Min(buffer.Length, _lu.Length - _position);
		_lu.AsSpan(_position, copie).CopyTo(buffer.Span);
		_position += copie;
		return copie;
	}

	public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
		ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

	private static byte[] Nonce(ulong compteur)
	{
		byte[] nonce = new byte[12];
		BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), compteur);
		return nonce;
	}

	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			_envoi.Dispose();
			_reception.Dispose();
			_interne.Dispose();
		}
		base.Dispose(disposing);
	}
}
