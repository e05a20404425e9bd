/*
 * Sets up an encrypted, server-authenticated channel over an existing transport stream with one
 * text line each way, then wraps the transport in a stream that encrypts writes and decrypts
 * reads. The client sends its ephemeral P-256 public key and a 32-byte nonce. The server replies
 * with its certificate, its own ephemeral key and an RSA-PSS signature over both keys and the
 * nonce. The client goes on only if the certificate's SHA-256 fingerprint matches the expected one
 * and the signature verifies. Both sides then derive one key per direction with HKDF, and
 * FluxCanal uses them with per-direction counters as AES-GCM nonces.
 */
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ElneRel.Relais;

/// <summary>Le canal interieur : une connexion par laquelle les telecommandes du
/// reseau local joignent le serveur. Elle est chiffree de bout en bout (ECDH
/// ephemere, AES-GCM) et authentifiee par la signature RSA du certificat du
/// serveur, dont l'empreinte est connue d'avance. Le canal prend un flux de
/// transport et rend un flux ordinaire.</summary>
public static class CanalInterieur
{
    public const byte Marque = 0x43;
    /// <summary>
    /// First field of every handshake line; a line whose first field differs is rejected on either
    /// side.
    /// </summary>
    private const string Prefixe = "CANAL1";
    /// <summary>
    /// Leads the signed transcript, so the signature covers this protocol's exchange and not some
    /// other data signed with the same RSA key.
    /// </summary>
    private static readonly byte[] Etiquette = Encoding.ASCII.GetBytes("ElneRel-Canal-1");

