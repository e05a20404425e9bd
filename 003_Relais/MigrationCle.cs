using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ElneRel.Relais;

/// <summary>
/// Migration de la clé d'un PC, côté PC : quand une clé d'avant (celle du poste) existe et diffère de la clé de ce PC,
/// la clé d'avant signe la nouvelle et le tout est gardé dans migration-cle.txt, une ligne
/// « ancienne-cle date signature s|u [acceptee|refusee] ». L'annonce porte alors la marque
/// « migre:ancienne-cle:date:signature:s|u » jusqu'à ce que le serveur tranche ; ensuite la marque redevient « cle2 ».
/// La signature couvre « ElneRel-Migration-1 », la nouvelle clé (SubjectPublicKeyInfo), la date Unix et s|u
/// (s : clé du service, u : clé d'un profil d'utilisateur) ; le serveur la vérifie (<see cref="MigrationsCles"/>).
/// </summary>
public static class MigrationCle
{
    /// <summary>Durée pendant laquelle un changement d'ID reste affiché.</summary>
    public static readonly TimeSpan Affichage = TimeSpan.FromDays(7);

    static readonly byte[] Etiquette = "ElneRel-Migration-1"u8.ToArray();

    /// <summary>Le contenu de migration-cle.txt ; <see cref="Acceptee"/> est null tant que le serveur n'a pas tranché.</summary>
    public sealed record Fichier(string AncienneCle, long Date, string Signature, bool Systeme, bool? Acceptee);

    /// <summary>Le fichier de migration lu, null s'il manque ou s'il est illisible.</summary>
    public static Fichier? Lire(string fichier)
    {
        if (!File.Exists(fichier)) return null;
        string[] f = File.ReadAllText(fichier).Trim().Split(' ');
        if (f.Length is not (4 or 5) || f[3] is not ("s" or "u") || f.Length == 5 && f[4] is not ("acceptee" or "refusee")
            || !long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out long date))
            return null;
        return new Fichier(f[0], date, f[2], f[3] == "s", f.Length == 5 ? f[4] == "acceptee" : null);
    }

    /// <summary>Marque à annoncer : celle de la migration tant qu'elle attend, « cle2 » sans migration ou une fois
    /// tranchée, null si le fichier est illisible.</summary>
    public static string? Champ(string fichier)
    {
        if (!File.Exists(fichier)) return "cle2";
        return Lire(fichier) switch
        {
            null => null,
            { Acceptee: null } m => $"migre:{m.AncienneCle}:{m.Date.ToString(CultureInfo.InvariantCulture)}:{m.Signature}:{(m.Systeme ? "s" : "u")}",
            _ => "cle2",
        };
    }

    /// <summary>L'ancien ID et la date du changement d'une migration acceptée, tant qu'il s'affiche ; null sinon.</summary>
    public static (string, DateTime)? Changement(string fichier)
    {
        if (Lire(fichier) is not { Acceptee: true } m) return null;
        DateTime quand = DateTimeOffset.FromUnixTimeSeconds(m.Date).UtcDateTime;
        if (DateTime.UtcNow - quand > Affichage) return null;
        try { return (AssistancePonctuelle.IdDe(Convert.FromBase64String(m.AncienneCle)), quand); }
        catch (FormatException) { return null; }
    }

    /// <summary>Le changement d'ID tel qu'il s'affiche.</summary>
    public static string Texte(string ancienId, DateTime quand)
        => $"ID changé le {quand.ToLocalTime():dd/MM/yyyy à HH:mm} (avant : {AssistancePonctuelle.Lisible(ancienId)})";

    /// <summary>Prépare la migration quand la clé d'avant <paramref name="cleDuPoste"/> existe et diffère de
    /// <paramref name="cle"/> : la clé d'avant signe la nouvelle. Une migration déjà préparée reste telle quelle.</summary>
    public static void Preparer(string cleDuPoste, ECDsa cle, string fichier, bool systeme)
    {
        if (File.Exists(fichier) || !File.Exists(cleDuPoste)) return;
        using var ancienne = ECDsa.Create();
        try { ancienne.ImportFromPem(File.ReadAllText(cleDuPoste)); }
        catch (Exception e) when (e is ArgumentException or CryptographicException or IOException or UnauthorizedAccessException) { return; }
        byte[] ancienneSpki = ancienne.ExportSubjectPublicKeyInfo(), nouvelleSpki = cle.ExportSubjectPublicKeyInfo();
        if (ancienneSpki.AsSpan().SequenceEqual(nouvelleSpki)) return;
        long date = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        byte[] signature = ancienne.SignData([.. Etiquette, .. nouvelleSpki, .. Encoding.ASCII.GetBytes(date.ToString(CultureInfo.InvariantCulture) + (systeme ? "s" : "u"))], HashAlgorithmName.SHA256);
        Ecrire(fichier, $"{Convert.ToBase64String(ancienneSpki)} {date.ToString(CultureInfo.InvariantCulture)} {Convert.ToBase64String(signature)} {(systeme ? "s" : "u")}");
    }

    /// <summary>Note la décision du serveur sur la migration du fichier. Acceptée, la clé d'avant
    /// <paramref name="cleDuPoste"/> est mise de côté (.migree) là où ce programme la gère (service, ou hors Windows).</summary>
    public static void Trancher(string fichier, string? cleDuPoste, bool acceptee, bool systeme)
    {
        if (!File.Exists(fichier)) return;
        string[] f = File.ReadAllText(fichier).Trim().Split(' ');
        if (f.Length < 4) return;
        Ecrire(fichier, string.Join(' ', f[..4]) + (acceptee ? " acceptee" : " refusee"));
        if (acceptee && cleDuPoste is not null && File.Exists(cleDuPoste) && (systeme || !OperatingSystem.IsWindows()))
            File.Move(cleDuPoste, cleDuPoste + ".migree", overwrite: true);
    }

    static void Ecrire(string fichier, string ligne)
    {
        string tmp = fichier + ".tmp";
        File.WriteAllText(tmp, ligne + "\n");
        File.Move(tmp, fichier, overwrite: true);
    }
}
