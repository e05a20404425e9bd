// Comptes des personnes : mot de passe (sel et condensé), double
// authentification par code à usage unique, session limitée, droit
// d'administrer un poste pendant une durée limitée, révocation.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using ElneRel.Protocole;

namespace ElneRel.Relais;

/// <summary>
/// Comptes : condensé du mot de passe, secret du double code, accès
/// (entreprise, dossiers, postes).
/// </summary>
public sealed partial class Comptes
{
    /// <summary>
    /// Returns the time an admin right on a computer was granted, or null if there is none. The
    /// right must still be within SessionLimitee.AdminMax of the grant and within
    /// SessionLimitee.AdminInactivite of its last use. Expired rights are deleted along the way.
    /// </summary>
    public DateTime? AdminPc(string identifiant, string pc)
    {
        if (identifiant is null) return null;
        // The computer name is normalized before it is used in the key, and a name that does not
        // normalize gives null.
        var p = AssistancePonctuelle.Normaliser(pc ?? "");
        if (p is null) return null;
        var limitee = Limitee(identifiant);
        // Without a limited session, every admin right held by this identifier is dropped, not
        // only the one for this computer.
        if (limitee is null)
        {
            RetirerAdminSession(identifiant);
            return null;
        }
        // Rights are keyed as identifier, then "|", then computer, which is what the prefix and
        // suffix searches below rely on.
        var cle2 = identifiant + "|" + p;
        if (!_adminLimite.TryGetValue(cle2, out var droit)) return null;
        var maintenant = Maintenant();
        // Inactivity counts from the later of Dernier and Octroi. For example, if Dernier is older
        // than the grant, idle time is measured from the grant itself.
        if (maintenant - droit.Octroi > SessionLimitee.AdminMax ||
            maintenant - (droit.Dernier > droit.Octroi ? droit.Dernier : droit.Octroi) > SessionLimitee.AdminInactivite)
        {
            _adminLimite.TryRemove(cle2, out _);
            return null;
        }
        return droit.Octroi;
    }

    public void NoterUsageAdmin(string identifiant, string pc, TimeSpan sansUsage)
    {
        var cle = identifiant + "|" + pc;
        // Last use is set to now minus sansUsage, with a negative value treated as zero. With 2
        // minutes, Dernier becomes now minus 2 minutes.
        var moment = Maintenant() - (sansUsage < TimeSpan.Zero ? TimeSpan.Zero : sansUsage);
        // Dernier only moves forward. TryUpdate compares against the value read, so a concurrent
        // change makes this call do nothing.
        if (_adminLimite.TryGetValue(cle, out var droit) && moment > droit.Dernier)
        {
            _adminLimite.TryUpdate(cle, droit with { Dernier = moment }, droit);
        }
    }

    /// <summary>
    /// Removes the admin rights on this computer that were granted at or before avant, whoever
    /// holds them, and returns how many were removed.
    /// </summary>
    public int RetirerAdminPc(string pc, DateTime avant)
    {
        var retires = 0;
        // The matching keys are copied to a list before any are removed, so the loop does not
        // iterate over the dictionary while it changes.
        foreach (var (cle, droit) in _adminLimite.Where(k => k.Key.EndsWith("|" + pc, StringComparison.Ordinal)).ToList())
        {
            if (droit.Octroi <= avant && _adminLimite.TryRemove(cle, out _)) retires++;
        }
        return retires;
    }

    private void RetirerAdminSession(string identifiant)
    {
        foreach (var cle in _adminLimite.Keys.Where(k => k.StartsWith(identifiant + "|", StringComparison.Ordinal)).ToList())
            _adminLimite.TryRemove(cle, out _);
    }

