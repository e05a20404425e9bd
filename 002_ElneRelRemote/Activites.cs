/*
 * Turns a raw agent message into a short French sentence for the person being helped, or null when
 * nothing should be shown. Phrase tries the connection pattern first, then the console-operation
 * pattern, and returns any other message unchanged.
 */
using System.Text.RegularExpressions;
namespace ElneRel.Remote;

/// <summary>Ce que le technicien fait, en phrase simple, pour la personne au bout.</summary>
public static partial class Activites
{
    /// <summary>
    /// The lazy name group stops before an optional parenthesised suffix, so "Tech (atelier) est
    /// connecte a ce PC" yields "Tech est connecté à ce PC".
    /// </summary>
    [GeneratedRegex("^(.+?)(?: \\([^)]*\\))? est connecte a ce PC$")]
    private static partial Regex Connexion();

    // « console [poste] qui : mot reste » ; le poste ajoute son nom entre crochets
    [GeneratedRegex(@"^console \[[^\]]*\] (?:(.+?) : )?(\S+) ?(.*)$")]
    private static partial Regex Operation();

    public static string? Phrase(string message)
    {
        var lien = Connexion().Match(message);

        if (lien.Success)
        {
            return lien.Groups[1].Value + " est connecté à ce PC";
        }

        var op = Operation().Match(message);

        if (!op.Success)
        {
            // Messages matching neither pattern are shown as they arrive.
            return message;
        }

        // Without the optional "qui : " prefix, the sentence uses a generic subject.
        var qui = op.Groups[1].Success ? op.Groups[1].Value : "Le technicien";
        // Lowercasing lets "ECRAN" and "ecran" hit the same case.
        var mot = op.Groups[2].Value.ToLowerInvariant();
        var detail = op.Groups[3].Value;

        // A null result hides the operation; unknown words fall through to "qui : mot detail".
        return mot switch
        {
            "ecran" => qui + " regarde l'écran",
            "entree" => qui + " prend la souris et le clavier",
            "fenetres" or "controles" or "onglets" => qui + " regarde les fenêtres",
            "son" => qui + " écoute le son de ce PC",
            "dessin" => qui + " dessine sur l'écran",
            "p2p" => null,
            "avatar" or "journal" or "ping" or "chat" => null,
            "presse-papiers" => detail.Contains("ecrire", StringComparison.Ordinal) ? qui + " copie du texte dans votre presse-papiers" : qui + " lit votre presse-papiers",
            "exec" or "session-exec" => qui + " lance une commande",
            "stat" or "ls" => qui + " parcourt les fichiers" + Chemin(detail),
            "get" or "put" => null,
            "rm" => qui + " supprime" + Chemin(detail),
            "mkdir" => qui + " crée un dossier" + Chemin(detail),
            "mv" => qui + " déplace un fichier" + Chemin(detail),
            "lancer" => qui + " ouvre un programme" + Chemin(detail),
            "kill" => qui + " arrête un programme",
            "confidentialite" => qui + " : écran noir (" + detail + ")",
            "mise-a-jour" => qui + " met à jour ElneRel",
            _ => detail.Length > 0 ? $"{qui} : {mot} {detail}" : qui + " : " + mot,
        };
    }

    /// <summary>
    /// An empty detail adds nothing, so the phrase ends without a dangling colon.
    /// </summary>
    private static string Chemin(string detail) => detail.Length > 0 ? " : " + detail : "";
}
