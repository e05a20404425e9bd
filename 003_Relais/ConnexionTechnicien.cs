using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ElneRel.Protocole;
using static ElneRel.Relais.ModeSupport;

namespace ElneRel.Relais;

/// <summary>La connexion du technicien à son serveur : les réglages du poste (<c>support.json</c>),
/// la session retenue sur ce poste et la clé de sa machine. Chaque liaison passe par
/// <see cref="OuvrirAsync"/> : TLS vers le concentrateur, puis le jeton de la session.</summary>
public static class ConnexionTechnicien
{
    /// <summary>Port du concentrateur quand l'adresse des réglages n'en donne pas.</summary>
    private const int PortParDefaut = 7010;

    /// <summary>La session retenue sur ce poste : le nom du technicien, son jeton, si c'est
    /// une session limitée au support par ID et code (connexion sans code d'authentification),
    /// l'e-mail du compte et si c'est une session courte (ni retenue ni machine de confiance).</summary>
    private sealed record Session(string Technicien, string Jeton, bool Limitee = false, string? Compte = null, bool Courte = false);

    /// <summary>Le fichier de la session retenue, à côté des réglages.</summary>
    private static string FichierSession => Path.Combine(DossierDonnees, "session-technicien.json");

    /// <summary>La clé de la machine du technicien, déposée à la connexion.</summary>
    private static string FichierCleMachine => Path.Combine(DossierDonnees, "cle-machine.pem");

    /// <summary>Les secrets de machine de confiance reçus du serveur, par e-mail de compte.</summary>
    private static string FichierConfiance => Path.Combine(DossierDonnees, "machines-confiance.json");

    /// <summary>Le dernier e-mail qui s'est connecté sur ce poste.</summary>
    private static string FichierDernierEmail => Path.Combine(DossierDonnees, "dernier-email.txt");

    /// <summary>Vrai quand ce poste a des réglages de serveur.</summary>
    public static bool Configuree => ReglagesSupport.Lire() is { Adresse.Length: > 0 };

    /// <summary>Le port du concentrateur, d'après les réglages.</summary>
    public static int Port => ReglagesSupport.Lire() is { Adresse.Length: > 0 } r
        ? Contexte.SeparerHotePort(r.Adresse, PortParDefaut).Port : PortParDefaut;

    /// <summary>Le nom du technicien de la session retenue (celui que rend le serveur) ; null sans session.</summary>
    public static string? Technicien => LireSession()?.Technicien;

    /// <summary>L'e-mail du compte de la session retenue ; null sans session.</summary>
    public static string? Compte => LireSession()?.Compte;

    /// <summary>Le dernier e-mail connecté sur ce poste (gardé après la déconnexion) ; null sans lui.</summary>
    public static string? DernierEmail
    {
        get
        {
            try { return File.ReadAllText(FichierDernierEmail).Trim() is { Length: > 0 } email ? email : null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    /// <summary>Vrai quand la session retenue est courte : ni « retenir », ni machine de confiance.</summary>
    public static bool SessionCourte => LireSession()?.Courte == true;

    /// <summary>Vrai quand la session retenue est limitée au support par ID et code.</summary>
    public static bool SessionLimiteeActive => LireSession()?.Limitee == true;

    /// <summary>L'empreinte de la session retenue (SHA-256 de son jeton) ; vide sans session.</summary>
    public static string EmpreinteSession => LireSession() is { } s
        ? Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s.Jeton))) : "";

    /// <summary>Pourquoi la dernière session a pris fin (refusée par le serveur : expirée).</summary>
    public static RegleReprise.FinSession FinSession { get; private set; }

    /// <summary>Une session vient d'être ouverte sur ce poste (connexion avec ou sans code).</summary>
    public static event Action? SessionOuverte;

    /// <summary>Le serveur a refusé la session limitée retenue (terminée ou fermée) : se reconnecter.</summary>
    public static event Action? SessionLimiteeFinie;

