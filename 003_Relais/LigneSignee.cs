using System.Security.Cryptography;
using System.Text;

namespace ElneRel.Relais;

/// <summary>
/// Lignes signées du portail : un corps, un blanc, puis la signature du corps
/// et de son étiquette en base64. L'étiquette isole le genre de message et
/// empêche qu'une signature serve à un autre. Le portail signe et le relais
/// vérifie avec la même fonction, la même étiquette et le même encodage.
/// </summary>
public static class LigneSignee
{
    // Étiquette puis corps encodé en UTF-8, en octets.
    static byte[] Octets(byte[] etiquette, string corps)
    {
        var octetsCorps = Encoding.UTF8.GetBytes(corps);
        var octets = new byte[etiquette.Length + octetsCorps.Length];
        etiquette.CopyTo(octets, 0);
        octetsCorps.CopyTo(octets, etiquette.Length);
        return octets;
    }

    public static string Signer(byte[] etiquette, string corps, ECDsa cle) =>
        Convert.ToBase64String(cle.SignData(Octets(etiquette, corps), HashAlgorithmName.SHA256));

    public static string Ligne(byte[] etiquette, string corps, ECDsa cle) =>
        corps + " " + Signer(etiquette, corps, cle);

    // Retourne false au lieu de lever : une ligne illisible (base64 ou clé mal
    // formés) est traitée comme une signature invalide. La clé doit aussi
    // correspondre à l'identifiant attendu.
    public static bool Verifier(byte[] etiquette, string corps, string signatureBase64, string spkiBase64, string id)
    {
        try
        {
            var spki = Convert.FromBase64String(spkiBase64);
            using var ecdsa = ECDsa.Create();
            ClePc.ImporterCanonique(ecdsa, spki);
            return AssistancePonctuelle.IdDe(spki) == id &&
                   ecdsa.VerifyData(Octets(etiquette, corps), Convert.FromBase64String(signatureBase64),
                       HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }
}