    /// <summary>
    /// Checks a six-digit TOTP code against the previous, current and next 30-second periods and
    /// returns the period that matched. Returns null for a malformed or wrong code.
    /// </summary>
    public static long? PeriodeTotp(string secret, string code)
    {
        if (code.Length != 6 || !code.All(char.IsAsciiDigit)) return null;
        // Periods count 30-second steps since the Unix epoch. At second 1000 this is 33, so
        // periods 32 to 34 are tried.
        var periode = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        var cle = DeBase32(secret);
        for (var p = periode - 1; p <= periode + 1; p++)
        {
            // The comparison takes the same time whether or not the bytes match.
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(cle, p)), Encoding.ASCII.GetBytes(code)))
                return p;
        }
        return null;
    }

    public DateTime? FinLimite(string identifiant)
    {
        var limitee = Limitee(identifiant);
        if (limitee is null) return null;
        return limitee.Value.Item2.Expire;
    }

    /// <summary>
    /// A ticket lasts SessionLimitee.DureeBillet, cut short at the end of the limited session.
    /// </summary>
    public DateTime? BilletLimite(string identifiant)
    {
        if (FinLimite(identifiant) is not { } fin) return null;
        return Min(fin, Maintenant() + SessionLimitee.DureeBillet);
    }

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    public DateTime? NoterActivite(string identifiant)
    {
        if (Limitee(identifiant) is not { } limitee) return null;
        // Each activity pushes the session's expiry to now plus SessionLimitee.Duree.
        var expire = Maintenant() + SessionLimitee.Duree;
        _sessions[limitee.Item1] = limitee.Item2 with { Expire = expire };
        // Sessions are written to storage only when more than five minutes have passed since
        // _sessionsEcrites.
        if (DateTime.UtcNow - _sessionsEcrites > TimeSpan.FromMinutes(5)) EnregistrerSessions();
        return expire;
    }

    /// <summary>
    /// Under the accounts lock, stamps the account with the current Unix second as
    /// RevoqueParIdAvant. The stamp is returned even when the login is unknown.
    /// </summary>
    public long RevoquerParId(string login)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        var moment = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (comptes.TryGetValue(login, out var compte))
        {
            comptes[compte.Login] = compte with { RevoqueParIdAvant = moment };
            Ecrire(comptes);
        }
        return moment;
    }

    /// <summary>
    /// An unknown login gives 0.
    /// </summary>
    public long RevoqueParIdAvant(string login) => Lire().GetValueOrDefault(login)?.RevoqueParIdAvant ?? 0;

    public bool FermerSession(string jeton)
    {
        // Sessions are stored under the digest of the token, never the token itself, and a null or
        // unknown token gives false.
        if (jeton is null || !_sessions.TryRemove(Condense(jeton), out _)) return false;
        // Closing a session also drops every admin right held by the identifier derived from that
        // digest.
        RetirerAdminSession(SessionLimitee.Identifiant(Condense(jeton)));
        EnregistrerSessions();
        return true;
    }

    /// <summary>Type d'avis pour ce destinataire, avec sa description.</summary>
    public static readonly IReadOnlyList<(string Type, string Titre, string Description)> TypesAvis =
    [
        ("externe", "Connexion par code, assistance d'une autre entreprise",
            "Quelqu'un se connecte à un ordinateur de l'entreprise avec son ID et le code, ou reçoit automatiquement l'accès."),
        ("demande", "Demande d'accès ou d'ajout d'un ordinateur", "Une demande à accepter ou refuser (elle reste aussi dans Ordinateurs en attente)."),
        ("attente", "Ordinateur en attente", "Un ordinateur inscrit attend d'être rangé dans le carnet."),
        ("invitation", "Invitation acceptée", "Une personne invitée a créé son compte."),
        ("droits", "Changements de droits", "Accès donnés ou retirés, type de compte changé."),
    ];

    public static readonly byte[] EtiquetteCle = "ElneRel-Appareil-1"u8.ToArray();
    private static readonly TimeSpan DureeSession = TimeSpan.FromHours(12);
    private static readonly TimeSpan DureeSessionCourte = TimeSpan.FromHours(1);
    private static readonly TimeSpan DureeAppareil = TimeSpan.FromDays(30);
    public static readonly TimeSpan DureeInvitation = TimeSpan.FromHours(48);

    /// <summary>
    /// Builds a successful reply whose standard output is the given text.
    /// </summary>
    internal static Reponse ReponseTexte(string texte) => new()
    {
        Ok = true,
        SortieStandard = texte,
    };

    /// <summary>
    /// Optional lists stay null when absent, and an account defaults to a fixed enterprise with no
    /// admin or super rights.
    /// </summary>
    public sealed record Compte(
        string Login, string Nom, string Sel, string Condense, string SecretTotp,
        bool Actif,
        bool Admin = false,
        string Entreprise = "valtavio",
        bool Super = false,
        List<Acces>? Acces = null, List<Appareil>? Appareils = null, List<CleAppareil>? Cles = null,
        Invitation? Invitation = null,
        Agent? Agent = null,
        List<string>? Avis = null, bool? SansCode = null,
        long RevoqueParIdAvant = 0);

    public sealed record Appareil(string Condense, string Nom, DateTime Expire);

    public sealed record CleAppareil(string Cle, string Nom, DateTime Ajoutee);

    /// <summary>
    /// Accès d'un compte : entreprise, dossier, poste.
    /// </summary>
    public sealed partial record Acces(string Entreprise, string? Dossier = null, string? Pc = null, bool Voir = false);
}
