using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ElneRel.Relais;

/// <summary>
/// Le support direct d'un technicien par ID + code : une SESSION LIMITÉE au périmètre du
/// support — profil de l'utilisateur, C:\NetGlobal et les dossiers ajoutés par
/// l'administrateur du PC — pour les entrées, les fichiers et le chat. Les outils
/// d'administration demandent le code de l'application d'authentification ; une fois
/// attestés dans le billet du relais ("OK {fin} ADMIN {octroi}"), ils restent ouverts tant
/// que le technicien s'en sert (30 min sans usage les referment), 2 h au plus après l'octroi.
/// </summary>
public static class SessionLimitee
{
    /// <summary>Le code est tapé trois fois faux => blocage.</summary>
    public const int EchecsMax = 3;

    public const string Capacite = "limite1";

    public const byte ReveilLimite = 2;

    public const byte MarqueBillet = 0x42;

    public const string Mode = "limite";
    public const string UsageEntrees = "entrees";
    public const string UsageFichiers = "fichiers";
    public const string UsageChat = "chat";
    public const string UsageVideo = "video";

    /// <summary>Le refus des opérations hors session limitée. DemandeCode le reconnaît.</summary>
    public const string Refus = "session limitée au support par ID et code : cette opération demande une connexion avec le code d'authentification";

    /// <summary>Le refus quand le PC est d'une version antérieure au support sans code.</summary>
    public const string RefusPcAncien = "Ce PC doit être mis à jour pour le support sans code d'authentification";

    /// <summary>Le refus quand le compte ou son entreprise désactive le support sans code
    /// d'authentification.</summary>
    public const string RefusDesactive = "le support sans code d'authentification est désactivé pour ce compte ou son entreprise";

    /// <summary>Le refus à la fin de la session limitée.</summary>
    public const string RefusExpiree = "session limitée terminée (8 h sans activité) : se reconnecter";

    /// <summary>Le refus quand les outils d'administration ne sont pas ouverts pour ce PC.</summary>
    public const string RefusAdmin = "outils d'administration : code de l'application d'authentification demandé pour ce PC";

    /// <summary>Le refus quand les outils d'administration se sont refermés faute d'usage récent.</summary>
    public const string RefusAdminExpire = "outils d'administration fermés (30 min sans usage) : code de l'application d'authentification demandé pour ce PC";

    /// <summary>Billet refusé parce que le compte technicien n'a pas la double
    /// authentification active.</summary>
    public const string RefusSansTotp = "Activez la double authentification pour utiliser les outils d'administration";

    /// <summary>L'usage compte-t-il dans l'activité du support ? Entrées vers le PC
    /// seulement, fichiers et chat dans les deux sens.</summary>
    public static bool Utile(string usage, bool versPc) => usage switch
    {
        UsageEntrees => versPc,
        UsageFichiers or UsageChat => true,
        _ => false,
    };

    /// <summary>Les requêtes autorisées pour un technicien en support par ID + code —
    /// rien d'autre ne passe.</summary>
    public static bool Permise(Requete r) => r.Op switch
    {
        "relier" => AssistancePonctuelle.Normaliser(r.Texte ?? "") != null, // une vraie destination seulement
        // « relais » porte un code : seul son format est vérifié, le reste est refusé.
        "relais" or "attester-code" => AssistancePonctuelle.Normaliser(r.Texte ?? "") != null,
        "recents-code" => true,
        "liaison-bilan" or "activite" or "moi" or "deconnexion" => true,
        "logo-entreprise" => true,
        "elever" => AssistancePonctuelle.Normaliser(r.Texte ?? "") != null,
        _ => false,
    };

    /// <summary>Les OPÉRATIONS que le PC accepte d'une connexion du support limité.</summary>
    public static bool PermiseAuPc(string op) => op.ToLowerInvariant() switch
    {
        "ping" or "info" or "chat" or "stat" or "ecran" or "mkdir"
            or "ecran-complet" or "affichage" or "confidentialite" or "autorisation"
            or "dessin" or "entree" or "son"
            or "get" or "put" or "p2p" or "presse-papiers" or "journal"
            or "ls" or "rm" or "mv" => true,
        _ => false,
    };

    public static string Identifiant(string condenseJeton)
    {
        byte[] d = SHA256.HashData(Encoding.UTF8.GetBytes("ElneRel-Limite-1|" + condenseJeton));
        return Convert.ToHexString(d)[..32];
    }

    /// <summary>
    /// L'en-tête du flux du PC du support : "LIMITE &lt;id&gt; &lt;finBillet&gt;" et,
    /// quand le relais a attesté l'octroi d'administration, "LIMITE &lt;id&gt; &lt;finBillet&gt; ADMIN &lt;octroi&gt;"
    /// (instants Unix, secondes entières).
    /// </summary>
    public static string EnTete(string identifiant, DateTime finBillet, DateTime? admin = null) =>
        $"LIMITE {identifiant} {Unix(finBillet)}" + (admin is { } a ? $" ADMIN {Unix(a)}" : "") + "\n";

