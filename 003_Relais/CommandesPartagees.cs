using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// Une commande nommée pour la console — l'automate lance le sien en exécutant le chemin, le relais ne le connaît
/// pas (il a peut-être été inventé après la fabrication). Le script peut référencer un chemin relatif, souvent le
/// sien (.\seance-jeudi.gflex.txt) ; l'automate le résout depuis ses dossiers connus.
/// </summary>
public sealed record CommandePartagee(string Categorie, string Nom, string Script, string Description = "");

/// <summary>
/// Les bibliothèques <b>de l'entreprise</b> et <b>par compte</b> sur le VPS (Commandes.md §type E) : la console de
/// supervision est la référence, l'automate cantine la copie pour l'exécution — même forme, rangée dans la table
/// pour survivre à un changement d'installation et partager du même coup entre toutes.
/// </summary>
public sealed class CommandesPartagees
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public const int TailleMax = 512 * 1024;

    private string Dossier;
    private readonly Lock _verrou = new();

    public CommandesPartagees(string dossier) => Dossier = dossier;

    private string FichierEntreprise(string entreprise) =>
        Path.Combine(Dossier, "commandes", "entreprise-" + Nom(entreprise) + ".json");

    private string FichierCompte(string login) =>
        Path.Combine(Dossier, "commandes", "compte-" + Nom(login) + ".json");

    // Nom de fichier = début du hash du nom (le nom en clair est dans le contenu, pas dans le chemin).
    private static string Nom(string texte) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texte.Trim().ToLowerInvariant()))).Substring(0, 24);

    /// <summary>"commandes" lit les deux bibliothèques du compte ; "commandes-ecrire" remplace la sienne,
    /// l'argument étant le JSON des commandes. L'entreprise n'est modifiable que par un admin de l'entreprise.
    /// </summary>
    public Reponse Traiter(Requete requete, Comptes.Identite qui)
    {
        lock (_verrou)
        {
            if (requete.Op == "commandes")
            {
                var bibliotheques = new Bibliotheques(
                    Lire(FichierEntreprise(qui.Entreprise)),
                    Lire(FichierCompte(qui.Login)),
                    qui.Admin || qui.Super   // l'écran décide d'afficher l'entreprise en lecture seule ou non
                );
                return new Reponse { Ok = true, SortieStandard = JsonSerializer.Serialize(bibliotheques) };
            }

            if (requete.Action is not ("entreprise" or "personnel"))
                return Reponse.Echec("commandes-ecrire : Action entreprise ou personnel");
            if (requete.Action == "entreprise" && !(qui.Admin || qui.Super))
                return Reponse.Echec("seuls les administrateurs de l'entreprise modifient ses commandes");

            var json = requete.Arguments;
            if (json is null || json.Length > TailleMax)
                return Reponse.Echec($"bibliotheque absente ou trop grande ({TailleMax / 1024} Ko au plus)");
            List<CommandePartagee> liste;
            try { liste = JsonSerializer.Deserialize<List<CommandePartagee>>(json, Options) ?? []; }
            catch (JsonException erreur) { return Reponse.Echec("bibliotheque illisible : " + erreur.Message); }
            if (liste.Any(c => string.IsNullOrWhiteSpace(c.Nom) || c.Script is null))
                return Reponse.Echec("chaque commande a un nom et un script");

            var fichier = requete.Action == "entreprise" ? FichierEntreprise(qui.Entreprise) : FichierCompte(qui.Login);
            Ecrire(fichier, liste);
            return new Reponse { Ok = true, SortieStandard = $"{liste.Count} commande(s) enregistree(s)" };
        }
    }

    private static List<CommandePartagee> Lire(string fichier)
    {
        try
        {
            return File.Exists(fichier)
                ? JsonSerializer.Deserialize<List<CommandePartagee>>(File.ReadAllText(fichier), Options) ?? []
                : [];
        }
        catch (JsonException) { return []; }
    }

    private static void Ecrire(string fichier, List<CommandePartagee> liste)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        // Atomique : un fichier mi-écrit ferait perdre la bibliothèque de tout le monde au prochain « commandes ».
        var temporaire = fichier + ".tmp";
        File.WriteAllText(temporaire, JsonSerializer.Serialize(liste, Options));
        File.Move(temporaire, fichier, overwrite: true);
    }

    private sealed record Bibliotheques(List<CommandePartagee> Entreprise, List<CommandePartagee> Personnelles,
        bool EntrepriseModifiable);
}
