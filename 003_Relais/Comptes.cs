using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>Comptes du relais : utilisateurs, administrateurs et super-administrateurs. Chaque operation lit le fichier,
/// agit, puis le reecrit.</summary>
public sealed partial class Comptes(string fichier)
{
    private readonly string _fichier = fichier;
    public const string Maison = "valtavio";
    private const int Iterations = 210_000;
    private const int AppareilsMax = 10;

    private readonly Blocages _blocages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Blocages _blocagesSansCode = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Les comptes se lisent, se modifient puis se reecrivent en bloc : deux ecritures entrelacees
    /// ecraseraient l'une. Objet dedie, pas <c>lock (this)</c>.</summary>
    private readonly object _verrouComptes = new();
    private readonly object _verrouEntreprises = new();

    public const string PrefixeAgent = "gfa_";
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    public const int DemandesMax = 100;

    /// <summary>Sessions ouvertes par les comptes.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SessionOuverte> _sessions = ChargerSessions(fichier);

    private DateTime _sessionsEcrites = DateTime.UtcNow;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DroitAdmin> _adminLimite = new(StringComparer.Ordinal);

    private readonly Dictionary<string, long> _periodesTotp = new(StringComparer.OrdinalIgnoreCase);

    private readonly Blocages _echecsTotp = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Vrai sauf si le compte refuse le reglage sans code ou si son entreprise le refuse.</summary>
    public static bool SansCodePermis(Compte c, Entreprise e) => c.SansCode != false && !e.SansCodeRefuse;

    /// <summary>Vrai si le compte a choisi de recevoir les avis de ce type.</summary>
    public static bool VeutAvis(Compte c, string type) => c.Avis?.Contains(type, StringComparer.Ordinal) == true;

