using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>Inscription des postes sur le relais par code court (saisi par le technicien ou porté
/// par le nom de l'exécutable). Alphabet sans ambiguïté (32 caractères, 8 caractères → 40 bits) ;
/// une inscription vaut trente jours. Le relais garde l'empreinte SHA-256 du code et, en clair, ses
/// quatre premiers caractères seulement, qui le désignent dans la liste et pour le retrait.</summary>
public sealed partial class Inscriptions(string fichierComptes)
{
    public sealed record Inscription(string Condense,
        string Debut, string Entreprise,
        string Dossier, DateTime Expire, string Par);

    private static readonly TimeSpan Duree = TimeSpan.FromDays(30);
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private string Fichier => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fichierComptes))!, "inscriptions.json");

    /// <summary>La forme canonique (8 caractères de l'alphabet, « XXXX-XXXX », majuscules) ou null
    /// si le texte n'en donne pas une ; la casse et les séparateurs saisis sont ignorés.</summary>
    public static string? Normaliser(string? texte)
    {
        string valeurs = new((texte ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        return valeurs.Length == 8 && valeurs.All(Alphabet.Contains) ? valeurs[..4] + "-" + valeurs[4..] : null;
    }

    /// <summary>SHA-256 du code, en hexadécimal.</summary>
    private static string Condense(string code) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(code)));

    private List<Inscription> Lire()
    {
        try { return Stockage.Courant.LireListe<Inscription>("inscriptions", Fichier); }
        catch (Exception e) when (e is IOException or JsonException) { return []; }
    }
    private List<Inscription> LireAvantEcriture() => Stockage.Courant.LireListe<Inscription>("inscriptions", Fichier);
    private void Ecrire(List<Inscription> liste) =>
        Stockage.Courant.EcrireListe("inscriptions", Fichier, [.. liste.Where(i => i.Expire > DateTime.UtcNow)], i => i.Condense);

    /// <summary>Tire huit octets aléatoires, chacun ramené à un caractère de l'alphabet (32 divise
    /// 256 : aucun biais), et rend le code sous la forme « XXXX-XXXX ».</summary>
    public string Creer(string entreprise, string dossier, string par)
    {
        string brut = new(RandomNumberGenerator.GetBytes(8).Select(o => Alphabet[o % Alphabet.Length]).ToArray());
        string code = brut[..4] + "-" + brut[4..];
        var liste = LireAvantEcriture();
        liste.Add(new Inscription(Condense(code), brut[..4], entreprise, dossier, DateTime.UtcNow + Duree, par));
        Ecrire(liste);
        return code;
    }

    public IEnumerable<Inscription> Liste(string? entreprise)
    {
        return Lire().Where(i => i.Expire > DateTime.UtcNow && (entreprise is null || i.Entreprise.Equals(entreprise, StringComparison.OrdinalIgnoreCase)));
    }

    public bool Supprimer(string debut, string? entreprise)
    {
        var liste = LireAvantEcriture();
        int n = liste.RemoveAll(i => i.Debut.Equals(debut.Replace("-", "")[..Math.Min(4, debut.Replace("-", "").Length)],
            StringComparison.OrdinalIgnoreCase) && (entreprise is null || i.Entreprise.Equals(entreprise, StringComparison.OrdinalIgnoreCase)));
        Ecrire(liste);
        return n > 0;
    }

    /// <summary>Cherche une inscription vivante dont l'empreinte correspond au code, comparée en
    /// temps constant.</summary>
    public Inscription? Valider(string code)
    {
        string empreinte = Condense(code);
        return Lire().FirstOrDefault(i => i.Expire > DateTime.UtcNow &&
            CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(i.Condense), Encoding.ASCII.GetBytes(empreinte)));
    }

    private static string FichierPoste => Path.Combine(ChiffrementBout.DossierPoste, "inscription.txt");

    [System.Text.RegularExpressions.GeneratedRegex(@"([A-Za-z0-9]{4}-[A-Za-z0-9]{4})$")]
    private static partial System.Text.RegularExpressions.Regex CodeDansLeNom();

    /// <summary>Le code du poste : celui fourni en option, sinon celui qui termine le nom de
    /// l'exécutable (mémorisé alors dans le dossier du poste), sinon celui mémorisé ; null s'il n'y
    /// en a pas.</summary>
    public static string? CodePoste(string? option)
    {
        string? code = Normaliser(option) ?? Normaliser(CodeDansLeNom().Match(
            Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")).Value is { Length: > 0 } n ? n : null);
        if (code is not null)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(FichierPoste)!); File.WriteAllText(FichierPoste, code); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return code;
        }
        try { return File.Exists(FichierPoste) ? Normaliser(File.ReadAllText(FichierPoste)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
