using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// El carnet personnel: por cuenta, el nombre y la carpeta que uno mismo da a un PC. Se guarda en
/// carnets/compte-{hash}.json y pisa, en la lista de esa cuenta, el nombre y la carpeta que da el servidor.
/// </summary>
public sealed class CarnetPersonnel
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private string _racine;
    private readonly Lock _verrou = new();

    public CarnetPersonnel(string dossier) => _racine = dossier;

    public const int EntreesMax = 5000;
    private string Fichier(string login) =>
        Path.Combine(_racine, "carnets", "compte-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(login.Trim().ToLowerInvariant()))).Substring(0, 24) + ".json");

    /// <summary>
    /// Anota o quita el nombre y la carpeta de un PC en el carnet de quien lo pide.
    /// </summary>
    public Reponse Traiter(Requete requete, Comptes.Identite qui)
    {
        string? id = Nettoyer(requete.Texte);
        if (id is null || id.Length > 200) return Reponse.Echec("pc-perso : la fiche du PC ou son ID");
        id = AssistancePonctuelle.Normaliser(id) ?? id;
        // Nombre y carpeta vacios los dos quitan la entrada.
        string? commande = Nettoyer(requete.Commande), dossier = Nettoyer(requete.Dossier);
        if (commande?.Length > 120 || dossier?.Length > 120) return Reponse.Echec("nom ou dossier trop long (120 caracteres au plus)");

        lock (_verrou)
        {
            var carnet = Lire(qui.Login);
            if (commande is null && dossier is null) carnet.Remove(id);
            else
            {
                if (carnet.Count >= EntreesMax && !carnet.ContainsKey(id)) return Reponse.Echec($"carnet personnel plein ({EntreesMax} PC)");
                carnet[id] = new Entree(commande, dossier);
            }
            Ecrire(qui.Login, carnet);
        }
        return new Reponse { Ok = true };
    }

    /// <summary>
    /// Pisa el nombre y la carpeta que devuelve el servidor por los del carnet de esta cuenta, guardando los
    /// originales, y ordena la lista por carpeta y titulo.
    /// </summary>
    public List<FicheClient> Appliquer(Comptes.Identite qui, List<FicheClient> fiches)
    {
        Dictionary<string, Entree> carnet;
        lock (_verrou) carnet = Lire(qui.Login);
        if (carnet.Count == 0) return fiches;
        return fiches
            .Select(f =>
            {
                Entree? entree = carnet.TryGetValue(f.Pc, out Entree? e1) ? e1 : f.Id is not null && carnet.TryGetValue(f.Id, out Entree? e2) ? e2 : null;
                return entree is null ? f : f with { Nom = entree.Nom ?? f.Nom, Dossier = entree.Dossier ?? f.Dossier, NomEntreprise = f.Nom, DossierEntreprise = f.Dossier, Personnel = true };
            })
            .OrderBy(e => e.Dossier ?? "").ThenBy(e => e.Titre, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Pasa la anotacion de un ID viejo al nuevo en todos los carnets, salvo donde el nuevo ya tiene una.
    /// </summary>
    public void ChangerId(string ancienId, string nouvelId)
    {
        string dossier = Path.Combine(_racine, "carnets");
        if (!Directory.Exists(dossier)) return;
        lock (_verrou)
        {
            foreach (string fichier in Directory.EnumerateFiles(dossier, "compte-*.json"))
                try
                {
                    Dictionary<string, Entree> carnet = new(JsonSerializer.Deserialize<Dictionary<string, Entree>>(File.ReadAllText(fichier), Options) ?? new(), StringComparer.OrdinalIgnoreCase);
                    if (!carnet.Remove(ancienId, out Entree? entree) || carnet.ContainsKey(nouvelId)) continue;
                    carnet[nouvelId] = entree;
                    string tmp = fichier + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(carnet, Options));
                    File.Move(tmp, fichier, overwrite: true);
                }
                catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
                {
                    // Ese carnet se queda como esta.
                }
        }
    }

    private Dictionary<string, Entree> Lire(string login)
    {
        string f = Fichier(login);
        try
        { return File.Exists(f) ? new(JsonSerializer.Deserialize<Dictionary<string, Entree>>(File.ReadAllText(f), Options) ?? new(), StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase); }
        catch (JsonException) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    private void Ecrire(string login, Dictionary<string, Entree> carnet)
    {
        string f = Fichier(login);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        string tmp = f + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(carnet, Options));
        File.Move(tmp, f, overwrite: true);
    }

    internal static string? Nettoyer(string? t) => string.IsNullOrWhiteSpace(t) ? null : t.Trim();

    /// <summary>
    /// El nombre y la carpeta que uno mismo le pone a un PC.
    /// </summary>
    public sealed record Entree(string? Nom, string? Dossier);
}
