/*
 * Turns the support-service state into one tab-separated line and reads it back. Ecrire writes
 * twelve fields in a fixed order, and Lire reads them by the same positions, so the two methods
 * must change together. Free text is Base64-encoded, so tabs, commas or colons inside names cannot
 * clash with the separators. Times are sent as Unix seconds.
 */
using System.Globalization;

namespace ElneRel.Relais;

// État instantané du service de soutien, transmis sous forme d'une ligne de champs séparés par des tabulations.
public sealed record EtatAide(
    string Code,
    DateTime ProchainCode,
    DateTime? BloqueJusque,
    DateTime? RefusJusqua,
    bool AccordActif,
    int AccordSecondes,
    bool InterventionEnCours,
    string? Appartenance,
    IReadOnlyList<EtatAide.Connecte> Techniciens,
    IReadOnlyList<EtatAide.Garde> Gardes,
    string? Raison = null,
    bool RefuserSansReponse = false)
{
    private static string B64(string? texte) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(texte ?? ""));

    private static string De64(string texte) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(texte));

    /// <summary>
    /// Treats the value as already UTC through SpecifyKind, with no conversion, and drops
    /// sub-second precision. Null becomes an empty field.
    /// </summary>
    private static string Heure(DateTime? t) => t is { } v ? new DateTimeOffset(DateTime.SpecifyKind(v, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// An empty field gives null. For example, "90" gives 1970-01-01 00:01:30 UTC.
    /// </summary>
    private static DateTime? Heure(string texte) => texte.Length == 0
        ? null
        : DateTimeOffset.FromUnixTimeSeconds(long.Parse(texte, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture)).UtcDateTime;

    public string Ecrire()
    {
        // Codes are written raw, so they must contain no tab, comma or colon. Null text and empty
        // text both encode to an empty field.
        string[] en = [Code ?? "", Heure(ProchainCode), Heure(BloqueJusque), Heure(RefusJusqua),
            AccordActif ? "1" : "0", AccordSecondes.ToString(CultureInfo.InvariantCulture), InterventionEnCours ? "1" : "0", B64(Appartenance),
            // les techniciens, sous la forme cle:nom:entreprise:depuis:code
            string.Join(',', Techniciens.Select(t => $"{B64(t.Cle)}:{B64(t.Nom)}:{B64(t.Entreprise)}:{Heure(t.Depuis)}:{(t.ParCode ? 1 : 0)}")),
            // les codes client en cours, sous la forme code:technicien:fin
            string.Join(',', Gardes.Select(g => $"{g.Code}:{B64(g.Technicien)}:{Heure(g.Fin)}")),
            B64(Raison),
            RefuserSansReponse ? "r" : "a"];
        return string.Join('\t', en);
    }

    /// <summary>
    /// Fields beyond the twelfth are ignored.
    /// </summary>
    public static EtatAide Lire(IReadOnlyList<string> c)
    {
        if (c.Count < 12) throw new FormatException("etat de l'aide mal forme");
        static string[] Liste(string texte) => texte.Length == 0 ? [] : texte.Split(',');
        List<Connecte> techniciens = [.. Liste(c[8]).Select(e => e.Split(':')).Select(p =>
        {
            if (p.Length != 5) throw new FormatException("technicien mal forme");
            string entreprise = De64(p[2]);
            // An empty company decodes to null, and a missing start time falls back to the current
            // UTC time.
            return new Connecte(De64(p[0]), De64(p[1]), entreprise.Length == 0 ? null : entreprise, Heure(p[3]) ?? DateTime.UtcNow, p[4] == "1");
        })];
        List<Garde> gardes = [.. Liste(c[9]).Select(e => e.Split(':')).Select(p =>
        {
            if (p.Length != 3) throw new FormatException("code garde mal forme");
            // Unlike the company, an empty technician stays an empty string rather than becoming
            // null.
            return new Garde(p[0], De64(p[1]), Heure(p[2]));
        })];
        string? appartenance = De64(c[7]); string? raison = De64(c[10]);
        // NumberStyles.None accepts digits only, with no sign or spaces. The last field "r" means
        // refuse without an answer, and any other value gives false.
        return new EtatAide(c[0].Length == 0 ? null : c[0], Heure(c[1]) ?? DateTime.UtcNow, Heure(c[2]), Heure(c[3]),
            c[4] == "1", int.Parse(c[5], NumberStyles.None, CultureInfo.InvariantCulture), c[6] == "1",
            appartenance.Length == 0 ? null : appartenance, techniciens, gardes, raison.Length == 0 ? null : raison, c[11] == "r");
    }

    // Un technicien connecté, avec son entreprise si elle est connue.
    public sealed record Connecte(string Cle, string Nom, string? Entreprise, DateTime Depuis, bool ParCode);

    // Un code client réservé par un technicien, avec son éventuelle échéance.
    public sealed record Garde(string Code, string? Technicien, DateTime? Fin);
}
