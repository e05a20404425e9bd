using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ElneRel.Relais;

/// <summary>
/// Transfert de la clé d'un profil d'utilisateur vers le service du même PC : la clé de
/// l'utilisateur signe la clé du service, comme une migration « u » (<see cref="MigrationCle"/>),
/// et le service garde la ligne « cle-utilisateur date signature u [acceptee|refusee] » dans
/// transfert-cle.txt. Son annonce porte « migre-u:cle:date:signature » jusqu'à ce que le
/// serveur tranche (<see cref="MigrationCle.Trancher"/>).
/// </summary>
public static class TransfertCle
{
    static readonly byte[] Etiquette = "ElneRel-Migration-1"u8.ToArray();

    /// <summary>Écart toléré entre la date signée et l'heure du service.</summary>
    public static readonly TimeSpan Fraicheur = TimeSpan.FromMinutes(10);

    /// <summary>Marque à annoncer tant que le transfert attend le serveur ; null sans transfert,
    /// une fois tranché, ou si le fichier est illisible.</summary>
    public static string? Champ(string fichier)
        => MigrationCle.Lire(fichier) is { Acceptee: null, Systeme: false } t
            ? $"migre-u:{t.AncienneCle}:{t.Date.ToString(CultureInfo.InvariantCulture)}:{t.Signature}"
            : null;

    /// <summary>État du transfert (aucun, attente, acceptee, refusee) et l'ID transféré, vide sans transfert.</summary>
    public static (string Etat, string By) Etat(string fichier)
    {
        if (MigrationCle.Lire(fichier) is not { } t) return ("aucun", "");
        string par;
        try { par = AssistancePonctuelle.IdDe(Convert.FromBase64String(t.AncienneCle)); }
        catch (FormatException) { par = ""; }
        return (t.Acceptee switch { null => "attente", true => "acceptee", false => "refusee" }, par);
    }

    /// <summary>
    /// Côté service : reçoit la clé de l'utilisateur (<paramref name="note"/>) et sa signature de la
    /// clé du service <paramref name="cleService"/>. Null si le transfert est noté, sinon le motif du refus.
    /// </summary>
    public static string? Recevoir(string fichier, string cleService, string note, long date,
        string signature, DateTime maintenant)
    {
        var quand = DateTimeOffset.FromUnixTimeSeconds(date).UtcDateTime;
        if ((maintenant - quand).Duration() > Fraicheur) return "date du transfert perimee";
        if (MigrationCle.Lire(fichier) is { } deja && deja.AncienneCle == note) return null;
        using var cle = ECDsa.Create();
        cle.ImporterCanonique(Convert.FromBase64String(note));
        if (!cle.VerifyData(Donnees(Convert.FromBase64String(cleService), date),
                Convert.FromBase64String(signature), HashAlgorithmName.SHA256))
            return "signature du transfert invalide";
        var tmp = fichier + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fichier))!);
        File.WriteAllText(tmp, $"{note} {date.ToString(CultureInfo.InvariantCulture)} {signature} u\n");
        File.Move(tmp, fichier, overwrite: true);
        return null;
    }

    /// <summary>
    /// Côté utilisateur : lit l'état du transfert auprès du service et, si <paramref name="signer"/>,
    /// lui envoie la clé de ce profil signant la sienne. Rend le texte à noter, null s'il n'y a rien à dire.
    /// </summary>
    public static string? Transferer(string dossierCle,
        Func<string[], (string Id, string Etat, string By, string? Erreur)> tube, DateTime maintenant, bool signer)
    {
        var chemin = Path.Combine(dossierCle, "cle-pc.pem");
        if (!File.Exists(chemin)) return null;
        var (cleService, etat, par, erreur) = tube([]);
        using var cle = ECDsa.Create();
        cle.ImportFromPem(File.ReadAllText(chemin));
        var note = Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo());
        var monId = AssistancePonctuelle.IdDe(cle.ExportSubjectPublicKeyInfo());
        if (signer && etat is "aucun" or "refusee")
        {
            var date = new DateTimeOffset(maintenant).ToUnixTimeSeconds();
            var signature = cle.SignData(Donnees(Convert.FromBase64String(cleService), date), HashAlgorithmName.SHA256);
            (_, etat, par, erreur) = tube([note, date.ToString(CultureInfo.InvariantCulture),
                Convert.ToBase64String(signature)]);
        }
        if (erreur is not null) return $"transfert de la cle de ce PC au service refuse : {erreur}";
        if (par != monId) return null;
        return etat switch
        {
            "attente" => $"cle de ce PC confiee au service : l'ID {AssistancePonctuelle.Lisible(monId)} attend l'accord du serveur",
            "acceptee" => $"cle de ce PC transferee au service : l'ID {AssistancePonctuelle.Lisible(monId)} est garde",
            "refusee" => "transfert de la cle de ce PC au service refuse par le serveur",
            _ => null,
        };
    }

    /// <summary>Données signées : étiquette, clé du service (SubjectPublicKeyInfo), date Unix et « u ».</summary>
    static byte[] Donnees(byte[] cleService, long date)
        => [.. Etiquette, .. cleService, .. Encoding.ASCII.GetBytes(date.ToString(CultureInfo.InvariantCulture) + "u")];
}
