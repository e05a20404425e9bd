namespace ElneRel.Remote;

/// <summary>
/// Les PC où le mode expert exécute un script : les PC du carnet en ligne, cochés, ou un PC par ID
/// ouvert en session, qui s'exécute choisi, seul, sans autre client coché.
/// </summary>
public static class RegleCiblesExpert
{
    /// <summary>Dans la liste : un PC du carnet en ligne, ou un PC par ID dont la session est ouverte.</summary>
    public static bool Visible(bool parId, bool connecte, bool sessionOuverte) => parId ? sessionOuverte : connecte;

    /// <summary>Seuls les PC du carnet se cochent ; un PC par ID se choisit.</summary>
    public static bool Cochable(bool parId) => !parId;

    /// <summary>Les PC cochés ; sans coche, le PC choisi dans la liste ; sinon aucun.</summary>
    public static IEnumerable<T> Cibles<T>(IEnumerable<T> liste, Func<T, bool> parId, Func<T, bool> coche, T? choisi)
        where T : class
    {
        var cochees = liste.Where(c => !parId(c) && coche(c)).ToList();
        return cochees.Count > 0 ? cochees : choisi is null ? [] : [choisi];
    }

    /// <summary>La ligne qui dit où partira le script ; le PC par ID laissé de côté y est nommé.</summary>
    public static string Annonce(IReadOnlyList<string> titres, string? parIdNonInclus)
    {
        var annonce = titres.Count switch
        {
            0 => "Aucun PC : cochez des PC en ligne ou choisissez-en un",
            1 => "Exécuter sur " + titres[0],
            _ => $"Exécuter sur {titres.Count} PC : " + string.Join(", ", titres),
        };
        return parIdNonInclus is null ? annonce : annonce + $" ({parIdNonInclus} n'est pas inclus : un PC par ID s'exécute seul)";
    }
}
