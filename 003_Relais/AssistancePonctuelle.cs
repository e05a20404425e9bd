using System.Buffers.Binary;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// Les codes d'assistance ponctuelle. Le poste choisit son code à 6 chiffres à l'ouverture
/// de la session, « Nouveau code » le change quand il veut. Tant qu'une intervention se
/// fait, le code sert aussi aux reconnexions : chaque code distribué ouvre une garde, qui se
/// prolonge tant qu'une connexion technicienne la tient. Les gardes et les anciens codes
/// sont retenus sur disque, chiffrés au nom de l'utilisateur, et traversent le reboot.
/// Quand le code change ou que la garde s'épuise, il ne sert plus, même gardé sur disque.
/// « Nouveau code » coupe aussi les gardes en cours et révoque les autorisations de
/// reconnexion déjà signées.
/// </summary>
public static class AssistancePonctuelle
{
    // L'identifiant du poste : 9 chiffres tirés de l'empreinte de sa clé publique.
    public static string IdDe(byte[] clePublique) =>
        (BinaryPrimitives.ReadUInt64BigEndian(SHA256.HashData(clePublique)) % 1_000_000_000UL)
        .ToString("D9", System.Globalization.CultureInfo.InvariantCulture);

    // Le code tel qu'il se lit : « 693148392318511 » en « 693 148 392 318 511 ».
    public static string Lisible(string chiffres) => TextesCommuns.Lisible(chiffres);

    // L'identifiant tel qu'on le recopie : espaces et tirets des groupes par trois sautés.
    // null si ce n'est pas un identifiant de 9 chiffres.
    public static string? Normaliser(string? texte)
    {
        if (texte is null)
            return null;
        var chiffres = new string(texte.Where(c => c is not (' ' or '-')).ToArray());
        return chiffres.Length != 9 ||
            !chiffres.All(char.IsAsciiDigit)
            ? null
            : chiffres;
    }

    public const int EssaisMax = 5;

    // Les mutations du code et des gardes se font sous le verrou : plusieurs connexions
    // techniciennes vérifient un code à la fois. L'horloge et le chemin du fichier se
    // changent à chaud, les tests les remplacent le temps de leur scénario.
    private static readonly Lock Verrou = new();
    private static readonly List<(string Code, DateTime Jusqua)> _anciens = [];
    // Les codes changés se retiennent 24 h : un technicien qui présente un code changé
    // apprend pourquoi il ne sert plus.
    private static readonly List<(string Code, DateTime Jusqua)> _changes = [];
    private static List<Entree>? _gardes;
    internal static Func<DateTime> Maintenant { get; set; } = () => DateTime.UtcNow;
    internal static string FichierGardes { get; set; } = Path.Combine(ChiffrementBout.DossierPoste, "codes-gardes.dat");
    // 5 essais par code ne suffisent pas contre la génération de codes : 20 faux codes
    // par jour sur le PC, puis plus aucun code avant le lendemain.
    public const int FauxParJourMax = 20;
    internal static PlafondJour PlafondFaux { get; set; } = new(FauxParJourMax, () => Maintenant());

    /// <summary>Une garde : un code tient le temps d'une intervention, rallongé tant qu'une connexion technicienne le tient utilisé.</summary>
    public static TimeSpan Garde { get; set; } = TimeSpan.FromHours(4);

    /// <summary>Les gardes encore valables, pour le panneau (« code distribué, fin de la garde dans … »).</summary>
    public sealed record CodeGarde(string Code, string Technicien, DateTime? Fin, bool Revoque = false);
    private sealed class Entree
    {
        public required string Code;
        public required string Technicien;
        public int Ouvertes;
        public DateTime Fin;
        public bool Revoque;
        public bool Refuse;
    }

    // Une intervention est en cours tant qu'une connexion technicienne tient une garde.
    public static bool InterventionEnCours
    {
        get
        {
            using var _ = Verrou.EnterScope();
            return Gardes().Any(e => e.Ouvertes > 0);
        }
    }

