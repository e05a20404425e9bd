using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace ElneRel.Relais;

/// <summary>Ce qui décide du sens d'un transfert et du libellé de menu, selon ce qui est ouvert et ce qu'on désigne.</summary>
/// <remarks>Partagé par la fenêtre et la boîte d'adresse : un seul endroit pour la règle, deux pour l'afficher.</remarks>
public static class RegleTransferts
{
    /// <summary>Au-delà, le transfert demande une confirmation explicite.</summary>
    public const long GrosOctets = 1_073_741_824;            // 1 Gio

    public const int GrosFichiers = 1000;

    /// <summary>Le dossier d'arrivée : celui qui est désigné s'il y en a un, sinon celui qui est ouvert.</summary>
    public static string Destination(string dossierOuvert, string dossierSurvole)
        => string.IsNullOrEmpty(dossierSurvole) ? dossierOuvert : dossierSurvole;

    /// <summary>Le nom court d'un dossier pour un libellé de menu : celui de « C:\Temp\Photos » est « Photos ».</summary>
    public static string NomDossier(string chemin)
    {
        string t = chemin.TrimEnd('\\', '/');
        int i = t.LastIndexOfAny(['\\', '/']);
        if (t.Length == 0) return chemin;
        return i >= 0 ? t[(i + 1)..] : t.EndsWith(':') ? t + "\\" : t;   // c:\  -> c:\
    }

    /// <summary>Envoyer, côté émetteur. La cible est toujours un dossier : on ne choisit pas un nom de fichier.</summary>
    public static string LibelleEnvoi(string dossierLabas) => "Envoyer vers " + NomDossier(dossierLabas);

    /// <summary>Recevoir, côté destinataire : le dossier d'arrivée est celui où l'on est.</summary>
    public static string LibelleReception(string dossierIci) => "Recevoir dans " + dossierIci;

    /// <summary>Un transfert est gros s'il dépasse 1 Gio ou 1000 fichiers : il demande une confirmation explicite.</summary>
    public static bool Gros(long octets, int fichiers) => octets > GrosOctets || fichiers > GrosFichiers;

    /// <summary>La question posée avant un gros transfert, annoncée par le programme qui envoie et par celui qui reçoit : le nom se lit, les octets aussi.</summary>
    public static string QuestionGros(bool envoi, string nom, long octets, int fichiers, string destination, string pc)
        => envoi
            ? $"Envoyer {nom} ({Lisible(octets)}, {Nombre(fichiers)} fichier{(fichiers > 1 ? "s" : "")}) vers {destination} sur {pc} ?"
            : $"Recevoir {nom} ({Lisible(octets)}, {Nombre(fichiers)} fichier{(fichiers > 1 ? "s" : "")}) de {pc} dans {destination} ?";

    /// <summary>Faut-il confirmer un envoi : oui dès qu'un transfert est déjà en cours.</summary>
    public static bool ConfirmationRequise(int transfertsActifs) => transfertsActifs > 0;

    /// <summary>Octets en valeur lisible, pour le panneau et la confirmation.</summary>
    public static string Lisible(long octets) =>
        octets switch
        {
            < 1024          => $"{octets} o",
            < 1_048_576     => (octets / 1024.0).ToString("0.0", Fr) + " Ko",
            < 1_073_741_824 => (octets / 1_048_576.0).ToString("0.0", Fr) + " Mo",
            _               => (octets / 1_073_741_824.0).ToString("0.00", Fr) + " Go"
        };

    /// <summary>Un nombre lisible : espaces pour les milliers.</summary>
    public static string Nombre(long n)
    {
        var nf = (NumberFormatInfo)CultureInfo.GetCultureInfo("fr-FR").NumberFormat.Clone();
        nf.NumberGroupSeparator = " ";
        return n.ToString("#,0", nf);
    }

    /// <summary>« 4 827 / 10 076 fichiers » pour la ligne du panneau.</summary>
    public static string Compteur(int courant, int total) =>
        $"{Nombre(courant)} / {Nombre(total)} fichier{(total > 1 ? "s" : "")}";

    /// <summary>
    /// L'identifiant à neuf chiffres tel qu'on le lit : « 123 456 789 », qu'on saisit pour s'adresser à un poste.
    /// Un titre ou une adresse passent tels quels.
    /// </summary>
    public static string Id(string client) =>
        client.Length == 9 && client.All(char.IsAsciiDigit)
            ? $"{client[..3]} {client[3..6]} {client[6..]}"
            : client;

