/*
 * Defines the JSON-lines protocol between the user Interface and the Agent, with one rule set for
 * each direction. A Ligne is serialized with the JsonCanalInterface.Default.Ligne type info. Lire
 * deserializes a line and then applies Refus, so a message only stands if the receiving side's
 * rules accept it. The Ecrire/Lire pairs convert technician and transfer records to and from their
 * wire forms, with dates as Unix milliseconds and durations as milliseconds. They also map consent
 * choices to strings and back.
 */
using System.Text.Json.Serialization;

namespace ElneRel.Relais;

/// <summary>Le canal entre l'Interface de l'utilisateur et l'Agent : ce que chacun peut dire, et dans quel sens.</summary>
public static class CanalInterface
{
    public const string Nom = "ElneRelClient-Interface";
    public const int Version = 1;
    public const int LigneAgentMax = 1_048_576;
    public const int LigneInterfaceMax = 8_192;
    /// <summary>
    /// Bounds the "repondre" text sent to the Agent and the error text of a transfer sent to the
    /// Interface.
    /// </summary>
    public const int ReponseMax = 2_000;
    public const int CleMax = 256;

    public static string Ecrire(Ligne ligne) => System.Text.Json.JsonSerializer.Serialize(ligne, JsonCanalInterface.Default.Ligne);

    /// <summary>
    /// Returns null both for malformed JSON and for a line the rules reject, so callers cannot tell
    /// the two apart; versAgent selects which direction's rules apply.
    /// </summary>
    public static Ligne? Lire(string texte, bool versAgent)
    {
        Ligne? l;
        try { l = System.Text.Json.JsonSerializer.Deserialize(texte, JsonCanalInterface.Default.Ligne); }
        catch (System.Text.Json.JsonException) { return null; }
        return l is not null && Refus(l, versAgent) is null ? l : null;
    }

    /// <summary>Les règles d'acceptation de chaque ligne.</summary>
    public static string? Refus(Ligne l, bool versAgent) => versAgent ? RefusVersAgent(l) : RefusVersInterface(l);

    /// <summary>
    /// Returns null to accept, otherwise a short reason. For "accord", Minutes must be 1–1440 with
    /// "pas-maintenant" and exactly 0 with any other choice: "refuser" with Minutes 5 gives
    /// "minutes".
    /// </summary>
    private static string? RefusVersAgent(Ligne l) => l.T switch
    {
        "bonjour" => l.V == Version ? null : "version",
        "accord" => l.Id <= 0 ? "id"
            : l.Choix is null || !Choix.Contains(l.Choix) ? "choix"
            : l.Choix == "pas-maintenant" ? (l.Minutes is >= 1 and <= 1440 ? null : "minutes") : l.Minutes == 0 ? null : "minutes",
        "autoriser" => l.Id > 0 ? null : "id",
        "repondre" => CleRefusee(l.Cle) ?? TexteRefuse(l.Texte, ReponseMax, false),
        "terminer" => CleRefusee(l.Cle),
        "bloquer" or "ecran-noir-arreter" or "lever-refus" => null,
        _ => "type inconnu",
    };

    /// <summary>
    /// Size limits mirror what the Agent may send. Each technician needs a non-null key and a
    /// non-blank name of at most 200 characters. "photo" needs an Avatar of 1–128 characters and a
    /// Png of 1 to 1,047,552 characters. A "transfert" line is refused when Transfert is null or
    /// its Chemin is null, because the property pattern on Chemin.Length requires a value.
    /// </summary>
    private static string? RefusVersInterface(Ligne l) => l.T switch
    {
        "bonjour" => l.V == Version ? null : "version",
        "techniciens" => l.Techniciens is null || l.Techniciens.Count > 64 ? "liste"
            : l.Techniciens.Any(t => CleRefusee(t.Cle) is not null || t.Cle is null || TexteRefuse(t.Nom, 200, false) is not null
                || t.Entreprise is not null && t.Entreprise.Length > 200 || t.Avatar is not null && t.Avatar.Length > 128)
            ? "technicien" : null,
        "photo" => l.Avatar is not { Length: > 0 and <= 128 } ? "empreinte"
            : l.Png is { Length: > 0 and <= 1_047_552 } ? null : "png",
        "message" => CleRefusee(l.Cle) ?? TexteRefuse(l.Texte, 20_000, false),
        "accord" => l.Id <= 0 ? "id"
            : l.Ms is < 0 or > 600_000 ? "duree" : l.Nom is { Length: > 200 } ? "nom" : null,
        "autoriser" => l.Id > 0 ? (l.Nom is { Length: > 200 } ? "nom" : null) : "id",
        "fin" => l.Id > 0 ? null : "id",
        "ecran-noir" => null,
        "tableau" => l.Action is "trait" or "texte" or "effacer"
            ? l.Ecran is < 0 or > 64 ? "ecran"
              : l.Texte is { Length: > 200_000 } ? "texte" : null : "action",
        "activite" => TexteRefuse(l.Texte, 4000, false),
        "transfert" => l.Transfert is { Chemin.Length: <= 4096, Qui: null or { Length: <= 200 }, Erreur: null or { Length: <= ReponseMax } }
            ? null : "transfert",
        "refus" => TexteRefuse(l.Texte, 500, true),
        _ => "type inconnu",
    };

    /// <summary>
    /// A null key passes; only an empty key or one longer than CleMax (256) is refused.
    /// </summary>
    private static string? CleRefusee(string? cle) => cle is not null && (cle.Length == 0 || cle.Length > CleMax) ? "cle" : null;