    // Les gardes valables du poste (panneau « connexions techniciennes »).
    public static IReadOnlyList<CodeGarde> CodesGardes
    {
        get
        {
            using var _ = Verrou.EnterScope();
            return [.. Valables().Select(e => new CodeGarde(e.Code, e.Technicien,
                // Une garde tenue par une connexion n'a pas encore de fin.
                e.Ouvertes > 0 ? null : e.Fin, e.Revoque))];
        }
    }
    // Une garde n'existe que valable : une connexion technicienne la tient, ou elle a une
    // fin encore à venir sans avoir été révoquée. Une garde qui ne l'est plus part dans
    // _anciens.
    private static IEnumerable<Entree> Valables() => Gardes().Where(e => Valable(e) && !e.Refuse);
    private static bool Valable(Entree e) => e.Ouvertes > 0 || (!e.Revoque && Maintenant() < e.Fin);

    private static List<Entree> Gardes()
    {
        _gardes ??= Charger();
        foreach (var e in _gardes.Where(e => !Valable(e)))
            Ancien(e.Code);
        _gardes.RemoveAll(e => !Valable(e));
        return _gardes;
    }

    // Tant que cette étendue vit, la garde du code tient : chaque connexion technicienne
    // ouvre la sienne, et la fermer retire son ouverture sans toucher aux autres.
    public static IDisposable Ouvrir(string? code = null)
    {
        var chiffres = Chiffres(code);
        using var _ = Verrou.EnterScope();
        var e = Gardes().FirstOrDefault(x => x.Code == chiffres) ?? new Entree { Code = chiffres, Technicien = "" };
        if (!_gardes!.Contains(e))
            _gardes.Add(e);
        e.Ouvertes++;
        e.Fin = Maintenant() + Garde;
        Enregistrer();
        return new Fermeture(e);
    }

    // Les gardes tenues par une connexion et non révoquées repoussent leur fin d'une garde.
    internal static void Rafraichir()
    {
        using var _ = Verrou.EnterScope();
        var tenues = Gardes().Where(e => e.Ouvertes > 0 && !e.Revoque).ToList();
        foreach (var e in tenues)
            e.Fin = Maintenant() + Garde;
        if (tenues.Count > 0)
            Enregistrer();
    }

    /// <summary>La garde d'une connexion (<see cref="Ouvrir"/>) a été révoquée.</summary>
    public static bool Revoquee(IDisposable garde)
    {
        using var _ = Verrou.EnterScope();
        return garde is Fermeture f && f.Revoquee;
    }

    private sealed class Fermeture : IDisposable
    {
        private readonly Entree _e;
        public bool Revoquee => _e.Revoque;
        private int _fermee;
        // Chaque minute, les gardes tenues par une connexion repoussent leur fin.
        private readonly Timer _rafraichir;
        public Fermeture(Entree e)
        {
            _e = e;
            _rafraichir = new Timer(
                _ => Rafraichir(),
                null,
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(1));
        }
        public void Dispose()
        {
            // Un seul décompte quoi qu'il arrive : une seconde fermeture ne retire pas les
            // ouvertures d'une autre connexion qui tient le même code.
            if (Interlocked.Exchange(ref _fermee, 1) != 0)
                return;
            _rafraichir.Dispose();
            using var _ = Verrou.EnterScope();
            _e.Ouvertes--;
            // À la dernière fermeture, une garde révoquée prend fin aussitôt, les autres
            // durent encore une garde.
            if (_e.Ouvertes <= 0)
                _e.Fin = _e.Revoque ? Maintenant() : Maintenant() + Garde;
            Gardes();
            Enregistrer();
        }
    }

    private static void Retirer(string? code)
    {
        Gardes();
        Ancien(code);
        Enregistrer();
    }

