using ElneRel.Protocole;

namespace ElneRel.Relais;

/// <summary>Le mode de la session : les actions que le PC autorise la personne à apporter.</summary>
public static class LectureSeule
{
    /// <summary>Vrai quand la session est en lecture seule.</summary>
    public static bool Active { get; set; }

    /// <summary>
    /// Ce qui traverse vers le dispositif quand la session est en lecture seule : la requête,
    /// marquée en lecture seule si elle passe, et le motif du refus (nul s'il n'y a rien à retenir).
    /// </summary>
    public static (Requete Requete, string? Refus) Appliquer(Requete r, bool active) =>
        active && r.Op == "entree"
            ? r.Action == "texte" ? (r, "lecture seule : taper est refuse")
            : ToucheRefusee(r) ? (r, "lecture seule : seule la touche Echap est permise")
            : (r with { LectureSeule = true }, null)
            : (r, null);

    /// <summary>
    /// Une frappe refusée en lecture seule : toute touche autre qu'Echap, et Echap aussi en
    /// mode translate ou quand son code de balayage n'est pas celui d'Echap.
    /// </summary>
    public static bool ToucheRefusee(Requete r) =>
        r.Action is "touche-bas" or "touche-haut"
        && (r.Touche != DetournementTouches.VkEchap || r.Mode == "translate" || r.Scan != 0 && (r.Scan != 0x01 || r.Etendue));
}