    /// <summary>Un texte affichable : borné et sans caractère de contrôle.</summary>
    public static string? TexteRefuse(string? texte, int max, bool vide)
    {
        // With vide true, null, empty and whitespace-only texts are accepted; with vide false, all
        // three are refused.
        if (texte is null) return vide ? null : "texte absent";
        if (texte.Length > max || !vide && texte.Trim().Length == 0) return "texte vide ou trop long";
        foreach (var c in texte)
            if (char.IsControl(c) && c is not '\n' and not '\t') return "caractere de controle";
        return null;
    }

    /// <summary>
    /// Name and company go through Borne, so outgoing names stay within the 200-character limit
    /// that RefusVersInterface checks. Depuis is converted to UTC and then to Unix milliseconds.
    /// </summary>
    public static TechnicienLigne Ecrire(TechnicienConnecte t) => new(
        t.Cle, Borne(t.Nom, 200), t.Entreprise is null ? null : Borne(t.Entreprise, 200),
        new DateTimeOffset(t.Depuis.ToUniversalTime()).ToUnixTimeMilliseconds(), t.Voir, t.ParCode, t.Avatar);

    /// <summary>Rend un texte affichable : borné, ses caractères de contrôle remplacés par des espaces, « ? » s'il
    /// ne reste rien de visible.</summary>
    public static string Borne(string texte, int max)
        => new string(texte.Take(max).Select(c => char.IsControl(c) && c is not '\n' and not '\t' ? ' ' : c).ToArray()) is { } b && b.Trim().Length > 0 ? b : "?";

    /// <summary>
    /// Converts the Unix milliseconds back to a local DateTime, the reverse of the Ecrire above.
    /// </summary>
    public static TechnicienConnecte Lire(TechnicienLigne t) => new(t.Cle, t.Nom, t.Entreprise,
        DateTimeOffset.FromUnixTimeMilliseconds(t.Depuis).LocalDateTime, t.Voir, t.ParCode, t.Avatar);

    /// <summary>
    /// The duration is cast to whole milliseconds, so any fraction of a millisecond is dropped.
    /// </summary>
    public static TransfertLigne Ecrire(TransfertEtat e) => new(e.Id, e.VersCePc, e.Chemin, e.Qui, e.Total, e.Faits,
        (long)e.Duree.TotalMilliseconds, e.Fini, e.Erreur);

    /// <summary>
    /// A negative duration from the wire is clamped to zero.
    /// </summary>
    public static TransfertEtat Lire(TransfertLigne t) => new(t.Id, t.VersCePc, t.Chemin, t.Qui, t.Total, t.Faits,
        TimeSpan.FromMilliseconds(Math.Max(0, t.Duree)), t.Fini, t.Erreur);

    /// <summary>
    /// Any value other than the three named choices is sent as "sans-reponse".
    /// </summary>
    public static string Ecrire(ChoixAccord choix) => choix switch
    {
        ChoixAccord.Accepter => "accepter",
        ChoixAccord.Refuser => "refuser",
        ChoixAccord.PasMaintenant => "pas-maintenant",
        _ => "sans-reponse",
    };

    /// <summary>
    /// Minutes is only used for "pas-maintenant", where 30 becomes a 30-minute delay. An unknown or
    /// null choice becomes SansReponse.
    /// </summary>
    public static ReponseAccord Reponse(Ligne l) => l.Choix switch
    {
        "accepter" => new(ChoixAccord.Accepter, default, null),
        "refuser" => new(ChoixAccord.Refuser, default, null),
        "pas-maintenant" => new(ChoixAccord.PasMaintenant, TimeSpan.FromMinutes(l.Minutes), null),
        _ => new(ChoixAccord.SansReponse, default, null),
    };

    /// <summary>Quelqu'un peut-il répondre ? Il faut une Interface connectée, et un bureau qui ne soit ni le bureau
    /// sécurisé (Winlogon) ni celui de l'économiseur d'écran.</summary>
    public static bool QuelquUnPeutRepondre(bool interfaceConnectee, string bureau)
        => interfaceConnectee && !bureau.Equals("Winlogon", StringComparison.OrdinalIgnoreCase)
            && !bureau.Equals("Screen-saver", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are the four strings that an "accord" line sent to the Agent may carry.
    /// </summary>
    private static readonly string[] Choix = ["accepter", "refuser", "pas-maintenant", "sans-reponse"];

    /// <summary>
    /// A single flat shape for every message type. T selects which fields are meaningful, and the
    /// other fields keep their defaults.
    /// </summary>
    public sealed class Ligne
    {
        public int V { get; set; }
        public long Id { get; set; }
        /// <summary>
        /// The default empty type matches no case, so the line is refused with "type inconnu".
        /// </summary>
        public string T { get; set; } = "";
        public string? Cle { get; set; }
        public string? Nom { get; set; }
        public string? Texte { get; set; }
        public long Ms { get; set; }
        public string? Choix { get; set; }
        public int Minutes { get; set; }
        public bool Oui { get; set; }
        public string? Avatar { get; set; }
        public string? Png { get; set; }
        public string? Action { get; set; }
        public int Ecran { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public List<TechnicienLigne>? Techniciens { get; set; }
        public TransfertLigne? Transfert { get; set; }
    }

    /// <summary>
    /// Depuis holds Unix milliseconds in UTC.
    /// </summary>
    public sealed record TechnicienLigne(string? Cle, string? Nom, string? Entreprise, long Depuis, bool Voir, bool ParCode, string? Avatar);

    /// <summary>
    /// Duree is in milliseconds; Total and Faits are passed through unchanged.
    /// </summary>
    public sealed record TransfertLigne(long Id, bool VersCePc, string? Chemin, string? Qui, long Total, long Faits,
        long Duree, bool Fini, string? Erreur);
}
