using System.Security.Cryptography;
using System.Text;

namespace ElneRel.Remote;

/// <summary>
/// La signature du manifeste <c>version.json</c> : une signature ECDSA P-256 (SHA-256) de ses champs, une ligne
/// chacun, par la clé de publication. Un manifeste non signé, expiré ou mal signé n'est pas installé.
/// </summary>
public static class SignatureMiseAJour
{
    /// <summary>La clé publique de publication (SubjectPublicKeyInfo, base 64), donnée par la variable
    /// d'environnement comme le dossier de téléchargement. Le programme n'en porte aucune : sans elle,
    /// aucun manifeste n'est accepté.</summary>
    private static string? Cle => Environment.GetEnvironmentVariable("ELNEREL_CLE_MISE_A_JOUR") is { Length: > 0 } cle ? cle : null;

    /// <summary>La phrase de la barre d'état pour une version refusée.</summary>
    public static string Phrase(string raison, string version) => $"Version {version} refusée : {raison}";

    /// <summary>Le texte signé : les champs du manifeste, un par ligne.</summary>
    private static string Texte(string nom, string version, string compilation, int? build, string sha256, long? expire)
        => string.Join('\n', nom, version, compilation, build?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            sha256.ToLowerInvariant(), expire?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");

    /// <summary>Vrai si le manifeste est signé par la clé de publication et pas encore expiré ; sinon la raison.</summary>
    public static bool Valide(string nom, string version, string compilation, int? build, string sha256, long? expire,
        string? signature, out string raison)
    {
        if (string.IsNullOrEmpty(signature)) { raison = "manifeste non signé"; return false; }
        if (Cle is not { } clePublication) { raison = "clé de publication absente"; return false; }
        if (expire is not { } fin) { raison = "manifeste sans date d'expiration"; return false; }
        if (fin <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { raison = "manifeste expiré"; return false; }
        if (sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit)) { raison = "empreinte du fichier illisible"; return false; }
        try
        {
            using var cle = ECDsa.Create();
            cle.ImportSubjectPublicKeyInfo(Convert.FromBase64String(clePublication), out _);
            if (!cle.VerifyData(Encoding.UTF8.GetBytes(Texte(nom, version, compilation, build, sha256, expire)),
                    Convert.FromBase64String(signature), HashAlgorithmName.SHA256))
            {
                raison = "signature invalide";
                return false;
            }
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            raison = "signature illisible";
            return false;
        }
        raison = "";
        return true;
    }
}