    /// <summary>Les outils d'administration d'un PC viennent de s'ouvrir (voir <see cref="AdminReste"/>).</summary>
    public static event Action? AdminChange;

    /// <summary>La fin annoncée de la session limitée ouverte sur ce poste (UTC) ; null sans elle.</summary>
    public static DateTime? FinSessionLimitee { get; private set; }

    /// <summary>L'octroi des outils d'administration rendu par le serveur, par ID de PC.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> OctroisAdmin = new(StringComparer.Ordinal);

    private static Session? LireSession()
    {
        try { return JsonSerializer.Deserialize<Session>(File.ReadAllText(FichierSession)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Vrai quand ce poste est machine de confiance pour <paramref name="email"/> :
    /// la connexion se passe alors du code de l'application d'authentification.</summary>
    public static bool MachineDeConfiance(string email) => LireConfiance().ContainsKey(email.Trim().ToLowerInvariant());

    private static Dictionary<string, string> LireConfiance()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FichierConfiance)) ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>Connexion par e-mail, mot de passe et code de l'application d'authentification
    /// (vide depuis une machine de confiance). Avec <paramref name="retenir"/>, ce poste devient
    /// machine de confiance. Rend le nom du technicien ; un code manquant donne
    /// <see cref="CodeDemandeException"/>, un refus une exception avec le message du serveur.</summary>
    public static async Task<string> ConnecterAsync(string email, string motDePasse, string code, bool retenir, CancellationToken jeton = default)
    {
        email = email.Trim();
        var confiance = LireConfiance();
        confiance.TryGetValue(email.ToLowerInvariant(), out var secret);
        var reponse = await DemanderAsync(new Requete
        {
            Op = "connexion", Texte = email, Arguments = motDePasse, Commande = code,
            Session = secret, Vers = Environment.MachineName, Action = retenir ? "retenir" : null,
            Chemin = ClePubliqueMachine(),
        }, jeton).ConfigureAwait(false);
        if (!reponse.Ok)
        {
            if (code.Length == 0 && reponse.Erreur?.StartsWith("code de l'application d'authentification demande", StringComparison.Ordinal) == true)
                throw new CodeDemandeException();
            throw new InvalidOperationException(reponse.Erreur ?? "connexion refusee par le serveur");
        }
        if (reponse.Contenu is { } machine)
        {
            confiance[email.ToLowerInvariant()] = machine;
            Ecrire(FichierConfiance, JsonSerializer.Serialize(confiance));
        }
        Retenir(new Session(reponse.Executable ?? email, reponse.SortieStandard ?? "", false, email, !(code.Length == 0 && secret is not null) && !retenir));
        return reponse.Executable ?? email;
    }

    /// <summary>Connexion sans code d'authentification : une session limitée au support par ID
    /// et code. Rend le nom du technicien ; un refus donne une exception avec le message du serveur.</summary>
    public static async Task<string> ConnecterSansCodeAsync(string email, string motDePasse, CancellationToken jeton)
    {
        email = email.Trim();
        var reponse = await DemanderAsync(new Requete
        {
            Op = "connexion", Action = "limite", Texte = email, Arguments = motDePasse,
            Vers = Environment.MachineName, Chemin = ClePubliqueMachine(),
        }, jeton).ConfigureAwait(false);
        if (!reponse.Ok) throw new InvalidOperationException(reponse.Erreur ?? "connexion refusee par le serveur");
        Retenir(new Session(reponse.Executable ?? email, reponse.SortieStandard ?? "", true, email, true));
        return reponse.Executable ?? email;
    }

    /// <summary>Oublie la session de ce poste ; sans <paramref name="conserverIdentite"/>,
    /// oublie aussi le dernier e-mail connecté.</summary>
    public static void Deconnecter(bool conserverIdentite = true)
    {
        File.Delete(FichierSession);
        if (!conserverIdentite) File.Delete(FichierDernierEmail);
        FinSession = RegleReprise.FinSession.Deconnexion;
    }

    /// <summary>Déconnexion demandée par le technicien : le serveur ferme la session et révoque
    /// les reconnexions par ID sans code, puis ce poste l'oublie. Rend un avertissement quand
    /// le serveur n'a pas pu être prévenu, null sinon.</summary>
    public static async Task<string?> DeconnecterExpliciteAsync()
    {
        string? avertissement = null;
        if (LireSession() is not null && Configuree)
        {
            try
            {
                var reponse = await CommanderAsync(new Requete { Op = "deconnexion", Action = "explicite" }, CancellationToken.None).ConfigureAwait(false);
                if (!reponse.Ok) avertissement = "Déconnecté sur ce poste ; le serveur a répondu : " + reponse.Erreur;
            }
            catch (Exception e) when (e is IOException or SocketException or InvalidOperationException or System.Security.Authentication.AuthenticationException)
            {
                avertissement = "Déconnecté sur ce poste, mais le serveur n'a pas pu être prévenu (" + e.Message + ") : les reconnexions par ID sans code restent permises jusqu'à leur fin.";
            }
        }
        Deconnecter();
        return avertissement;
    }

    /// <summary>Une nouvelle clé pour l'application d'authentification (base32), à donner avec une demande de compte.</summary>
    public static string NouveauSecret() => Comptes.Base32(RandomNumberGenerator.GetBytes(20));

    /// <summary>Demande un compte au serveur : l'administrateur l'accepte ou la refuse. Rend la réponse
    /// du serveur ; un refus donne une exception avec son message.</summary>
    public static async Task<string> DemanderCompteAsync(string email, string nom, string entreprise, string motDePasse,
        string code, string message, string secret, CancellationToken jeton)
    {
        var reponse = await DemanderAsync(new Requete
        {
            Op = "compte-demander", Texte = email, Commande = nom, Chemin = entreprise, Dossier = message,
            Arguments = motDePasse, Session = secret, Vers = code,
        }, jeton).ConfigureAwait(false);
        return reponse.Ok ? reponse.SortieStandard ?? "" : throw new InvalidOperationException(reponse.Erreur ?? "demande refusee par le serveur");
    }

    /// <summary>Un PC rejoint récemment par son ID et son code, que le technicien peut rouvrir sans
    /// redemander le code jusqu'à <see cref="Fin"/>.</summary>
    public sealed record RecentCode(string Id, string Nom, DateTime Fin, DateTime? Occupe = null, DateTime? Libere = null);

    /// <summary>Les PC rejoints récemment par ID et code ; aucun sans session ou quand le serveur refuse.</summary>
    public static async Task<IReadOnlyList<RecentCode>> RecentsCodeAsync(CancellationToken jeton)
    {
        if (LireSession() is null || !Configuree) return [];
        var reponse = await CommanderAsync(new Requete { Op = "recents-code" }, jeton).ConfigureAwait(false);
        return reponse.Ok && reponse.SortieStandard is { } json ? JsonSerializer.Deserialize<List<RecentCode>>(json) ?? [] : [];
    }

    /// <summary>Change le nom affiché du technicien ; rend le nom retenu par le serveur, un refus
    /// donne une exception avec son message.</summary>
    public static async Task<string> RenommerAsync(string nom, CancellationToken jeton)
    {
        var reponse = await CommanderAsync(new Requete { Op = "mon-nom", Commande = nom }, jeton).ConfigureAwait(false);
        if (!reponse.Ok) throw new InvalidOperationException(reponse.Erreur ?? "nom refuse par le serveur");
        var nouveau = reponse.Executable ?? nom.Trim();
        if (LireSession() is { } session) Ecrire(FichierSession, JsonSerializer.Serialize(session with { Technicien = nouveau }));
        return nouveau;
    }

    /// <summary>Une commande sur la session retenue, sa réponse.</summary>
    private static async Task<Reponse> CommanderAsync(Requete commande, CancellationToken jeton)
    {
        var (socket, flux) = await OuvrirAsync(jeton).ConfigureAwait(false);
        using (socket)
        await using (flux)
        {
            await ConsoleProtocole.EcrireRequeteAsync(flux, commande, jeton).ConfigureAwait(false);
            return await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
        }
    }

    /// <summary>Une requête de connexion au concentrateur des réglages, sa réponse.</summary>
    private static async Task<Reponse> DemanderAsync(Requete requete, CancellationToken jeton, ReglagesSupport? serveur = null)
    {
        var reglages = ReglagesSupport.Lire() ?? serveur ?? throw new InvalidOperationException($"pas de serveur configure ({FichierReglages})");
        var (hote, port) = Contexte.SeparerHotePort(reglages.Adresse, PortParDefaut);
        using var socket = await ConsoleClient.ConnecterAsync(hote, port, jeton).ConfigureAwait(false);
        await using var flux = await Tunnel.ConnecterAsync(socket, hote, true, reglages.Cle, _ => { }, jeton).ConfigureAwait(false);
        await ConsoleProtocole.EcrireRequeteAsync(flux, requete, jeton).ConfigureAwait(false);
        return await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
    }

    /// <summary>Retient la session sur ce poste, et l'e-mail de son compte.</summary>
    private static void Retenir(Session session)
    {
        Ecrire(FichierSession, JsonSerializer.Serialize(session));
        if (session.Compte is { } email) Ecrire(FichierDernierEmail, email);
        FinSession = RegleReprise.FinSession.Aucune;
        FinSessionLimitee = session.Limitee ? DateTime.UtcNow + SessionLimitee.Duree : null;
        OctroisAdmin.Clear();
        SessionOuverte?.Invoke();
    }

    private static void Ecrire(string fichier, string contenu)
    {
        Directory.CreateDirectory(DossierDonnees);
        File.WriteAllText(fichier, contenu);
    }

    /// <summary>La clé publique (SPKI, base64) de la machine du technicien, créée à la première connexion.</summary>
    private static string ClePubliqueMachine()
    {
        if (!File.Exists(FichierCleMachine))
        {
            using var nouvelle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            Ecrire(FichierCleMachine, nouvelle.ExportPkcs8PrivateKeyPem());
        }
        using var cle = CleMachine();
        return Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Une liaison au concentrateur, la session déjà présentée : prête pour une commande.</summary>
    public static async Task<(Socket Socket, Stream Flux)> OuvrirAsync(CancellationToken jeton)
    {
        var reglages = ReglagesSupport.Lire() ?? throw new InvalidOperationException($"pas de serveur configure ({FichierReglages})");
        var session = LireSession() ?? throw new SessionAbsenteException("pas de session : se connecter dans l'application", FinSession);
        var (hote, port) = Contexte.SeparerHotePort(reglages.Adresse, PortParDefaut);
        var socket = await ConsoleClient.ConnecterAsync(hote, port, jeton).ConfigureAwait(false);
        Stream? flux = null;
        try
        {
            flux = await Tunnel.ConnecterAsync(socket, hote, true, reglages.Cle, _ => { }, jeton).ConfigureAwait(false);
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "jeton", Texte = session.Jeton }, jeton).ConfigureAwait(false);
            var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
            if (!reponse.Ok)
            {
                FinSession = RegleReprise.FinSession.Expiree;
                if (session.Limitee) SessionLimiteeFinie?.Invoke();
                throw new SessionAbsenteException(reponse.Erreur ?? "session expiree ou inconnue : se reconnecter", FinSession);
            }
            return (socket, flux);
        }
        catch
        {
            if (flux is not null) await flux.DisposeAsync().ConfigureAwait(false);
            socket.Dispose();
            throw;
        }
    }

