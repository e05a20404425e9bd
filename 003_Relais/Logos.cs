using System.Text;

namespace ElneRel.Relais;

/// <summary>
/// Stockage des logos de comptes, à côté de comptes.json dans un sous-dossier
/// `logos`. Un logo est un PNG <b>normalisé</b> : lu pixel par pixel par
/// <see cref="ImagePng"/>, puis réécrit. Le nom du fichier est l'empreinte de
/// ces octets, précédée d'un préfixe.
/// </summary>
public sealed class Logos
{
    /// <summary>Côté le plus long d'un logo, en pixels.</summary>
    public const int CoteMax = 512;

    /// <summary>Taille maximale d'un PNG servi.</summary>
    public const int TailleMax = 512 * 1024;

    const string Prefixe = "logo-";

    readonly object _verrou = new();
    readonly string _dossier;

    public Logos(string fichierComptes)
    {
        _dossier = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fichierComptes))!, "logos");
    }

    public static bool EstDossier(string dossier) =>
        Path.GetFileName(Path.TrimEndingDirectorySeparator(dossier))
            .Equals("logos", StringComparison.OrdinalIgnoreCase);

    public static bool EstNom(string nom) => nom.StartsWith(Prefixe, StringComparison.OrdinalIgnoreCase);

    string Fichier(string empreinte) => Path.Combine(_dossier, Prefixe + empreinte + ".png");

    public static (byte[]? Png, string? Erreur) Normaliser(byte[] recu)
    {
        // Le SVG est refusé : c'est un format actif (XML, scripts) qu'on ne
        // sert pas tel quel. Le JPEG doit arriver déjà converti en PNG.
        if (recu.Length == 0) return (null, "logo vide");
        if (recu.Length > TailleMax)
            return (null, $"logo trop lourd ({recu.Length / 1024} Ko, {TailleMax / 1024} Ko au plus)");
        var debut = Encoding.ASCII.GetString(recu, 0, Math.Min(recu.Length, 512))
            .TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (debut.StartsWith('<') || debut.Contains("<svg", StringComparison.OrdinalIgnoreCase))
            return (null, "logo refusé : le SVG n'est pas accepté (PNG ou JPEG seulement)");
        if (recu is [0xFF, 0xD8, ..])
            return (null, "logo refusé : le JPEG doit être converti en PNG par le portail");
        if (ImagePng.Lire(recu, CoteMax) is not var (largeur, hauteur, pixels))
            return (null, $"logo refusé : un PNG valable de {CoteMax} x {CoteMax} pixels au plus est attendu");
        var normalise = ImagePng.Ecrire(largeur, hauteur, pixels);
        return normalise.Length <= TailleMax
            ? (normalise, null)
            : (null, $"logo trop lourd une fois refait ({normalise.Length / 1024} Ko, {TailleMax / 1024} Ko au plus)");
    }

    /// <summary>Dépose un logo déjà normalisé et renvoie son nom.</summary>
    public string Ecrire(byte[] png)
    {
        var nom = Avatars.EmpreinteDe(png);
        lock (_verrou) Stockage.Courant.EcrireOctets(Fichier(nom), png);
        return nom;
    }

    /// <summary>Contenu du logo portant cette empreinte.</summary>
    public byte[]? Lire(string empreinte)
    {
        lock (_verrou) return Stockage.Courant.LireOctets(Fichier(empreinte));
    }

    /// <summary>Ne garde que les logos dont l'empreinte est fournie.</summary>
    public void Garder(IEnumerable<string> empreintes)
    {
        lock (_verrou)
            Stockage.Courant.GarderOctets(_dossier,
                empreintes.Select(e => Prefixe + e + ".png").ToHashSet(StringComparer.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Copie locale du logo d'une entreprise, gardée avec une fiche qui indique
/// l'entreprise à qui il est destiné et son empreinte.
/// </summary>
public sealed class CacheLogo(string dossier)
{
    string Image => Path.Combine(dossier, "logo-entreprise.png");
    string Fiche => Path.Combine(dossier, "logo-entreprise.txt");

    /// <summary>Cache valide : les octets, l'entreprise à qui il est destiné et le nom du logo.</summary>
    public (byte[] Octets, string Entreprise, string Empreinte)? Lire()
    {
        try
        {
            if (!File.Exists(Image) || !File.Exists(Fiche) ||
                File.ReadAllText(Fiche).Trim().Split(' ') is not [var entreprise, var empreinte])
                return null;
            var octets = File.ReadAllBytes(Image);
            return Avatars.EmpreinteDe(octets) == empreinte &&
                   ImagePng.Lire(octets, Logos.CoteMax) is not null
                ? (octets, entreprise, empreinte)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Le nom du logo réservé à cette entreprise, ou null si le cache est
    /// vide, illisible, ou destiné à une autre entreprise — on ne resservirait
    /// pas le logo d'une entreprise par une autre.
    /// </summary>
    public string? EmpreintePour(string entreprise) =>
        Lire() is var (_, proprietaire, empreinte) && proprietaire == entreprise ? empreinte : null;

    /// <summary>
    /// Met les octets et leur nom en cache. Sans empreinte, le cache est effacé ;
    /// sans octets, seule la fiche est réécrite si le logo en cache a déjà cette empreinte.
    /// </summary>
    public void Mettre(string entreprise, string? empreinte, string? base64)
    {
        try
        {
            if (empreinte is null) { Effacer(); return; }
            if (base64 is null)
            {
                if (Lire() is var (_, _, dejaLa) && dejaLa == empreinte)
                    File.WriteAllText(Fiche, entreprise + " " + empreinte);
                return;
            }
            var octets = Convert.FromBase64String(base64);
            if (Avatars.EmpreinteDe(octets) != empreinte ||
                ImagePng.Lire(octets, Logos.CoteMax) is null)
                return;
            Directory.CreateDirectory(dossier);
            File.WriteAllBytes(Image, octets);
            File.WriteAllText(Fiche, entreprise + " " + empreinte);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException) { }
    }

    /// <summary>Efface le cache.</summary>
    public void Effacer()
    {
        try { File.Delete(Image); File.Delete(Fiche); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
