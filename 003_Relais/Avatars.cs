using static ElneRel.Relais.Comptes;
using System.Security.Cryptography;

namespace ElneRel.Relais;

// L'avatar d'un compte : une image PNG reduite a CoteMax pixels de cote au plus, servie sous
// un jeton (son empreinte) qui change avec l'image. Les octets sont des fichiers a cote du
// fichier des comptes, references par un index.
public sealed class Avatars(string fichierComptes)
{
    public const int CoteMax = 128;
    // Taille maximale du PNG une fois refait.
    public const int TailleMax = 48 * 1024;

    private readonly string _dossier = Path.GetDirectoryName(Path.GetFullPath(fichierComptes))!;
    private readonly Lock _verrou = new();

    private string FichierIndex => Path.Combine(_dossier, "avatars.json");
    private string Fichier(string empreinte) => Path.Combine(_dossier, "avatars", empreinte + ".png");

    private Dictionary<string, string> Index()
    {
        try
        {
            return Stockage.Courant.LireDictionnaire<string>("avatars", FichierIndex);
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidDataException)
        {
            // Un index illisible vaut un index vide.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    // Le jeton d'un compte : son empreinte, qui change quand on change d'image.
    public string? Empreinte(string login)
    {
        lock (_verrou)
        {
            return Index().TryGetValue(login, out var e) ? e : null;
        }
    }

    public (byte[] Octets, string Empreinte)? Lire(string login)
    {
        lock (_verrou)
        {
            if (Index().TryGetValue(login, out var e) && Stockage.Courant.LireOctets(Fichier(e)) is { } o)
            {
                return (o, e);
            }
            return null;
        }
    }

    // L'avatar d'un compte est visible de son titulaire, d'un super utilisateur, de la maison,
    // de sa propre entreprise et des entreprises liees par un acces.
    public static bool Visible(Comptes.Identite qui, Compte compte)
        => Meme(qui.Login, compte.Login)
        || qui.Super
        || Meme(qui.Entreprise, "valtavio")
        || Meme(qui.Entreprise, compte.Entreprise)
        || (compte.Acces?.Any(a => Meme(a.Entreprise, qui.Entreprise)) == true)
        || (qui.Acces?.Any(a => Meme(a.Entreprise, compte.Entreprise)) == true);

    private static bool Meme(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // Renvoie le jeton de la version en place, ou la raison du refus (image trop lourde, donnee
    // invalide). Vide efface l'avatar : le compte retombe sur ses initiales.
    public (string? Empreinte, string? Erreur) Changer(string login, byte[]? png)
    {
        byte[]? normalise = null;
        if (png is { Length: > 0 })
        {
            if (png.Length > 3 * TailleMax)
            {
                return (null, "image trop lourde");
            }
            var attendu = $"un PNG de {CoteMax}x{CoteMax} pixels au plus est attendu";
            if (Normaliser(png) is not { } carre)
            {
                return (null, "image refusee : " + attendu);
            }
            if (carre.Length > TailleMax)
            {
                return (null, $"image trop lourde une fois refaite ({carre.Length / 1024} Ko, {TailleMax / 1024} Ko au plus)");
            }
            normalise = carre;
        }
        lock (_verrou)
        {
            var index = Index();
            string? empreinte = null;
            if (normalise is null)
            {
                index.Remove(login);
            }
            else
            {
                empreinte = EmpreinteDe(normalise);
                Stockage.Courant.EcrireOctets(Fichier(empreinte), normalise);
                index[login] = empreinte;
            }
            Stockage.Courant.EcrireDictionnaire("avatars", FichierIndex, index);
            // L'image remplacee, ou celle d'un compte efface, ne sert plus nulle part.
            Stockage.Courant.GarderOctets(Path.Combine(_dossier, "avatars"),
                index.Values.Select(e => e + ".png").ToHashSet(StringComparer.OrdinalIgnoreCase));
            return (empreinte, null);
        }
    }

    public static byte[]? Normaliser(byte[] png)
        => ImagePng.Lire(png, CoteMax) is { } image ? ImagePng.Ecrire(image.largeur, image.hauteur, image.rgba) : null;

    // SHA-256 de l'image en hexadecimal, utilise comme jeton et comme nom de fichier.
    public static string EmpreinteDe(byte[] png) => Convert.ToHexString(SHA256.HashData(png));
}