    /// <summary>Active ou desactive un type d'avis pour un compte.</summary>
    public string? ReglerAvis(string login, string type, bool actif)
    {
        if (!TypesAvis.Any(t => t.Item1 == type)) return $"type d'avis inconnu : {type}";
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login, out var c)) return $"compte {login} inconnu";
        var avis = (c.Avis ?? []).Where(a => a != type).ToList();
        if (actif) avis.Add(type);
        comptes[c.Login] = c with { Avis = avis.Count > 0 ? avis : null };
        Ecrire(comptes);
        return null;
    }

    /// <summary>Choix de l'entreprise ; a defaut, seule la maison accepte hors carnet.</summary>
    public static bool AccepteHorsCarnet(Entreprise e) => e.HorsCarnet ?? Meme(e.Code, Maison);

    public Avatars Avatars { get; } = new(fichier);
    public Logos Logos { get; } = new(fichier);
    public static string Json<T>(T valeur) => JsonSerializer.Serialize(valeur);

    /// <summary>Droit de <paramref name="qui"/> pour l'ordinateur <paramref name="pc"/> au dossier <paramref name="dossier"/> de l'entreprise.</summary>
    public static bool Peut(Identite? qui, string entreprise, string pc, string dossier)
    {
        if (qui == null || AdministreLesPc(qui, entreprise) || qui.Acces == null && Meme(qui.Entreprise, entreprise)) return true;
        return qui.Acces?.Any(a => a.Couvre(entreprise, pc, dossier)) == true;
    }

    /// <summary>Super-administrateurs, et administrateurs de cette entreprise.</summary>
    private static bool AdministreLesPc(Identite qui, string entreprise) =>
        qui.Super || qui.Admin && Meme(qui.Entreprise, entreprise);

    /// <summary>Vrai quand toutes les lignes d'acces du compte portant sur (entreprise, pc, dossier) ne laissent que
    /// <see cref="Acces.Voir"/> : il pourra ouvrir la fenetre et lire les mesures, mais ni agir ni piloter.
    /// Un acces total sur le meme perimetre prime. Un administrateur ou quelqu'un sans liste (<see cref="Identite.Acces"/> null)
    /// n'est jamais en vue seule.</summary>
    public static bool SeulementVoir(Identite? qui, string entreprise, string pc, string dossier) =>
        qui?.Acces != null
        && !AdministreLesPc(qui, entreprise)
        && !qui.Acces.Any(a => !a.Voir && a.Couvre(entreprise, pc, dossier));

    /// <summary>Gere les comptes d'une entreprise : ses administrateurs, les administrateurs VALTAVIO pour les autres.</summary>
    public static bool Gere(Identite? qui, string entreprise) => qui == null || qui.Super || qui.Admin && Meme(qui.Entreprise, entreprise);

    public static bool Range(Identite? qui, string entreprise) =>
        qui == null || AdministreLesPc(qui, entreprise) || qui.Acces == null && Meme(qui.Entreprise, entreprise);

    /// <summary>Vrai si la ligne d'historique (<c>… UTC  [entreprise]  événement</c>) est dans le périmètre d'un compte
    /// qui n'en voit pas tout : d'une entreprise de ses accès, elle le nomme, ou nomme un PC ou un dossier de ses accès
    /// (toute l'entreprise pour un accès sans dossier ni PC).</summary>
    public static bool DansPérimètre(string ligne, Identite qui)
    {
        int debut = ligne.IndexOf("  [", StringComparison.Ordinal), fin = debut < 0 ? -1 : ligne.IndexOf("]  ", debut, StringComparison.Ordinal);
        if (fin < 0) return false;
        string entreprise = ligne[(debut + 3)..fin], evenement = ligne[(fin + 3)..];
        bool nomme = evenement.Contains(qui.Login, StringComparison.OrdinalIgnoreCase) || evenement.StartsWith(qui.Nom + " ", StringComparison.Ordinal) || evenement.Contains(" de " + qui.Nom, StringComparison.Ordinal);
        if (nomme && Meme(entreprise, qui.Entreprise)) return true;
        bool Couvre(Acces a) => a.Pc is { } pc ? evenement.Contains(pc, StringComparison.OrdinalIgnoreCase)
            : a.Dossier is not { } dossier || evenement.Contains(dossier, StringComparison.OrdinalIgnoreCase);
        return qui.Acces?.Any(a => Meme(a.Entreprise, entreprise) && (nomme || Couvre(a))) == true;
    }

    private static bool Meme(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Maintenant = UtcNow, ou l'heure que donne un test.</summary>
    public Func<DateTime> Maintenant { get; init; } = () => DateTime.UtcNow;

    public Dictionary<string, Compte> Lire()
    {
        var comptes = Stockage.Courant.LireDictionnaire<Compte>("comptes", _fichier);
        // Ancien format sans super-administrateur : les administrateurs de la maison le deviennent.
        if (!comptes.Values.Any(c => c.Super))
            foreach (var c in comptes.Values.Where(c => c.Admin && c.Entreprise == Maison).ToList())
                comptes[c.Login] = c with { Super = true };
        return comptes;
    }

    /// <summary>Prend le verrou des comptes : deux lectures-puis-ecritures entrelacees ecraseraient l'une.</summary>
    private VerrouComptes VerrouillerComptes()
    {
        System.Threading.Monitor.Enter(_verrouComptes);
        return new VerrouComptes(_verrouComptes);
    }

    /// <summary>Ecriture sous le verrou des comptes, et seulement la.</summary>
    private void Ecrire(Dictionary<string, Compte> comptes)
    {
        if (!System.Threading.Monitor.IsEntered(_verrouComptes))
            throw new InvalidOperationException("comptes ecrits hors du verrou des comptes");
        Stockage.Courant.EcrireDictionnaire("comptes", _fichier, comptes);
    }

    /// <summary>Applique une modification a un compte existant. Faux s'il n'existe pas.</summary>
    private bool ChangerCompte(string login, Func<Compte, Compte> changer)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login, out var c)) return false;
        comptes[c.Login] = changer(c);
        Ecrire(comptes);
        return true;
    }

    /// <summary>Cree ou remplace un compte et rend sa clef.</summary>
    public string Ajouter(string login, string nom, string motDePasse, bool admin, string entreprise = Maison, bool super = false)
    {
        var sel = RandomNumberGenerator.GetBytes(16);
        var clef = Base32(RandomNumberGenerator.GetBytes(20));
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        // Un compte recree garde ses acces.
        List<Acces>? acces = comptes.TryGetValue(login, out var ancien) ? ancien.Acces : admin || super ? null : [];
        comptes[login] = new Compte(login, nom, Convert.ToBase64String(sel), Convert.ToBase64String(Condenser(motDePasse, sel)),
            clef, true, admin || super, entreprise, super, acces, null, null, null, null, null, null, 0);
        Ecrire(comptes);
        return clef;
    }

    /// <summary>L'adresse e-mail trimee et en minuscules, de forme contenu@domaine.xx, sans espace. Nulle si invalide.</summary>
    public static string? Email(string? texte)
    {
        string tronque = (texte ?? "").Trim().ToLowerInvariant();
        int arobase = tronque.IndexOf('@');
        if (arobase <= 0 || arobase != tronque.LastIndexOf('@') || tronque.IndexOf('.', arobase) <= arobase + 1 || tronque.EndsWith('.') || tronque.Any(char.IsWhiteSpace)) return null;
        return !MailAddress.TryCreate(tronque, out var ad) || ad.Address != tronque ? null : tronque;
    }

    /// <summary>Renomme un compte, sans toucher a rien d'autre (mot de passe, acces, mesures).</summary>
    public string? Renommer(string login, string nom)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login, out var c)) return $"compte {login} inconnu";
        if (string.IsNullOrWhiteSpace(nom)) return "nom vide";
        comptes[c.Login] = c with { Nom = nom.Trim() };
        Ecrire(comptes);
        return null;
    }

    /// <summary>Nouvelle adresse e-mail d'un compte, qui en est l'identifiant.</summary>
    public string? ChangerEmail(string login, string email)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login, out var c)) return $"compte {login} inconnu";

        if (comptes.ContainsKey(email) && !email.Equals(c.Login, StringComparison.OrdinalIgnoreCase))
            return $"l'identifiant {email} est deja pris";

        comptes.Remove(c.Login);
        comptes[email] = c with { Login = email };
        Ecrire(comptes);
        return null;
    }

    /// <summary>Donne (<paramref name="donner"/>) ou retire un acces. Refuse de retirer un acces absent.</summary>
    public string? ChangerAcces(string login, Acces acces, bool donner)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login, out var c)) return $"compte {login} inconnu";
        if (!Entreprises().ContainsKey(acces.Entreprise)) return $"entreprise inconnue : {acces.Entreprise}";

        var liste = c.Acces ?? new List<Acces>();
        var suivantes = liste.Where(a => !Meme(a.Entreprise, acces.Entreprise) || !Meme(a.Dossier, acces.Dossier) || !Meme(a.Pc, acces.Pc)).ToList();
        if (donner) suivantes.Add(acces);
        else if (suivantes.Count == liste.Count) return $"{login} n'a pas l'acces {acces}";

        comptes[c.Login] = c with { Acces = suivantes };
        Ecrire(comptes);
        return null;
    }

    public bool Supprimer(string login)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        bool retire = comptes.Remove(login);
        Ecrire(comptes);
        return retire;
    }

    /// <summary>Texte simple des droits. Jamais le mot de passe ni ses condensats.</summary>
    public string Decrire(Identite qui)
    {
        var entreprise = Entreprises().GetValueOrDefault(qui.Entreprise);
        var role = qui.Super ? "super-administrateur (VALTAVIO)" : qui.Admin ? "administrateur de l'entreprise" : "utilisateur";
        var portee = qui.Super ? "toutes les entreprises et tous leurs ordinateurs"
            : qui.Admin || qui.Acces == null ? "tous les ordinateurs de l'entreprise"
            : qui.Acces.Count == 0 ? "aucun (demander à l'administrateur)" : string.Join(", ", qui.Acces);
        return $"Compte : {qui.Nom} <{qui.Login}>\nEntreprise : {entreprise?.Nom ?? qui.Entreprise} ({qui.Entreprise}), " +
               $"licence {(entreprise?.Active == false ? "désactivée" : "active")}\nRôle : {role}\nAccès : {portee}";
    }

    /// <summary>Les memes droits, en JSON (<see cref="Moi"/>).</summary>
    public string DecrireJson(Identite qui)
    {
        var entreprise = Entreprises().GetValueOrDefault(qui.Entreprise);
        var avis = Lire().GetValueOrDefault(qui.Login)?.Avis ?? [];
        // null = jamais limite.
        DateTime? limite = qui.Limite is { } texte ? FinLimite(texte) : null;
        return Json(new Moi(qui.Login, qui.Nom, qui.Entreprise, entreprise?.Nom ?? qui.Entreprise, entreprise?.Active ?? true,
            qui.Admin, qui.Super, qui.Acces, entreprise?.Ia ?? false, entreprise?.ValiderExternes ?? false, avis, limite, entreprise?.SansCodeRefuse ?? false));
    }

    private string? ReglerSansCodeCompte(Identite qui, string login, bool permis)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login, out var ligne) || !Gere(qui, ligne.Entreprise)) return $"compte {login} inconnu";
        comptes[ligne.Login] = ligne with { SansCode = permis ? null : false };
        Ecrire(comptes);
        return null;
    }
    public string? Deconnecter(string login)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login, out var c)) return $"compte {login} inconnu";
        comptes[c.Login] = c with { Appareils = null, Cles = null };
        Ecrire(comptes);
        FermerSessions(c.Login);
        return null;
    }

    /// <summary>Referme les sessions ouvertes par le compte.</summary>
    private void FermerSessions(string login)
    {
        foreach (var (cle, session) in _sessions)
            if (Meme(session.Login, login)) _sessions.TryRemove(cle, out _);
        EnregistrerSessions();
    }

    /// <summary>Vrai si une entreprise garde au moins un autre administrateur actif apres retrait de <paramref name="c"/>.</summary>
    private static bool AutreAdministrateur(Dictionary<string, Compte> comptes, Compte c) =>
        comptes.Values.Any(a => !Meme(a.Login, c.Login) && a.Actif && a.Admin && a.Agent == null
            && a.Invitation == null && Meme(a.Entreprise, c.Entreprise));

    public string? Suspendre(Identite qui, string login, bool suspendre)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login, out var c) || !Gere(qui, c.Entreprise) || (c.Super && !qui.Super))
            return $"compte {login} inconnu";
        if (Meme(c.Login, qui.Login)) return "impossible de suspendre son propre compte";
        if (c.Agent != null) return "un agent IA se suspend dans Agents IA";
        if (suspendre && c.Admin && !AutreAdministrateur(comptes, c))
            return $"{c.Login} est le dernier administrateur de l'entreprise {c.Entreprise} : nommer d'abord un autre administrateur";

        comptes[c.Login] = c with { Actif = !suspendre };
        Ecrire(comptes);
        if (suspendre) FermerSessions(c.Login);
        return null;
    }

    public string? ChangerType(Identite qui, string login, bool admin, string entreprise)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login, out var c) || !Gere(qui, c.Entreprise)) return $"compte {login} inconnu";
        if (c.Agent != null) return "un agent IA n'est jamais administrateur";
        if (c.Super) return "un super-administrateur VALTAVIO ne se change pas ici";

        var cible = string.IsNullOrWhiteSpace(entreprise) ? c.Entreprise : entreprise.Trim().ToLowerInvariant();
        bool change = !Meme(cible, c.Entreprise);
        if (change && !qui.Super) return "seul VALTAVIO change l'entreprise d'un compte";
        if (change && (!Entreprises().TryGetValue(cible, out var e) || !e.Active))
            return $"entreprise inconnue ou desactivee : {cible}";
        if (c.Admin && (!admin || change) && !AutreAdministrateur(comptes, c))
            return $"{c.Login} est le dernier administrateur de l'entreprise {c.Entreprise} : nommer d'abord un autre administrateur";
        if (c.Admin == admin && !change) return $"{c.Login} est deja {(admin ? "administrateur" : "utilisateur")}";

        comptes[c.Login] = c with
        {
            Admin = admin, Entreprise = cible,
            Acces = change ? (c.Acces ?? []).Where(a => !Meme(a.Entreprise, c.Entreprise)).ToList() : c.Acces
        };
        Ecrire(comptes);
        FermerSessions(c.Login);   // le droit se lit a la connexion : la session ouverte decrit l'ancien
        return null;
    }
}