    /// <summary>
    /// Ce qui s'affiche pour un correspondant : « ID 123 456 789 (titre) », ou le seul identifiant quand le titre
    /// en est la répétition.
    /// </summary>
    public static string Pc(string client, string titre)
    {
        if (client.Length != 9 || !client.All(char.IsAsciiDigit)) return titre;
        return TitreEstId(client, titre) ? "ID " + Id(client) : $"ID {Id(client)} ({titre})";
    }

    /// <summary>Le titre est l'identifiant : le sien ou un pair que l'on a ajouté par le sien (« ID »), avec ou sans les espaces.</summary>
    public static bool TitreEstId(string client, string titre)
    {
        string t = titre.Trim();
        if (t.StartsWith("ID", StringComparison.OrdinalIgnoreCase)) t = t[2..];
        return t.Replace(" ", "", StringComparison.Ordinal).Trim() == client;
    }

    /// <summary>« Vraie recherche -> Nouveau dossier » pour le panneau de suivi.</summary>
    public static string Trajet(string source, string destination) => source + " -> " + destination;

    /// <summary>Par le serveur, si le pont n'a pas pu s'établir, ou en direct : selon l'adresse par laquelle le pair nous joint.</summary>
    public static string Mode(IPAddress? distant) => distant is null ? "par le serveur" : Locale(distant) ? "direct (réseau local)" : "direct (P2P)";

    // Le réseau d'où on nous joint : locaux si l'adresse est de la même maison que nous (Wi-Fi ou Ethernet).
    // Pris en IPv4 (IPv4-mappé en IPv6), ou loopback, link-local ou ULA en IPv6.
    private static bool Locale(IPAddress a)
    {
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (IPAddress.IsLoopback(a)) return true;

        if (a.AddressFamily == AddressFamily.InterNetworkV6)
            return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || (a.GetAddressBytes()[0] & 0xFE) == 0xFC;

        byte[] o = a.GetAddressBytes();
        return o[0] == 10                                              // 10.0.0.0/8
            || (o[0] == 172 && o[1] is >= 16 and <= 31)                // 172.16.0.0/12
            || (o[0] == 192 && o[1] == 168)                            // 192.168.0.0/16
            || (o[0] == 169 && o[1] == 254);                           // lien local (APIPA)
    }

    /// <summary>Chemin coupé au milieu à <paramref name="max"/> caractères, pour un libellé tenu en une ligne dans un menu.</summary>
    public static string TronquerMilieu(string texte, int max)
    {
        if (texte.Length <= max || max < 5) return texte;
        int reste = max - 1, debut = reste / 2 + reste % 2, fin = reste / 2;
        return texte[..fin] + "…" + texte[^debut..];
    }

    /// <summary>« Chemin, 50 Mo sur 12,5 Go, reste ~4 h » pour la ligne du fichier en cours.</summary>
    public static string Resume(string nom, long fait, long total, TimeSpan? reste) =>
        nom + ", " + Lisible(fait) + " sur " + Lisible(total) + (reste is { } r ? ", reste " + Reste(r) : "") + ".";

    private static string Reste(TimeSpan r) =>
        r.TotalHours >= 1   ? $"{(int)r.TotalHours} h {r.Minutes:00}"
      : r.TotalMinutes >= 1 ? $"{(int)r.TotalMinutes} min"
      :                       $"{Math.Max(1, (int)r.TotalSeconds)} s";

    // ── Choisir une destination ──────────────────────────────────────────────

    /// <summary>Un choix possible sur l'autre poste : une chaîne de transfert pour le menu, un libellé en clair pour qui n'y connaît rien.</summary>
    public sealed record AccesDistant(string Nom, string Chemin, string? Detail, double? Occupe = null,
        string? Complet = null);

    /// <summary>Disque indiqué par le poste servant : sa capacité donne le remplissage, son étiquette le libellé qu'on lit dans l'Explorateur.</summary>
    public static AccesDistant Disque(string racine, long libre, long total) =>
        new($"Disque {racine.TrimEnd('\\')}", racine,
            total > 0 ? Arrondi(libre) + " libres / " + Arrondi(total) : null,
            total > 0 ? Math.Clamp(1 - (double)libre / total, 0, 1) : null,
            total > 0 ? $"Disque {racine.TrimEnd('\\')} ({racine}) : {Lisible(libre)} libres sur {Lisible(total)}"
                      : "Disque " + racine.TrimEnd('\\') + " (" + racine + ")");

    /// <summary>1,5 Go pour la carte, 912 Go : la ligne « X libres / Y » tient au pixel près ; l'info-bulle garde l'octet.</summary>
    public static string Arrondi(long octets)
    {
        string Unite(double v, string u) => (v >= 10 ? Math.Round(v).ToString("0", Fr) : v.ToString("0.0", Fr)) + " " + u;
        return octets switch
        {
            >= 1_099_511_627_776 => Unite(octets / 1_099_511_627_776.0, "To"),
            >= GrosOctets        => Unite(octets / 1_073_741_824.0, "Go"),
            >= 1_048_576         => Unite(octets / 1_048_576.0, "Mo"),
            _                    => Lisible(octets)
        };
    }

