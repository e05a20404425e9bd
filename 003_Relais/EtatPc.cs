using System.Globalization;
using System.Security.Cryptography;

namespace ElneRel.Relais;

/// <summary>
/// Etat du PC. Le relais est autonome : il ne recupere la decision du compte que s'il emet.
/// A chaque accusation de reception, il annonce donc au portail l'etat du PC : son accord
/// (le <see cref="ReglageAccord"/>) et, le cas echeant, l'heure du refus courant, signee.
/// </summary>
/// <remarks>
/// La signature est faite par le relais avec SA cle, et le portail la re-verifiera avec le
/// spki enregistre pour cet id. On envoie l'heure UTC du refus courant s'il y en a un,
/// sinon 0.
///
/// L'emission est best-effort et asynchrone : si la borne est injoignable, la consigne suit a
/// la prochaine connexion qui aboutit.
/// </remarks>
public static class EtatPc
{
    // ---- domaine de separation --------------------------------------------

    /// <summary>Domaine de separation de l'etat du PC.</summary>
    private static readonly byte[] Etiquette = "ElneRel-EtatPc-1"u8.ToArray();

    /// <summary>Fraicheur toleree de l'attestation.</summary>
    public static readonly TimeSpan Fraicheur = TimeSpan.FromMinutes(10);

    /// <summary>Marque de l'etat du PC.</summary>
    public const byte Marque = (byte)'E';

    /// <summary>Marque des reglages du Reveil.</summary>
    public const byte ReveilReglages = 3;

    // ---- transverses ------------------------------------------------------

    /// <summary>
    /// Heure UTC depuis laquelle l'utilisateur a retire l'administrateur localement, ou
    /// <c>null</c>. Annoncee au portail avec l'etat du PC.
    /// </summary>
    public static DateTime? AdminRetireA { get; set; }

    // ---- emission ---------------------------------------------------------

    /// <summary>Emetteur installe par le programme au demarrage.</summary>
    public static Func<string, CancellationToken, Task>? Envoyer { get; set; }

    /// <summary>
    /// Emet l'etat courant au portail, en arriere-plan et sans bloquer. A appeler a chaque
    /// accusation de reception confirmee, pour que toute connexion aboutie relaie l'etat le
    /// plus recent.
    /// </summary>
    public static void Annoncer()
    {
        var emetteur = Envoyer;
        if (emetteur is null) return;

        _ = Task.Run(async () =>
        {
            try
            {
                using var cle = ChiffrementBout.CleClient();
                using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                await emetteur(Ligne(
                    ChiffrementBout.IdClient(),
                    RegleAccord.Pc.Courant, RegleAccord.Pc.RefusJusqua, DateTime.UtcNow, cle,
                    RegleAccord.Pc.Libere,
                    AdminRetireA), delai.Token);
            }
            catch (Exception)
            {
                // Best-effort : l'etat sera rejoue a la prochaine connexion.
            }
        });
    }

    // ---- ligne ETAT -------------------------------------------------------

    public sealed record Etat(
        string Id, ReglageAccord Accord, DateTime? Refus,
        DateTime? Libere = null, DateTime? AdminRetire = null);

    public static string Ligne(
        string id, ReglageAccord accord, DateTime? refus, DateTime maintenant, ECDsa cle,
        DateTime? libere = null, DateTime? adminRetire = null)
    {
        static long Unix(DateTime? e) =>
            e is null ? 0 : new DateTimeOffset(e.Value, TimeSpan.Zero).ToUnixTimeSeconds();

        // refus, libere puis adminRetire, chacun 0 quand il n'y en a pas.
        var corps = $"ETAT {id} {accord.Ecrire()} {Unix(refus)} {Unix(libere)} {Unix(adminRetire)} {new DateTimeOffset(maintenant, TimeSpan.Zero).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}";
        return LigneSignee.Ligne(Etiquette, corps, cle);
    }

    /// <summary>
    /// Lit une ligne ETAT. <paramref name="clePc"/> resout le spki du PC ; <c>null</c> si
    /// l'id n'est pas enregistre.
    /// </summary>
    public static Etat? Lire(string ligne, Func<string, string?> clePc, DateTime maintenant)
    {
        var f = ligne?.Trim().Split(' ');
        if (f is not { Length: 8 } || f[0] != "ETAT") return null;

        var (id, accord, refus, libere, adminRetire, date, sig) =
            (f[1], f[2], f[3], f[4], f[5], f[6], f[7]);

        var a = ReglageAccord.Lire(accord);
        if (a is null
            || !long.TryParse(refus, NumberStyles.None, CultureInfo.InvariantCulture, out var epoch)
            || !long.TryParse(libere, NumberStyles.None, CultureInfo.InvariantCulture, out var epochLibere)
            || !long.TryParse(adminRetire, NumberStyles.None, CultureInfo.InvariantCulture, out var epochAdmin)
            || !long.TryParse(date, NumberStyles.None, CultureInfo.InvariantCulture, out var epochDate)
            || epochDate > DateTimeOffset.MaxValue.ToUnixTimeSeconds()
            || (DateTimeOffset.FromUnixTimeSeconds(epochDate).UtcDateTime - maintenant).Duration()
                > Fraicheur)
            return null;

        var spki = clePc(id);
        if (spki is null) return null;

        var corps = string.Join(' ', f[..7]);   // de l'entete a la date : ce qui est couvert
        return LigneSignee.Verifier(Etiquette, corps, sig, spki, id)
            ? new Etat(id, a,
                epoch > 0 ? DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime : null,
                epochLibere > 0 ? DateTimeOffset.FromUnixTimeSeconds(epochLibere).UtcDateTime : null,
                epochAdmin > 0 ? DateTimeOffset.FromUnixTimeSeconds(epochAdmin).UtcDateTime : null)
            : null;
    }

    // ---- reglages du compte vers le PC (entete REGLAGES) ------------------

    /// <summary>
    /// En-tete posant l'accord demande. Une seule ligne : le reglage tient en une valeur.
    /// </summary>
    public static string EnTeteReglages(ReglageAccord accord) =>
        "REGLAGES accord=" + accord.Ecrire() + "\n";

    /// <summary>
    /// Le reglage, ou <c>null</c> si la ligne n'est pas l'en-tete d'un reglage.
    /// </summary>
    public static ReglageAccord? LireEnTeteReglages(string ligne)
    {
        var f = ligne?.Trim().Split(' ');
        if (f is not { Length: 2 } || f[0] != "REGLAGES" || !f[1].StartsWith("accord=", StringComparison.Ordinal))
            return null;
        return ReglageAccord.Lire(f[1]["accord=".Length..]);
    }
}