    private static string Unix(DateTime t) =>
        new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

    private static DateTime? DeUnix(string s) =>
        long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out long v) ? DateTimeOffset.FromUnixTimeSeconds(v).UtcDateTime : null;

    /// <summary>L'instant d'octroi d'administration de l'en-tête LIMITE d'une ligne
    /// ("LIMITE &lt;id&gt; &lt;fin&gt; ADMIN &lt;octroi&gt;"). null si le format ne correspond pas.</summary>
    public static DateTime? LireAdminEnTete(string? ligne)
    {
        string[] f = ligne?.Trim().Split(' ') ?? [];
        string? texte = f is [var p, { Length: 32 }, _, "ADMIN", var a] && p == "LIMITE" ? a : null;
        return texte == null ? null : DeUnix(texte);
    }

    public static (string Id, DateTime FinBillet)? LireEnTete(string? ligne)
    {
        string[] f = ligne?.Trim().Split(' ') ?? [];
        if (f.Length < 3 || f[0] != "LIMITE" || f[1] is not { Length: 32 }) return null;
        if (f[3..] is not ([] or ["ADMIN", _])) return null;
        return long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out long v)
            ? (f[1], DateTimeOffset.FromUnixTimeSeconds(v).UtcDateTime)
            : null;
    }

    /// <summary>Lit octet par octet jusqu'à la première fin de ligne. null : flux clos
    /// avant la fin de ligne ou en-tête trop long (256 octets).</summary>
    public static async Task<string?> LireLigneAsync(Stream flux, CancellationToken jeton)
    {
        var tampon = new byte[256];
        int lus = 0;
        while (lus < tampon.Length)
        {
            if (await flux.ReadAsync(tampon.AsMemory(lus, 1), jeton).ConfigureAwait(false) == 0) return null;
            if (tampon[lus] == (byte)'\n') return Encoding.ASCII.GetString(tampon, 0, lus);
            lus++;
        }
        return null; // en-tête trop long : flux pas conforme
    }

    /// <summary>
    /// La réponse du relais à une demande de billet : "OK &lt;finBillet&gt;" ou, avec
    /// l'octroi d'administration attesté, "OK &lt;finBillet&gt; ADMIN &lt;octroi&gt;" ;
    /// sinon "FIN" (session expirée
    /// ou échue).
    /// </summary>
    public static string ReponseBillet(DateTime? fin, DateTime? admin = null) =>
        fin is { } f ? $"OK {Unix(f)}" + (admin is { } a ? $" ADMIN {Unix(a)}" : "") + "\n" : "FIN\n";

    /// <summary>L'instant d'octroi d'administration attesté par une réponse de billet, null sinon.</summary>
    public static DateTime? LireAdminBillet(string? ligne)
    {
        string[] f = ligne?.Trim().Split(' ') ?? [];
        string? texte = f is ["OK", _, "ADMIN", var a] ? a : null;
        return texte == null ? null : DeUnix(texte);
    }

    public static DateTime? LireReponseBillet(string? ligne)
    {
        string[] f = ligne?.Trim().Split(' ') ?? [];
        var texte = f is ["OK", _, .. var r] && r is [] or [_, _] and ["ADMIN", _] ? f[1] : null;
        return texte == null ? null : DeUnix(texte);
    }

    /// <summary>
    /// La demande du PC du support : "BILLET &lt;id&gt; &lt;pc&gt; &lt;sansUsage&gt; &lt;maintenant&gt; &lt;signature&gt;"
    /// — sansUsage en secondes (-1 si aucun usage), la signature couvre l'étiquette du
    /// billet suivie du message, avec la clé du PC.
    /// </summary>
    public static string DemandeBillet(string identifiant, string pc, TimeSpan? sansUsage, DateTime maintenant, ECDsa cle)
    {
        string message = $"BILLET {identifiant} {pc} {(sansUsage is { } s ? (long)Math.Max(0, s.TotalSeconds) : -1)} {Unix(maintenant)}";
        byte[] preuve = [.. EtiquetteBillet, .. Encoding.UTF8.GetBytes(message)];
        return message + " " + Convert.ToBase64String(cle.SignData(preuve, HashAlgorithmName.SHA256));
    }

    /// <summary>Le résultat de l'analyse d'une demande de billet (Pc = le PC demandeur si
    /// la demande est signée valablement, null sinon).</summary>
    public sealed record DemandeBilletLue(string Identifiant, string? Pc, TimeSpan? SansUsage);

    /// <summary>
    /// L'analyse d'une demande de billet : la forme courte "BILLET &lt;id&gt;" et la forme
    /// signée ; une signature invalide, trop ancienne ou à clé inconnue rend la demande
    /// sans PC ni durée sans usage.
    /// </summary>
    public static DemandeBilletLue? LireDemandeBillet(string ligne, Func<string, string?> clePc, DateTime maintenant)
    {
        string[] f = ligne?.Trim().Split(' ') ?? [];
        if (f is ["BILLET", { Length: 32 } id]) return new(id, null, null);
        if (f is not ["BILLET", { Length: 32 } id2, var pc, var sans, var instant, var sig]) return null;
        var resultat = new DemandeBilletLue(id2, null, null);
        if (!long.TryParse(sans, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long secondesSans)
            || DeUnix(instant) is not { } maintenantPc
            || (maintenantPc - maintenant).Duration() > EtatPc.Fraicheur
            || clePc(pc) is not { } cleB64) return resultat;
        try
        {
            using var cle = ECDsa.Create();
            ClePc.ImporterCanonique(cle, Convert.FromBase64String(cleB64));
            string message = string.Join(' ', f[..5]);
            if (AssistancePonctuelle.IdDe(Convert.FromBase64String(cleB64)) != pc) return resultat;
            byte[] preuve = [.. EtiquetteBillet, .. Encoding.UTF8.GetBytes(message)];
            if (!cle.VerifyData(preuve, Convert.FromBase64String(sig), HashAlgorithmName.SHA256)) return resultat;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return resultat; }
        return new(id2, pc, secondesSans < 0 ? null : TimeSpan.FromSeconds(secondesSans));
    }

    /// <summary>Le refus d'une opération de fichiers hors du périmètre du support, null si
    /// elle est permise.</summary>
    public static string? RefusFichiers(Requete r, IReadOnlyList<string> racines, Func<string, bool>? estLien = null)
    {
        bool permis = r.Op switch
        {
            "ls" or "stat" => Decider(r.Chemin ?? ".") != PerimetreSupport.Acces.Interdit,
            "get" => Decider(r.Chemin) == PerimetreSupport.Acces.Permis,
            "rm" or "put" or "mkdir" => PerimetreSupport.Modifiable(r.Chemin ?? "", racines, estLien),
            "mv" => PerimetreSupport.Modifiable(r.Chemin ?? "", racines, estLien)
                && PerimetreSupport.Modifiable(r.Vers ?? "", racines, estLien),
            _ => true,
        };
        return permis
            ? null
            : "session limitée : ce dossier est en dehors du support (profil de l'utilisateur, C:\\NetGlobal et les dossiers ajoutés par l'administrateur du PC) ; les outils d'administration (code de l'application d'authentification, pour ce PC) ouvrent tout le PC";

        PerimetreSupport.Acces Decider(string? chemin) => PerimetreSupport.Decider(chemin ?? "", racines, estLien);
    }

    /// <summary>Le message est-il un refus qui demande le code d'authentification ?</summary>
    public static bool DemandeCode(string? message) =>
        message != null
        && (message.Contains(Refus, StringComparison.Ordinal)
            || message.Contains(RefusAdmin, StringComparison.Ordinal)
            || message.Contains(RefusAdminExpire, StringComparison.Ordinal));

    /// <summary>Les outils d'administration sont ouverts : octroi de moins de AdminMax et
    /// dernière activité (ou l'octroi) de moins de AdminInactivite.</summary>
    public static bool AdminOuvert(DateTime? octroi, DateTime? derniere, DateTime maintenant)
    {
        if (octroi is not { } o || maintenant - o > AdminMax) return false;
        DateTime depuis = derniere is { } d && d > o ? d : o;
        return maintenant - depuis <= AdminInactivite;
    }

    /// <summary>Le refus d'une opération au PC, null si elle passe.</summary>
    public static string? RefusPc(string op, bool liaisonAdmin, bool adminOuvert)
    {
        if (PermiseAuPc(op)) return null;
        if (!liaisonAdmin) return Refus;
        return adminOuvert ? null : RefusAdminExpire;
    }

    public static readonly TimeSpan Duree = TimeSpan.FromHours(8);
    public static readonly TimeSpan Avertissement = TimeSpan.FromMinutes(15);

    /// <summary>Durée d'un billet du relais pour une session limitée.</summary>
    public static readonly TimeSpan DureeBillet = TimeSpan.FromMinutes(15);

    /// <summary>Cadence des requêtes de billet : bien en avance sur DureeBillet.</summary>
    public static readonly TimeSpan RenouvellementBillet = TimeSpan.FromMinutes(1);

    public static readonly TimeSpan RapportActivite = TimeSpan.FromMinutes(1);

    /// <summary>L'administration pendant le support : refermée après 30 min sans usage,
    /// 2 h au plus après l'octroi.</summary>
    public static readonly TimeSpan AdminInactivite = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan AdminMax = TimeSpan.FromHours(2);

    /// <summary>Étiquette de la signature d'un billet : sépare ce contexte des autres
    /// usages de la clé signée du PC.</summary>
    private static readonly byte[] EtiquetteBillet = "ElneRel-Billet-1"u8.ToArray();
    public static readonly TimeSpan Blocage = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Les COMPTEURS d'activité du technicien : octets d'entrées, de fichiers et de chat.
    /// </summary>
    public sealed record Compteurs(long Entrees, long Fichiers, long Chat)
    {
        public bool Utiles => Entrees > 0 || Fichiers > 0 || Chat > 0;
    }
}
