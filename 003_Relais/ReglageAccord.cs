using System.Globalization;

namespace ElneRel.Relais;

/// <summary>
/// Avertissement avant connexion d'un PC : actif ou non, secondes laissées à la personne pour répondre (0 à 300, les durées que RegleAccord propose),
/// heure du réglage (secondes Unix, le plus récent l'emporte) et refus quand la personne ne répond pas.
/// Écrit « actif:secondes:heure[:r] », par exemple « 1:30:1767225600:r ».
/// </summary>
public sealed record ReglageAccord(bool Actif, int Secondes, long Heure, bool RefuserSansReponse = false)
{
    /// <summary>Secondes au plus laissées à la personne.</summary>
    static readonly int SecondesMax = (int)RegleAccord.DureeMax.TotalSeconds;

    /// <summary>Réglage d'un PC qui n'en a reçu aucun : avertissement actif, 30 s, connexion admise sans réponse.</summary>
    public static ReglageAccord Defaut { get; } = new(true, 30, 0);

    /// <summary>Le réglage écrit, ou null si le texte n'en est pas un (actif 0 ou 1, secondes 0 à 300, heure, r ou a).</summary>
    public static ReglageAccord? Lire(string? texte)
    {
        string[] d = texte?.Split(':') ?? [];
        if (d.Length is not (3 or 4) || d[0] is not ("0" or "1") || d.Length == 4 && d[3] is not ("r" or "a")
            || !int.TryParse(d[1], NumberStyles.None, CultureInfo.InvariantCulture, out int secondes) || secondes > SecondesMax
            || !long.TryParse(d[2], NumberStyles.None, CultureInfo.InvariantCulture, out long heure))
            return null;
        return new ReglageAccord(d[0] == "1", secondes, heure, d.Length == 4 && d[3] == "r");
    }

    /// <summary>Le plus récent des deux réglages ; le réglage par défaut s'il n'y en a aucun.</summary>
    public static ReglageAccord Recent(ReglageAccord? a, ReglageAccord? b)
        => a is null ? b ?? Defaut : b is null || a.Heure >= b.Heure ? a : b;

    /// <summary>La forme écrite, relue par <see cref="Lire"/>.</summary>
    public string Ecrire()
        => string.Create(CultureInfo.InvariantCulture, $"{(Actif ? 1 : 0)}:{Secondes}:{Heure}") + (RefuserSansReponse ? ":r" : "");

    /// <summary>Vrai si ce réglage protège moins la personne que <paramref name="autre"/> : avertissement retiré,
    /// moins de secondes pour répondre, ou connexion admise sans réponse là où l'autre la refuse.</summary>
    public bool PlusFaibleQue(ReglageAccord autre)
        => autre.Actif && (!Actif || Secondes < autre.Secondes || !RefuserSansReponse && autre.RefuserSansReponse);
}