    /// <summary>L'attestation du serveur pour joindre <paramref name="client"/> : l'attestation
    /// signée et son empreinte ; null quand le serveur la refuse ou sans session.
    /// <paramref name="sur"/> : pour un PC ouvert par son code (<c>attester-code</c>).</summary>
    public static async Task<(string, string)?> AttestationAsync(string client, CancellationToken jeton, bool sur = false)
    {
        if (LireSession() is null || !Configuree) return null;
        var (socket, flux) = await OuvrirAsync(jeton).ConfigureAwait(false);
        using (socket)
        await using (flux)
        {
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = sur ? "attester-code" : "attester", Texte = client }, jeton).ConfigureAwait(false);
            var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
            return reponse.Ok && reponse.Contenu is { } attestation && reponse.Sha256 is { } empreinte ? (attestation, empreinte) : null;
        }
    }

    /// <summary>Le relais UDP du serveur et son billet pour la session directe <paramref name="session"/>
    /// vers <paramref name="client"/> ; null sans session, sans client ou quand le serveur n'en a pas.</summary>
    public static async Task<EtablissementP2P.Relais?> RelaisAsync(string? client, uint session, CancellationToken jeton)
    {
        if (client is null || LireSession() is null || !Configuree) return null;
        var (socket, flux) = await OuvrirAsync(jeton).ConfigureAwait(false);
        using (socket)
        await using (flux)
        {
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete
            {
                Op = "relais", Texte = client, Arguments = session.ToString(System.Globalization.CultureInfo.InvariantCulture),
            }, jeton).ConfigureAwait(false);
            var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
            if (!reponse.Ok || reponse.Contenu is not { } billet) return null;
            var (hote, _) = Contexte.SeparerHotePort(ReglagesSupport.Lire()!.Adresse, PortParDefaut);
            return new EtablissementP2P.Relais(hote, (int)reponse.Taille, Convert.FromBase64String(billet));
        }
    }

    /// <summary>Dit au serveur par où la liaison a fini par passer : direct, relais-udp ou serveur.</summary>
    public static async Task SignalerLiaisonAsync(string mode, CancellationToken jeton)
    {
        var (socket, flux) = await OuvrirAsync(jeton).ConfigureAwait(false);
        using (socket)
        await using (flux)
        {
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "liaison-bilan", Texte = mode }, jeton).ConfigureAwait(false);
            await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
        }
    }

    /// <summary>Ouvre les outils d'administration du PC <paramref name="pc"/> pour la session limitée,
    /// avec le code de l'application d'authentification ; un refus donne une exception avec le message du serveur.</summary>
    public static async Task EleverAsync(string pc, string code, CancellationToken jeton)
    {
        var reponse = await CommanderAsync(new Requete { Op = "elever", Texte = pc, Commande = code }, jeton).ConfigureAwait(false);
        if (!reponse.Ok) throw new InvalidOperationException(reponse.Erreur ?? "outils d'administration refuses par le serveur");
        OctroisAdmin[AssistancePonctuelle.Normaliser(pc) ?? pc] = DateTime.Parse(reponse.SortieStandard!,
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
        AdminChange?.Invoke();
    }

    /// <summary>Le temps qu'il reste aux outils d'administration du PC <paramref name="pc"/>, d'après
    /// leur octroi sur ce poste (<see cref="SessionLimitee.AdminMax"/> au plus) ; null quand ils sont fermés.</summary>
    public static TimeSpan? AdminReste(string pc)
    {
        if (!OctroisAdmin.TryGetValue(AssistancePonctuelle.Normaliser(pc) ?? pc, out var octroi)) return null;
        var reste = octroi + SessionLimitee.AdminMax - DateTime.UtcNow;
        return reste > TimeSpan.Zero ? reste : null;
    }

    /// <summary>Vrai quand ce compte n'a sur <paramref name="client"/> qu'un accès « voir seulement »
    /// (l'attestation du serveur le porte) ; faux sans attestation.</summary>
    public static async Task<bool> VoirSeulementAsync(string client, CancellationToken jeton)
    {
        if (await AttestationAsync(client, jeton).ConfigureAwait(false) is not var (attestation, _)) return false;
        return JsonSerializer.Deserialize<Attestation>(Convert.FromBase64String(attestation))?.Voir == true;
    }

    /// <summary>Envoie l'ID et le code de ce PC au technicien par le Telegram du serveur, avec
    /// <paramref name="message"/> ; sans <paramref name="code"/>, le service le signe. Rend le destinataire,
    /// l'heure de l'envoi (UTC) et si ce code avait déjà été envoyé ; un refus donne une exception avec le message du serveur.</summary>
    public static async Task<(string Destinataire, DateTime A, bool Deja)> EnvoyerAuTechnicienAsync(string message, string? code,
        DateTime expire, CancellationToken jeton)
    {
        var (_, demande, signature) = ChiffrementBout.SignerDemandeTelegram(DemandeTelegram.Normaliser(message) ?? "", code, expire);
        var reponse = await DemanderAsync(new Requete
        {
            Op = "aide-telegram", Texte = DemandeTelegram.Ecrire(demande), Arguments = signature,
        }, jeton, ValeursIntegrees.Serveur()).ConfigureAwait(false); // le PC aidé n'a pas de réglages de poste : le serveur de son agent
        if (!reponse.Ok) throw new InvalidOperationException(reponse.Erreur ?? "demande refusee par le serveur");
        var champs = (reponse.SortieStandard ?? "").Split('\t');
        var a = champs.Length > 1 && long.TryParse(champs[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var unix)
            ? DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime : DateTime.UtcNow;
        return (champs[0], a, champs.Length > 2 && champs[2] == "deja");
    }

    /// <summary>Demande aux administrateurs de l'entreprise d'ajouter ce PC au carnet, avec <paramref name="message"/> :
    /// la demande est signée par la clé de ce PC (par le service quand il la tient). Rend la réponse du serveur ;
    /// un refus donne une exception avec son message.</summary>
    public static async Task<string> DemanderPcAsync(string message, CancellationToken jeton)
    {
        var (cle, date, signature) = ChiffrementBout.SignerDemandePc(message);
        var reponse = await CommanderAsync(new Requete
        {
            Op = "pc-demander", Commande = date.ToString(System.Globalization.CultureInfo.InvariantCulture), Session = cle,
            Texte = message, Arguments = signature,
        }, jeton).ConfigureAwait(false);
        return reponse.Ok ? reponse.SortieStandard ?? "" : throw new InvalidOperationException(reponse.Erreur ?? "demande refusee par le serveur");
    }

    /// <summary>Met à jour le logo de l'entreprise du compte dans <paramref name="cache"/> (op
    /// <c>logo-entreprise</c>) : rien ne transite quand le serveur a le même ; le cache reste tel quel
    /// sans session ou quand le serveur ne répond pas.</summary>
    public static async Task MettreAJourLogoAsync(CacheLogo cache, CancellationToken jeton)
    {
        if (Compte is not { } compte || !Configuree) return;
        try
        {
            var reponse = await CommanderAsync(new Requete { Op = "logo-entreprise", Texte = cache.EmpreintePour(compte) }, jeton).ConfigureAwait(false);
            if (reponse.Ok) cache.Mettre(compte, reponse.Executable, reponse.Contenu);
        }
        catch (Exception e) when (e is IOException or SocketException or InvalidOperationException
            or OperationCanceledException or System.Security.Authentication.AuthenticationException) { }
    }

    /// <summary>La clé de la machine du technicien, qui signe ses liaisons chiffrées.</summary>
    public static ECDsa CleMachine()
    {
        if (!File.Exists(FichierCleMachine))
            throw new InvalidOperationException("pas de cle de machine sur ce poste : se connecter dans l'application");
        var cle = ECDsa.Create();
        cle.ImportFromPem(File.ReadAllText(FichierCleMachine));
        return cle;
    }
}