    private static void Ancien(string? code)
    {
        _anciens.RemoveAll(a => a.Jusqua < Maintenant());
        if (code is { Length: > 0 } && !_anciens.Any(a => a.Code == code))
            _anciens.Add((code, Maintenant().AddHours(24)));
    }

    // Oublie les gardes en mémoire (relues du disque au prochain accès) et les anciens codes.
    internal static void OublierEnMemoire()
    {
        using var _ = Verrou.EnterScope();
        _gardes = null;
        _anciens.Clear();
    }

    // null si le code est accepté, sinon le motif du refus.
    public static string? Verifier(string? code, string? technicien = null)
    {
        using var _ = Verrou.EnterScope();
        var recu = Encoding.ASCII.GetBytes(code is null ? "" : Chiffres(code));
        // Une garde valable et non révoquée accepte le code et prend le nom du technicien.
        var garde = Valables().Where(e => !e.Revoque)
            .FirstOrDefault(e => recu.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(e.Code), recu));
        if (garde is not null)
        {
            if (technicien is { Length: > 0 } && garde.Technicien.Length == 0)
                garde.Technicien = technicien;
            return null;
        }

        if (PlafondFaux.Atteint)
            return "trop de codes faux aujourd'hui sur ce PC : plus aucun code avant demain";
        if (_code is null)
            return _faux >= EssaisMax
                ? "code bloque apres trop d'essais : la personne doit relancer ElneRel-Client"
                : "pas d'assistance ponctuelle ouverte sur ce PC";
        if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(_code), recu))
        {
            // Le code du moment ouvre une garde s'il n'en a pas déjà une.
            if (!Gardes().Any(e => e.Code == _code))
            {
                _gardes!.Add(new Entree { Code = _code, Technicien = technicien ?? "", Fin = Maintenant() + Garde });
                Enregistrer();
            }
            return null;
        }
        // Un ancien code ou celui d'une garde refusée ne compte pas comme un essai faux : le
        // motif dit s'il a été changé ou s'il a expiré.
        if (_anciens.Any(a => a.Jusqua >= Maintenant() && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a.Code), recu)) ||
            (_gardes?.Any(e => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(e.Code), recu)) ?? false))
            return _changes.Any(c => c.Jusqua >= Maintenant() && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(c.Code), recu))
                ? CodeChange
                : "code expire : demandez le nouveau code a la personne devant le PC";
        PlafondFaux.Compter();
        if (++_faux >= EssaisMax || PlafondFaux.Atteint)
        {
            _code = null;
            return "code faux : code bloque, la personne doit relancer ElneRel-Client";
        }
        return $"code faux ({EssaisMax - _faux} essai(s) restant(s))";
    }

    public const string CodeChange = "La personne a changé le code : demandez le nouveau code pour ouvrir les fichiers ou vous reconnecter";

    /// <summary>
    /// Le code du moment, et le nombre d'essais faux depuis qu'il est en place.
    /// </summary>
    private static string? _code;
    private static int _faux;

    public static string? Code { get { using var _ = Verrou.EnterScope(); return _code; } }

    private static string Chiffres(string? code) => new((code ?? "").Where(char.IsAsciiDigit).ToArray());

    public static string NouveauCode(bool revoquer = true) => NouveauCode(revoquer, true);

    /// <param name="revoquer">
    /// Faux : les gardes et les autorisations de reconnexion déjà signées restent valables.
    /// </param>
    /// <param name="remettreEssais">Vrai : le décompte des essais faux repart à zéro.</param>
    public static string NouveauCode(bool revoquer, bool remettreEssais)
    {
        using var _ = Verrou.EnterScope();
        // L'ancien code part aux anciens.
        Retirer(_code);
        // Six chiffres tirés par le générateur cryptographique.
        _code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        if (remettreEssais)
            _faux = 0;
        // « Nouveau code » coupe aussi les gardes et les autorisations de reconnexion.
        if (revoquer)
        {
            RevoquerSous(e => true);
            AutorisationsReconnexion.Courant.ToutRevoquer();
        }
        return _code;
    }

    /// <summary>
    /// Le code choisi par la personne à l'ouverture de session : faux si ce n'est pas 6
    /// chiffres ou si le motif est trop facile à deviner (123456, 654321, 111111, chiffres
    /// répétés par groupes de deux ou de trois).
    /// </summary>
    public static bool DefinirCode(string code)
    {
        var chiffres = Chiffres(code);
        if (chiffres.Length != 6 || CodeTropSimple(chiffres))
            return false;
        using var s = Verrou.EnterScope();
        Retirer(_code);
        _code = chiffres;
        return true;
    }

    public static bool CodeTropSimple(string chiffres)
    {
        if (chiffres.Length != 6)
            return false;
        bool Pas(int pas) => Enumerable.Range(1, 5).All(i => chiffres[i] - chiffres[i - 1] == pas);
        bool Repete(int p) => Enumerable.Range(p, 6 - p).All(i => chiffres[i] == chiffres[i - p]);
        return Pas(0) || Pas(1) || Pas(-1) || Repete(2) || Repete(3);
    }

    public static string? Blocage
    {
        get
        {
            using var _ = Verrou.EnterScope();
            if (PlafondFaux.Atteint)
                return $"{PlafondFaux.Max} codes faux aujourd'hui sur ce PC : plus aucun code avant demain";
            return _faux >= EssaisMax
                ? "code bloqué après trop de codes faux : « Nouveau code » pour en tirer un autre"
                : null;
        }
    }

    // Quitter la session retire le code : il passe aux anciens, les gardes restent.
    // « Nouveau code » le change tout en gardant la session.
    public static void RetirerCode()
    {
        using var _ = Verrou.EnterScope();
        Retirer(_code);
        _code = null;
    }

    /// <summary>
    /// Refuse et révoque les gardes du code donné, ou toutes sans code, avec leurs
    /// autorisations de reconnexion.
    /// </summary>
    public static void Revoquer(string? code = null)
    {
        var chiffres = code is null ? null : Chiffres(code);
        using var _ = Verrou.EnterScope();
        foreach (var e in Gardes().Where(e => chiffres is null || e.Code == chiffres))
            e.Refuse = true;
        RevoquerSous(e => chiffres is null || e.Code == chiffres);
        if (chiffres is null)
            AutorisationsReconnexion.Courant.ToutRevoquer();
        else
            AutorisationsReconnexion.Courant.RevoquerCode(chiffres);
    }

    /// <summary>
    /// Crée l'autorisation de reconnexion d'un technicien quand le code est celui du moment
    /// ou celui d'une garde encore valable, hors blocage des techniciens connectés.
    /// </summary>
    public static bool AutoriserReconnexion(string? code, string login, string machine, long emiseServeur)
    {
        var chiffres = Chiffres(code);
        using var _ = Verrou.EnterScope();
        var autorise = chiffres.Length == 6
            && TechniciensConnectes.BloqueJusque is null
            && (_code == chiffres
                || Gardes().Any(e => e.Code == chiffres && !e.Revoque && !e.Refuse && Maintenant() < e.Fin));
        if (autorise)
            AutorisationsReconnexion.Courant.Creer(login, machine, chiffres, emiseServeur);
        return autorise;
    }

    /// <summary>
    /// Révoque les gardes tenues par ce technicien-là et leurs autorisations de reconnexion,
    /// sans toucher à celles d'un autre technicien.
    /// </summary>
    public static void RevoquerPour(string technicien)
    {
        using var _ = Verrou.EnterScope();
        foreach (var e in Gardes().Where(e => string.Equals(e.Technicien, technicien, StringComparison.OrdinalIgnoreCase)))
            AutorisationsReconnexion.Courant.RevoquerCode(e.Code);
        RevoquerSous(e => string.Equals(e.Technicien, technicien, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Déclenché à chaque révocation : un code retiré coupe aussi les connexions déjà
    /// établies, pas que les poignées de main à venir.
    /// </summary>
    public static event Action? AccesRetire;

    internal static void SignalerRetrait() { var a = AccesRetire; if (a is not null) Task.Run(a); }

    private static void RevoquerSous(Func<Entree, bool> quoi)
    {
        // Les connexions établies coupent avec leur code.
        SignalerRetrait();
        _changes.RemoveAll(c => c.Jusqua < Maintenant());
        foreach (var e in Gardes().Where(quoi))
        {
            if (!_changes.Any(c => c.Code == e.Code))
                _changes.Add((e.Code, Maintenant().AddHours(24)));
            e.Revoque = true;
            // Une garde tenue par une connexion prend fin à sa fermeture.
            if (e.Ouvertes <= 0)
                e.Fin = Maintenant();
        }
        Gardes(); // ceux révoqués tout de suite ont basculé en anciens
        Enregistrer();
    }

    // Les gardes et les anciens codes sont retenus sur disque, chiffrés par DPAPI au nom de
    // l'utilisateur courant. Un fichier de l'ancien format (une simple liste de fiches) se
    // relit aussi.
    private sealed record Fiche(string Code, string Technicien, DateTime Fin);
    private sealed record AncienCode(string Code, DateTime Jusqua);
    private sealed record CodesDuPc(List<Fiche> Gardes, List<AncienCode>? Anciens);

    private static List<Entree> Charger()
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(FichierGardes))
            return [];
        try
        {
            var octets = ProtectedData.Unprotect(File.ReadAllBytes(FichierGardes), null, DataProtectionScope.CurrentUser);
            using var document = JsonDocument.Parse(octets);
            var lu = document.RootElement.ValueKind == JsonValueKind.Array
                ? new CodesDuPc(JsonSerializer.Deserialize<List<Fiche>>(octets)!, null)
                : JsonSerializer.Deserialize<CodesDuPc>(octets);
            foreach (var a in lu?.Anciens ?? [])
                if (a.Jusqua >= Maintenant() && !_anciens.Any(x => x.Code == a.Code))
                    _anciens.Add((a.Code, a.Jusqua));
            return (lu?.Gardes ?? [])
                .Where(f => !string.IsNullOrEmpty(f.Code))
                .Select(f => new Entree { Code = f.Code, Technicien = f.Technicien, Fin = f.Fin })
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException)
        {
            return [];
        }
    }

    private static void Enregistrer()
    {
        // Hors Windows, rien ne va sur disque.
        if (!OperatingSystem.IsWindows() || _gardes is null)
            return;
        try
        {
            var gardees = _gardes.Where(e => Valable(e) && !e.Revoque && !e.Refuse)
                .Select(e => new Fiche(e.Code, e.Technicien, e.Ouvertes > 0 ? Maintenant() + Garde : e.Fin)).ToList();
            var anciens = _anciens.Where(a => a.Jusqua >= Maintenant()).Select(a => new AncienCode(a.Code, a.Jusqua))
                .Concat(_gardes.Where(e => e.Revoque || e.Refuse).Select(e => new AncienCode(e.Code, Maintenant().AddHours(24))))
                .DistinctBy(a => a.Code).ToList();
            if (gardees.Count == 0 && anciens.Count == 0)
                File.Delete(FichierGardes);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FichierGardes)!);
                File.WriteAllBytes(FichierGardes, ProtectedData.Protect(
                    JsonSerializer.SerializeToUtf8Bytes(new CodesDuPc(gardees, anciens)),
                    null, DataProtectionScope.CurrentUser));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException) { } // la session ne tombe pas pour ça
    }

    /// <summary>
    /// Une réponse vers le technicien : par l'interface distante active s'il y en a une,
    /// sinon par le dialogue, que la console du PC rend au prochain « chat lire ».
    /// </summary>
    public static void RepondreAuTechnicien(string texte, string? cle = null)
    {
        if (InterfaceDistante.Active is { } h) { h.Repondre(cle, texte); return; }
        Dialogue.Repondre(texte, cle);
    }

    // Chez le technicien : les codes des postes qu'il a retenus, par identifiant, avec la
    // fin de leur garde.
    internal static string FichierCodes
    {
        get => _fichierCodes ?? Path.Combine(ModeSupport.DossierDonnees, "codes-technicien.dat");
        set => _fichierCodes = value;
    }
    private static string? _fichierCodes;
    private sealed record CodeTechnicien(string Client, string Code, DateTime Fin);
    private sealed record CodesDuCompte(string Compte, List<CodeTechnicien>? Codes);

    // Le compte noté avec les codes est relu à chaque accès : un changement de compte fait
    // oublier les codes gardés.
    internal static Func<string> CompteActuel { get; set; } = () => ConnexionTechnicien.EmpreinteSession;
    // En session limitée, les codes ne vont pas sur disque.
    internal static Func<bool> SansDisque { get; set; } = () => ConnexionTechnicien.SessionLimiteeActive;

    // Les postes marqués en reconnexion.
    private static readonly HashSet<string> Reconnexions = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> Codes = [];
    private static readonly Dictionary<string, DateTime> FinsCodes = [];

    // Les codes ne vont sur disque qu'une fois activés, pour le compte noté.
    private static bool _codesSurDisque;
    private static string? _compteCodes;
    /// <summary>Active la garde des codes sur disque pour le compte courant et relit le fichier.</summary>
    public static void ActiverCodesGardes() { lock (Codes) { _codesSurDisque = true; _compteCodes = CompteActuel(); ChargerCodes(); } }
    /// <summary>Les codes ne vont plus sur disque.</summary>
    internal static void DesactiverCodesGardes() { lock (Codes) _codesSurDisque = false; }

    private static void ChargerCodes()
    {
        // Hors Windows ou en session limitée, rien n'est relu.
        if (!OperatingSystem.IsWindows() || !File.Exists(FichierCodes) || SansDisque()) return;
        CodesDuCompte? lu = null;
        try { lu = JsonSerializer.Deserialize<CodesDuCompte>(ProtectedData.Unprotect(File.ReadAllBytes(FichierCodes), null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { }
        // Le fichier d'un autre compte, ou illisible : on ne s'en sert pas, il part.
        if (lu is null || _compteCodes is null || lu.Compte != _compteCodes)
        {
            EffacerFichierCodes();
            return;
        }
        foreach (var c in lu.Codes ?? [])
            if (c.Fin > Maintenant() && !Codes.ContainsKey(c.Client))
            { Codes[c.Client] = c.Code; FinsCodes[c.Client] = c.Fin; }
    }

    private static void EffacerFichierCodes()
    {
        try { File.Delete(FichierCodes); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // Rien ne traverse un changement de compte : les codes gardés et le fichier partent avec
    // l'ancien compte.
    private static void SuivreCompte()
    {
        if (!_codesSurDisque)
            return;
        var c = CompteActuel();
        if (c == _compteCodes)
            return;
        Codes.Clear();
        FinsCodes.Clear();
        EffacerFichierCodes();
        _compteCodes = c;
    }

    /// <summary>L'option « oublier les codes » : mémoire, fichier et reconnexions marquées.</summary>
    public static void OublierTousLesCodes()
    {
        lock (Codes) { Codes.Clear(); FinsCodes.Clear(); EffacerFichierCodes(); _compteCodes = null; Reconnexions.Clear(); }
    }
    public static void MarquerReconnexion(string id) { lock (Codes) Reconnexions.Add(id); }
    public static bool Reconnexion(string? client) { lock (Codes) return client is not null && Reconnexions.Contains(client); }
    public static void OublierReconnexion(string? client) { lock (Codes) { if (client is not null) Reconnexions.Remove(client); } }

    private static void EnregistrerCodes()
    {
        if (!_codesSurDisque || !OperatingSystem.IsWindows()) return;
        // En session limitée, le fichier des codes gardés part.
        if (SansDisque())
        {
            EffacerFichierCodes();
            return;
        }
        try
        {
            var liste = FinsCodes.Where(f => f.Value > Maintenant() && Codes.ContainsKey(f.Key))
                .Select(f => new CodeTechnicien(f.Key, Codes[f.Key], f.Value)).ToList();
            if (liste.Count == 0 || _compteCodes is null) File.Delete(FichierCodes);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FichierCodes)!);
                File.WriteAllBytes(FichierCodes, ProtectedData.Protect(
                    JsonSerializer.SerializeToUtf8Bytes(new CodesDuCompte(_compteCodes, liste)),
                    null, DataProtectionScope.CurrentUser));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    public static void ProlongerCode(string? client)
    {
        lock (Codes)
        {
            SuivreCompte();
            // Seul un code retenu, sous un compte noté, se prolonge d'une garde sur disque.
            if (_codesSurDisque && _compteCodes is not null && client is not null && Codes.ContainsKey(client))
            {
                FinsCodes[client] = Maintenant() + Garde;
                EnregistrerCodes();
            }
        }
    }

    public static void OublierCodeGarde(string? client)
    {
        lock (Codes) { if (client is not null && FinsCodes.Remove(client)) EnregistrerCodes(); }
    }

    /// <summary>
    /// Le code joint à un identifiant complet de 15 chiffres tapé dans un message : null
    /// s'il n'y en a pas, ou si l'identifiant est celui d'un autre PC (autrePc).
    /// </summary>
    public static string? CodeDuTexte(string texte, string id, out bool autrePc)
    {
        // Seuls les chiffres comptent : espaces et séparateurs du copier-coller sautés.
        var chiffres = Chiffres(texte);
        autrePc = chiffres.Length == 15 && chiffres[..9] != id;
        return chiffres.Length == 15 && !autrePc ? chiffres[9..] : null;
    }
    public static void Retenir(string id, string code)
    {
        lock (Codes)
        {
            SuivreCompte();
            Codes[id] = new string(code.Where(char.IsAsciiDigit).ToArray());
            if (FinsCodes.Remove(id))
                EnregistrerCodes();
        }
    }

    // Un message de refus parle du code ou de l'assistance ponctuelle, sans être un simple
    // « absent ».
    public static bool CodeRefuse(string? message) =>
        message is not null && (message.Contains("code ", StringComparison.OrdinalIgnoreCase)
            || message.EndsWith("code", StringComparison.OrdinalIgnoreCase)
            || message.Contains("assistance ponctuelle", StringComparison.OrdinalIgnoreCase))
        && !message.Contains("absent", StringComparison.OrdinalIgnoreCase);

    public static string? CodePour(string? client)
    {
        lock (Codes)
        {
            SuivreCompte();
            if (client is not null && FinsCodes.TryGetValue(client, out var fin) && fin <= Maintenant())
                OublierCode(client);
            return client is not null && Codes.TryGetValue(client, out var c) ? c : null;
        }
    }

    public static void OublierCode(string? client)
    {
        lock (Codes)
        {
            if (client is not null)
            {
                Codes.Remove(client);
                FinsCodes.Remove(client);
                EnregistrerCodes();
            }
        }
    }

    /// <summary>Le reçu d'intervention du dernier au revoir : horodatage signé par le bout du poste.</summary>
    public sealed record Recu(long Heure, string Signature);
    // Chez le technicien : les reçus des postes par identifiant.
    private static readonly Dictionary<string, Recu> Recus = [];
    public static void RetenirRecu(string client, Recu recu) { lock (Recus) Recus[client] = recu; }
    public static Recu? RecuPour(string? client) { lock (Recus) return client is not null && Recus.TryGetValue(client, out var r) ? r : null; }
}