    /// <summary>Cote connecteur : ouvre la session puis s'authentifie
    /// aupres du serveur avant la moindre parole significative.</summary>
    public static async Task<(Stream Flux, X509Certificate2 Certificat)> OuvrirAsync(
        Stream transport,
        string empreinteAttendue,
        CancellationToken jeton)
    {
        using var ephemere = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var ephC = ephemere.ExportSubjectPublicKeyInfo();
        var nonceC = RandomNumberGenerator.GetBytes(32);
        // Three space-separated fields; Base64 never contains a space, so AccepterAsync can split
        // on spaces and expect exactly three pieces.
        await EcrireLigneAsync(transport,
            $"{Prefixe} {Convert.ToBase64String(ephC)} {Convert.ToBase64String(nonceC)}", jeton)
            .ConfigureAwait(false);
        // Une coupure brutale pendant l'attente vaut une fin de flux sans reponse.
        string? reponse;
        // Only an IOException wrapping a SocketException is turned into a missing reply; any other
        // failure propagates unchanged.
        try
        {
            reponse = await LireLigneAsync(transport, jeton).ConfigureAwait(false);
        }
        catch (IOException e) when (e.InnerException is SocketException)
        {
            reponse = null;
        }
        if (reponse is null)
        {
            throw new IOException("canal intérieur coupé avant la réponse du serveur : " +
                "serveur pas encore à jour, ou le pare-feu coupe ce qui n'est pas du HTTPS " +
                "ordinaire dans la connexion inspectée");
        }
        var morceaux = reponse.Split(' ');
        if (morceaux.Length != 4 || morceaux[0] != Prefixe)
        {
            // For example, a proxy that answers "HTTP/1.1 403 Forbidden" gets the firewall message
            // rather than the generic one.
            throw new IOException(reponse.StartsWith("HTTP/", StringComparison.Ordinal)
                ? "le pare-feu répond à la place du serveur (" + Lisible(reponse) + ") : il bloque la "
                  + "liaison ElneRel"
                : "canal intérieur : réponse inattendue (" + Lisible(reponse) + ")");
        }
        var certificat = Convert.FromBase64String(morceaux[1]);
        var ephS = Convert.FromBase64String(morceaux[2]);
        var signature = Convert.FromBase64String(morceaux[3]);
        var x509 = X509CertificateLoader.LoadCertificate(certificat);
        // The fingerprint covers the exact DER bytes received, in uppercase hex without
        // separators.
        var empreinte = Convert.ToHexString(SHA256.HashData(certificat));
        // Normalises the expected value to the same form, e.g. "ab:cd:ef" becomes "ABCDEF"; a
        // length mismatch makes FixedTimeEquals return false.
        var attendue = empreinteAttendue.Replace(":", "").Trim().ToUpperInvariant();
        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(empreinte),
            Encoding.ASCII.GetBytes(attendue)))
        {
            x509.Dispose();
            throw new IOException(
                "canal interieur : le serveur presente un autre certificat (empreinte " + empreinte + "), refus");
        }
        using (var rsa = x509.GetRSAPublicKey() ?? throw new IOException("canal interieur : certificat sans cle RSA"))
        {
            // Verification proves the peer holds the certificate's private key and that ephS was
            // produced in answer to this client's key and nonce.
            if (!rsa.VerifyData(Transcription(ephC, nonceC, ephS), signature,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            {
                x509.Dispose();
                throw new IOException("canal interieur : signature du serveur invalide, refus");
            }
        }
        // No curve is given here; it comes from the imported SubjectPublicKeyInfo.
        using var autre = ECDiffieHellman.Create();
        autre.ImportSubjectPublicKeyInfo(ephS, out _);
        var (envoi, reception) = Cles(ephemere.DeriveRawSecretAgreement(autre.PublicKey), ephC, nonceC, ephS);
        // On success the caller owns the returned certificate; on the refusal paths above it is
        // disposed before throwing.
        return (new FluxCanal(transport, envoi, reception), x509);
    }

    /// <summary>
    /// Keeps printable ASCII (0x20 to 0x7E), at most 80 characters, and appends "..." whenever
    /// anything was dropped or cut, so an error message cannot carry control bytes.
    /// </summary>
    private static string Lisible(string ligne)
    {
        var utile = new string(ligne.Where(c => c >= 0x20 && c < 0x7f).Take(80).ToArray());
        return utile.Length < ligne.Length ? utile + "..." : utile;
    }

    /// <summary>Cote serveur : lit la demande de session puis prouve son
    /// identite en signant l'echange.</summary>
    public static async Task<Stream> AccepterAsync(Stream transport, X509Certificate2 certificat, CancellationToken jeton)
    {
        // A null line (end of stream) yields a null array, which fails the pattern check and
        // throws.
        var morceaux = (await LireLigneAsync(transport, jeton).ConfigureAwait(false))?.Split(' ');
        if (morceaux is not { Length: 3 } || morceaux[0] != Prefixe)
        {
            throw new IOException("canal interieur mal forme");
        }
        var ephC = Convert.FromBase64String(morceaux[1]);
        var nonceC = Convert.FromBase64String(morceaux[2]);
        if (nonceC.Length != 32)
        {
            throw new IOException("canal interieur mal forme");
        }
        // A fresh key pair per session: the traffic keys depend on this ephemeral secret, and the
        // certificate key only signs.
        using var ephemere = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var ephS = ephemere.ExportSubjectPublicKeyInfo();
        byte[] signature;
        using (var rsa = certificat.GetRSAPrivateKey() ?? throw new InvalidOperationException("certificat du serveur sans cle privee RSA"))
        {
            signature = rsa.SignData(Transcription(ephC, nonceC, ephS), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        using var autre = ECDiffieHellman.Create();
        autre.ImportSubjectPublicKeyInfo(ephC, out _);
        var secret = ephemere.DeriveRawSecretAgreement(autre.PublicKey);
        await EcrireLigneAsync(transport,
            $"{Prefixe} {Convert.ToBase64String(certificat.Export(X509ContentType.Cert))} {Convert.ToBase64String(ephS)} {Convert.ToBase64String(signature)}", jeton)
            .ConfigureAwait(false);
        // Cote serveur la cle qui chiffre est celle dont l'autre disposera pour lire.
        var (envoi, reception) = Cles(secret, ephC, nonceC, ephS);
        // Arguments are swapped relative to the client: the server encrypts with the "serveur vers
        // client" key and decrypts with "client vers serveur".
        return new FluxCanal(transport, reception, envoi);
    }

    /// <summary>
    /// Label, client key, client nonce, server key, concatenated in that order; both sides must
    /// build identical bytes or verification fails.
    /// </summary>
    private static byte[] Transcription(byte[] ephC, byte[] nonceC, byte[] ephS)
    {
        var t = new List<byte>();
        t.AddRange(Etiquette);
        t.AddRange(ephC);
        t.AddRange(nonceC);
        t.AddRange(ephS);
        return [.. t];
    }

    private static (byte[] Envoi, byte[] Reception) Cles(byte[] secret, byte[] ephC, byte[] nonceC, byte[] ephS)
    {
        // The salt hashes nonce, client key and server key in a different order from the
        // transcript; both sides compute it the same way, so the keys match.
        var sel = SHA256.HashData([.. nonceC, .. ephC, .. ephS]);
        // The two info labels give distinct 32-byte keys for the two directions from one shared
        // secret.
        return (HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, sel, "canal client vers serveur"u8.ToArray()),
            HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, sel, "canal serveur vers client"u8.ToArray()));
    }

    private static async Task EcrireLigneAsync(Stream flux, string ligne, CancellationToken jeton)
    {
        // Flushing pushes the line out at once, since the peer waits for it before answering.
        await flux.WriteAsync(Encoding.ASCII.GetBytes(ligne + "\n"), jeton).ConfigureAwait(false);
        await flux.FlushAsync(jeton).ConfigureAwait(false);
    }

    private static async Task<string?> LireLigneAsync(Stream flux, CancellationToken jeton)
    {
        var tampon = new byte[8192];
        var lus = 0;
        while (lus < tampon.Length)
        {
            // Reads one byte at a time so nothing past the newline is consumed; those bytes belong
            // to the first encrypted block FluxCanal will read.
            if (await flux.ReadAsync(tampon.AsMemory(lus, 1), jeton).ConfigureAwait(false) == 0)
            {
                return null;
            }
            if (tampon[lus] == (byte)'\n')
            {
                // Trim also removes a trailing carriage return if the peer sent CRLF.
                return Encoding.ASCII.GetString(tampon, 0, lus).Trim();
            }
            lus++;
        }
        // Reached after 8192 bytes without a newline.
        throw new IOException("canal interieur : ligne trop longue");
    }
}