    /// <summary>L'accueil d'un poste : ses racines (la sienne d'abord, <c>/</c> fermant la liste) et leur séparateur.</summary>
    public static (string Separateur, List<AccesDistant> Acces)? AccesDistants(InfoSysteme? info,
        IEnumerable<AccesDistant>? dossiers = null)
    {
        if (info is null) return null;

        var acces = new List<AccesDistant>(dossiers ?? []);
        if (info.Disques.Any(d => d.Nom.Length >= 2 && d.Nom[1] == ':')
            || info.Os.Contains("Windows", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var d in info.Disques.Where(d => d.Nom.Length >= 2 && d.Nom[1] == ':'))
            {
                var racine = d.Nom.TrimEnd('\\') + "\\";
                if (!acces.Any(a => a.Chemin.Equals(racine, StringComparison.OrdinalIgnoreCase)))
                    acces.Add(Disque(racine, d.LibreMo * 1_048_576L, d.TotalMo * 1_048_576L));
            }
            return ("\\", acces);
        }

        if (info.Utilisateur is { Length: > 0 } u && u != "root"
            && !acces.Any(a => a.Nom == "Dossier personnel"))
            acces.Insert(0, new AccesDistant("Dossier personnel", "/home/" + u, null));
        acces.Add(new AccesDistant("Racine (/)", "/", null));
        return ("/", acces);
    }

    /// <summary>Le chemin donné dans le séparateur de l'autre poste, ou <c>null</c> si cela ne va pas.</summary>
    public static string? CheminNatif(string chemin, string separateur, string? disque)
    {
        if (separateur == "\\")
        {
            if (chemin.Length >= 2 && chemin[1] == ':') return chemin.Replace('/', '\\');
            if (!chemin.StartsWith('/') && !chemin.StartsWith('\\')) return null;
            if (disque is not { Length: >= 2 }) return null;
            return disque.TrimEnd('\\') + "\\" + chemin.TrimStart('/', '\\').Replace('/', '\\');
        }
        return chemin.StartsWith('/') ? chemin : null;
    }

    /// <summary>Le chemin et son fil d'Ariane : chaque segment avec le chemin du dossier qu'il désigne.</summary>
    public static List<(string Nom, string Chemin)> Fil(string chemin)
    {
        bool posix = chemin.StartsWith('/');
        string sep = posix ? "/" : "\\";
        string[] segs = chemin.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        var bout = new List<(string, string)>();
        if (posix) bout.Add(("/", "/"));
        for (int i = 0; i < segs.Length; i++)
            bout.Add((segs[i], posix ? "/" + string.Join('/', segs[..(i + 1)])
                                 : i == 0 ? segs[0] + sep : string.Join(sep, segs[..(i + 1)])));
        return bout;
    }

    // ── Boîte de progression du panneau ───────────────────────────────────────

    /// <summary>« 42 s », « 5 min » ou « 2 h 04 » : la durée du reste, pour qui ne lit pas les secondes.</summary>
    public static string DureeCourte(TimeSpan d) =>
        d.TotalSeconds < 60  ? Math.Max(1, (int)Math.Round(d.TotalSeconds)) + " s" :
        d.TotalHours   < 1   ? (int)d.TotalMinutes + " min" :
                               (int)d.TotalHours + " h " + d.Minutes.ToString("00");

    /// <summary>Pourcent, octets faits sur total, et ce qu'il reste au rythme réel : le débit moyen, sans la queue du début.</summary>
    public static (string Valeur, string Debit) Progression(long faits, long total, long reels, TimeSpan ecoule, DateTime maintenant)
    {
        double bps = Math.Max(0L, reels) / Math.Max(0.1, ecoule.TotalSeconds);
        string valeur = total > 0
            ? (int)Math.Min(100, faits * 100 / total) + " % · " + Lisible(faits) + " / " + Lisible(total)
            : Lisible(faits);
        string debit = bps >= 1 ? Lisible((long)bps) + "/s" : "";
        if (total > faits && bps >= 1)
        {
            // L'heure d'arrivée s'affiche quand le reste dépasse une minute.
            var rem = TimeSpan.FromSeconds((total - faits) / bps);
            debit += " · reste " + DureeCourte(rem) + (rem >= TimeSpan.FromMinutes(1)
                ? " (fin vers " + (maintenant + rem).ToString("H' h 'mm") + ")" : "");
        }
        return (valeur, debit);
    }

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
}
