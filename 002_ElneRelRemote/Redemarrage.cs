using System.Text.RegularExpressions;

namespace ElneRel.Remote;

/// <summary>
/// Le redémarrage du PC du client : la commande selon son système, et ce qu'on dit du retour selon l'état
/// de l'accès permanent lu avant (op « permanent », action « etat ») : un service actif (systemd, ou le
/// service Windows RUNNING) relance ElneRel au démarrage, sinon la personne devra relancer l'aide.
/// </summary>
public static partial class Redemarrage
{
    [GeneratedRegex(@"RUNNING|\bactif\b", RegexOptions.IgnoreCase)]
    private static partial Regex ServiceActif();

    /// <summary>
    /// Vrai quand l'état est celui de l'accès permanent par systemd, que seul un PC Linux rend
    /// (ConsoleServeur.PermanentLinux : « acces permanent actif » ou « acces permanent inactif »).
    /// </summary>
    public static bool EstLinux(string? etat) => etat?.Trim() is "acces permanent actif" or "acces permanent inactif";

    /// <summary>Redémarre dans 5 s, le temps que la réponse parte.</summary>
    public static string Commande(bool linux)
        => linux ? "nohup sh -c 'sleep 5; systemctl reboot || reboot' >/dev/null 2>&1 &" : "shutdown /r /t 5 /f";

    /// <summary>ElneRel revient-il seul après le redémarrage ? null quand l'état n'a pas pu être lu.</summary>
    public static bool? RetourDe(string? etat) => etat is null ? null : ServiceActif().IsMatch(etat);

    /// <summary>La phrase de la confirmation, sur le retour du PC.</summary>
    public static string Avertissement(bool? retour) => retour switch
    {
        true => "L'accès permanent est actif : le PC revient dans quelques minutes et la fenêtre se reconnecte.",
        false => "Sans accès permanent, ElneRel ne repart pas seul : la personne devra relancer l'aide et vous redonner un code.",
        null => "L'état de l'accès permanent n'a pas pu être lu : le PC ne reviendra peut-être pas seul.",
    };

    /// <summary>Ce que dit la fenêtre pendant la coupure du redémarrage.</summary>
    public static string Attente(bool? retour) => retour == true
        ? "redémarrage du PC en cours : reconnexion dès son retour"
        : "redémarrage du PC en cours : sans accès permanent, la personne doit relancer l'aide";

    /// <summary>Le motif d'un redémarrage refusé : le code de sortie et la première ligne du message.</summary>
    public static string Refus(int code, string? sortie)
    {
        var ligne = sortie?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        return $"refusé par le PC (code {code})" + (ligne is { Length: > 0 } ? " : " + ligne : "");
    }
}