/// <summary>Un flux chiffre et authentifie (AES-GCM, blocs prefixes de leur
/// longueur) qui se presente comme un flux de donnees ordinaire : le reste du
/// connecteur et du serveur n'a rien a savoir du chiffrement.</summary>
internal sealed class FluxCanal : Stream {
    /// <summary>
    /// Largest plaintext per block; the reader rejects longer declared lengths.
    /// </summary>
    private const int BlocMax = 65536;

    private readonly Stream _interne;
    private readonly AesGcm _envoi;
    private readonly AesGcm _reception;
    /// <summary>
    /// Serialises writers so a block's counter value and its frame on the wire stay in the same
    /// order.
    /// </summary>
    private readonly SemaphoreSlim _ecriture;
    private byte[] _lu;
    private int _position;
    private ulong _compteurEnvoi;
    private ulong _compteurReception;

    public FluxCanal(Stream interne, byte[] cleEnvoi, byte[] cleReception) {
        _interne = interne;
        // Tag size 16 bytes, matching the 16-byte tag appended to every frame.
        _envoi = new AesGcm(cleEnvoi, 16);
        _reception = new AesGcm(cleReception, 16);
        _ecriture = new SemaphoreSlim(1, 1);
        _lu = [];
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) {
        await _ecriture.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // Splits into blocks of at most 65536 bytes; e.g. 100000 bytes become blocks of 65536
            // and 34464, framed as 65556 and 34484 bytes. An empty write sends no block and only
            // flushes.
            while (buffer.Length > 0) {
                var bloc = Math.Min(buffer.Length, BlocMax);
                var c = new byte[4 + bloc + 16];
                // The 4-byte big-endian length also serves as associated data, so a changed length
                // header fails authentication on the reader side.
                BinaryPrimitives.WriteInt32BigEndian(c, bloc);
                _envoi.Encrypt(Nonce(_compteurEnvoi++), buffer.Span[..bloc], c.AsSpan(4, bloc), c.AsSpan(4 + bloc, 16), c.AsSpan(0, 4));
                await _interne.WriteAsync(c, cancellationToken).ConfigureAwait(false);
                buffer = buffer[bloc..];
            }
            await _interne.FlushAsync(cancellationToken).ConfigureAwait(false);
        } finally {
            _ecriture.Release();
        }
    }

    public override void Flush() => _interne.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _interne.FlushAsync(cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) {
        if (buffer.Length == 0) {
            return 0;
        }

        // A new block is read only once the previous plaintext has been fully handed out.
        if (_position >= _lu.Length) {
            var entete = new byte[4];
            // If PompeTcp.LireExactementAsync reports false, the read ends with 0, as at end of
            // stream.
            if (!await PompeTcp.LireExactementAsync(_interne, entete, cancellationToken).ConfigureAwait(false)) {
                return 0;
            }

            var longueur = BinaryPrimitives.ReadInt32BigEndian(entete);
            // A zero length is refused as well; the writer never emits an empty block.
            if (longueur is <= 0 or > BlocMax) {
                throw new IOException("canal interieur : bloc hors bornes");
            }

            var chiffre = new byte[longueur + 16];

            if (!await PompeTcp.LireExactementAsync(_interne, chiffre, cancellationToken).ConfigureAwait(false)) {
                return 0;
            }

            var clair = new byte[longueur];
            // The receive counter must advance in step with the peer's send counter; a missing,
            // reordered or altered block makes Decrypt throw on the tag check.
            _reception.Decrypt(Nonce(_compteurReception++), chiffre.AsSpan(0, longueur), chiffre.AsSpan(longueur), clair, entete);
            _lu = clair;
            _position = 0;
        }

        // Returns at most what is left of the current block, so one call may deliver less than
        // requested.
        var bloc = Math.Min(buffer.Length, _lu.Length - _position);
        _lu.AsSpan(_position, bloc).CopyTo(buffer.Span);
        _position += bloc;
        return bloc;
    }

    /// <summary>
    /// Twelve bytes: four zeros, then the counter big-endian; counter 1 gives eleven zero bytes
    /// followed by 01.
    /// </summary>
    private static byte[] Nonce(ulong compteur) {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), compteur);
        return nonce;
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <summary>
    /// Disposing the channel also disposes the underlying transport stream.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            _envoi.Dispose();
            _reception.Dispose();
            _interne.Dispose();
        }

        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync() {
        _envoi.Dispose();
        _reception.Dispose();
        await _interne.DisposeAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}
