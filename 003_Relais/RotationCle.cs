using System.Security.Cryptography;
using System.Text;

namespace ElneRel.Relais;

/// <summary>Rotation de la clé canonique par le PC : une preuve signée avec
/// l'ancienne clé autorise son remplacement par la nouvelle.</summary>
public static class RotationCle
{
    private const string Etiquette = "ElneRel-Rotation-Cle-1\n";
    private const string EtiquetteTransfert = "ElneRel-Transfert-Cle-1\n";

    public static byte[] Donnees(
        string ancienId, string nouvelleClePublique, long heure, bool transfert = false,
        string? mode = null)
    {
        var racine = transfert ? EtiquetteTransfert : Etiquette;
        return Encoding.UTF8.GetBytes(
            $"{racine}{ancienId}\n{nouvelleClePublique}\n{heure.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
            (mode is null ? "" : "\n" + mode));
    }

    public static (string Cle, long Heure, string Signature) Signer(
        ECDsa ancienne, ECDsa nouvelle, long heure, string? mode = null)
    {
        var ancienId = AssistancePonctuelle.IdDe(ancienne.ExportSubjectPublicKeyInfo());
        var nouvellePublique = Convert.ToBase64String(nouvelle.ExportSubjectPublicKeyInfo());
        var signature = Convert.ToBase64String(
            ancienne.SignData(Donnees(ancienId, nouvellePublique, heure, mode: mode), HashAlgorithmName.SHA256));
        return (nouvellePublique, heure, signature);
    }

    public static string? Verifier(
        string ancienneClePublique, string nouvelleClePublique, long heure, string signature,
        bool transfert = false, string? mode = null)
    {
        try
        {
            using var ancienne = ECDsa.Create();
            ClePc.ImporterCanonique(ancienne, Convert.FromBase64String(ancienneClePublique));
            using var nouvelle = ECDsa.Create();
            ClePc.ImporterCanonique(nouvelle, Convert.FromBase64String(nouvelleClePublique));
            if (nouvelle.KeySize != 256)
                return null;
            var ancienId = AssistancePonctuelle.IdDe(ancienne.ExportSubjectPublicKeyInfo());
            return ancienne.VerifyData(Donnees(ancienId, nouvelleClePublique, heure, transfert, mode),
                Convert.FromBase64String(signature), HashAlgorithmName.SHA256)
                ? AssistancePonctuelle.IdDe(nouvelle.ExportSubjectPublicKeyInfo()) : null;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return null; }
    }
}
