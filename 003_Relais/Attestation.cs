using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneRel.Relais;

/// <summary>
/// Preuve de l'association d'un compte avec un poste, signee par le serveur avec la cle RSA
/// de son certificat (SHA-256, PSS). L'enveloppe est l'attestation en JSON, encodee en base64,
/// accompagnee de sa signature en base64.
/// </summary>
public sealed record Attestation(string Login, string Nom, string Entreprise, string Cle,
    string Pc, long Expire, string? ClePc = null, string? Avatar = null, long Emise = 0, long RevoqueAvant = 0)
{
    /// <summary>Duree de validite des attestations emises.</summary>
    public static readonly TimeSpan Validite = TimeSpan.FromMinutes(5);

    public const string PrefixeCode = "code:";
    public const string PrefixeVoir = "voir:";

    /// <summary>
    /// Identite du poste contenue dans l'attestation, sans le prefixe <c>code:</c> (le bout est
    /// un code) ni <c>voir:</c> (un acces en consultation seule).
    /// </summary>
    [JsonIgnore]
    public string Id => Voir ? Pc[PrefixeVoir.Length..] : Code ? Pc[PrefixeCode.Length..] : Pc;

    /// <summary>Le bout est un code : verifier <see cref="VerifierCode"/>.</summary>
    [JsonIgnore]
    public bool Code => Pc.StartsWith(PrefixeCode, StringComparison.Ordinal);

    /// <summary>
    /// Verifie une attestation emise pour le code de ce poste (<c>code:</c> suivi de l'id).
    /// </summary>
    public static Attestation? VerifierCode(string texte, string signature, X509Certificate2 certificat, string idPc)
        => Lire(texte, signature, certificat, a => a.Pc == PrefixeCode + idPc);

    /// <summary>
    /// Empreinte d'une cle publique a verifier hors bande : SHA-256 en hexadecimal majuscule,
    /// sans separateur.
    /// </summary>
    public static string EmpreinteDe(byte[] clePublique)
        => Convert.ToHexString(SHA256.HashData(clePublique));

    /// <summary>Le bout est en consultation seule (<c>voir:</c>).</summary>
    [JsonIgnore]
    public bool Voir => Pc.StartsWith(PrefixeVoir, StringComparison.Ordinal);

    public (string Donnees, string Signature) Signer(X509Certificate2 certificat)
    {
        var donnees = JsonSerializer.SerializeToUtf8Bytes(this);
        using var cle = certificat.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("certificat sans cle privee RSA");
        return (Convert.ToBase64String(donnees),
            Convert.ToBase64String(cle.SignData(donnees, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    /// <summary>
    /// Verifie une attestation emise pour ce poste, directement ou en consultation seule.
    /// </summary>
    public static Attestation? Verifier(string texte, string signature, X509Certificate2 certificat, string idPc)
        => Lire(texte, signature, certificat, a => a.Pc == idPc || a.Pc == PrefixeVoir + idPc);

    private static Attestation? Lire(string texte, string signature, X509Certificate2 certificat,
        Func<Attestation, bool> pourCePc)
    {
        if (texte is null || signature is null || certificat is null)
        {
            return null;
        }

        try
        {
            var donnees = Convert.FromBase64String(texte);
            using var cle = certificat.GetRSAPublicKey();
            if (cle is null || !cle.VerifyData(donnees, Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            {
                return null;
            }
            var a = JsonSerializer.Deserialize<Attestation>(donnees);
            var maintenant = DateTimeOffset.UtcNow;
            return a is not null && pourCePc(a) && DateTimeOffset.FromUnixTimeSeconds(a.Expire) > maintenant.AddMinutes(-10)
                ? a
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }
}
