/*
 * Runs the hub side of the relay. It listens for site agents on one TCP port, and optionally on a
 * WebSocket port. Each agent's idle link is parked as a session in a shared reserve keyed by
 * service name, and one session is handed out whenever a local tool connects to the matching local
 * TCP or UDP address. The first byte of each link on the agent port picks its handling: status,
 * alert, ticket, download, support console or agent announcement. A console logs in, then sends
 * one command, which is dispatched to account, directory, migration or enrollment handlers. The
 * reserve, per-address limits, failure counters and migration lock are shared by the accept loops,
 * per-link tasks and a ten-second cleanup loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ElneRel.Relais;

/// <summary>
/// Mode concentrateur : ce PC ouvre les adresses locales, et chaque agent qui se presente fournit
/// une session par site. Plusieurs equipements peuvent vivre sur le meme PC distant, puisque ce qui
/// circule porte un numero de session et non le nom du service. Le tout tient dans un seul executable.
///
/// Si les comptes des techniciens sont actives (--comptes), le meme port accepte aussi une connexion
/// de console de support.
/// </summary>
public sealed class ModeConcentrateur
{
    readonly Contexte _contexte;
    readonly int _portAgents;
    readonly int _portWebSocket;
    /// <summary>
    /// Folder handed to TelechargementRelais when a link starts with 'T'; null when the option is
    /// not given.
    /// </summary>
    readonly string? _telechargements;
    /// <summary>
    /// With this flag, PreparerCertificat loads a certificate. Without it, the constructor refuses
    /// the accounts option, and the WebSocket listener, the inner channel and attestations stay
    /// unavailable.
    /// </summary>
    readonly bool _tls;
    /// <summary>
    /// Password passed to Tunnel.LireAnnonceAsync. When it is null and a directory exists, unsigned
    /// announcements are discarded after reading.
    /// </summary>
    readonly string? _cle;
    /// <summary>
    /// Every declared service, and the directory, is bound on this address, which defaults to the
    /// loopback address.
    /// </summary>
    readonly IPAddress _adresseLocale;
    /// <summary>
    /// Stays null until PreparerCertificat runs, and stays null without TLS. Then Attester and
    /// AttesterCode refuse, the 'C' inner channel is not offered and no WebSocket listener is
    /// started.
    /// </summary>
    X509Certificate2? _certificat;
    /// <summary>
    /// Null unless the directory port is above zero. Directory, migrations, stats, accounts and
    /// enrollments are created only together with it, so the handlers below that use `!` on these
    /// fields are reached only through paths that checked it.
    /// </summary>
    readonly AnnuaireConcentrateur? _annuaire;
    /// <summary>
    /// Key migration register. It is read and changed under _verrouMigrations in every multi-step
    /// sequence.
    /// </summary>
    readonly MigrationsCles? _migrations;
    /// <summary>
    /// Created only when both the directory and the accounts file are configured. The 'J' console
    /// path requires it.
    /// </summary>
    readonly Comptes? _comptes;
    /// <summary>
    /// Created on the first "aide-telegram" request, then reused for every later one.
    /// </summary>
    AideTelegram? _aideTelegram;
    /// <summary>
    /// Serializes key judging, confirmation and the administrator migration operations, so an
    /// announcement is never judged between a refusal and the matching detach, or between a
    /// candidate check and its attach.
    /// </summary>
    readonly Lock _verrouMigrations = new();
    /// <summary>
    /// Each incoming link holds one place from here during its welcome phase.
    /// AccueillirUnAgentAsync refuses the link when none is available, so slow or idle handshakes
    /// cannot pile up per address or overall.
    /// </summary>
    readonly PlacesAccueil _places = new(parAdresse: 32, total: 1024, garanties: 4);
    readonly int _portAnnuaire;
    /// <summary>
    /// UDP relay for direct links. It is created only when its port is above zero, and Billet needs
    /// it.
    /// </summary>
    readonly RelaisUdp? _relais;
    /// <summary>
    /// Agent links deposit their idle sessions here by service name, and local tools claim them
    /// from here. The reserve also counts pending sessions per source address, for the SessionsMax
    /// cap.
    /// </summary>
    readonly ReserveSessions _reserve = new();
    readonly Inscriptions? _inscriptions;
    readonly Statistiques? _stats;
    /// <summary>
    /// Per-address limits on agent announcements. Bloquee stops reading announcements, Echec counts
    /// refusals and wrong enrollment codes, NouveauPermis is handed to the directory, and
    /// SessionsMax (400) caps pending sessions from one address.
    /// </summary>
    readonly LimitesAdresse _limites = new(echecsMax: 20, nouveauxMax: 30, sessionsMax: 400);
    // Un site peut se presenter une reconnexion apres l'autre. On note, par site et equipement, si
    // c'est sa premiere annonce, pour l'annoncer une fois sur la console.
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _sitesAnnonces = new();
    // Services deja signales injoignables : on ne le dit qu'une fois, jusqu'a ce qu'une session soit de nouveau servie.
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _refusDeja = new();
    // Jusqu'a 5 changements de discussion Telegram par heure et par technicien.
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<DateTime>> _changementsTelegram = new(StringComparer.OrdinalIgnoreCase);
    // Connexions ratees par adresse, pour prevenir la discussion Telegram quand quelqu'un essaie par balayage.
    readonly CompteurFenetre _echecsParAdresse = new(TimeSpan.FromMinutes(15));

    /// <summary>
    /// Reply given when BloqueParAdresse is true. Its 15 minutes match the window of
    /// _echecsParAdresse.
    /// </summary>
    internal const string RefusAdresse = "trop d'essais depuis cette adresse : réessayez dans 15 minutes";

    /// <summary>
    /// Shared command store, created on the first "commandes" or "commandes-ecrire" request.
    /// _commandesVerrou is the lock object LazyInitializer uses to build it only once.
    /// </summary>
    CommandesPartagees? _commandes;
    object? _commandesVerrou;

    // L'accueil d'une liaison et la premiere requete d'un technicien sont bornes dans le temps.
    internal static readonly TimeSpan DelaiAccueil = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Unlike DelaiAccueil, which covers the TLS handshake, the first bytes and the announcement,
    /// this limit only covers reading a technician's first request.
    /// </summary>
    internal static readonly TimeSpan DelaiPremiereRequete = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only reads options and builds components; nothing listens until ExecuterAsync. Zero disables
    /// the WebSocket port, the directory and the UDP relay. An invalid local address throws from
    /// IPAddress.Parse, and accounts without TLS throw ArgumentException.
    /// </summary>
    public ModeConcentrateur(Contexte contexte)
    {
        _contexte = contexte;
        var conf = contexte.Config;
        _portAgents = conf.Entier("ecoute-agents", 7010);
        _portWebSocket = conf.Entier("ecoute-websocket", 0);
        _telechargements = conf.TexteOuNull("telechargements");
        _tls = conf.Drapeau("tls");
        _cle = conf.TexteOuNull("cle");
        _adresseLocale = IPAddress.Parse(conf.Texte("ecoute-locale", "127.0.0.1"));

        _portAnnuaire = conf.Entier("annuaire", 0);
        var udp = conf.Entier("relais-udp", 0);
        if (udp > 0) _relais = new RelaisUdp(udp);
        if (_portAnnuaire > 0)
        {
            // Directory data files go next to the certificate path. When no certificate is
            // configured, the dummy file name makes GetDirectoryName return the base directory.
            var repertoire = Path.GetDirectoryName(conf.Texte("certificat", Path.Combine(AppContext.BaseDirectory, "x"))) ?? ".";
            // The NomEntreprise lambda reads _comptes when it is called, so it sees the accounts
            // created further down. Without accounts, or for an unknown code, it returns the code
            // itself.
            _annuaire = new AnnuaireConcentrateur(_reserve, Path.Combine(repertoire, "annuaire.json"),
                m => _contexte.TracerDetail(m));
            // Nom d'une entreprise a partir de son code, pour les messages.
            _annuaire.NomEntreprise = code => _comptes?.Entreprises().GetValueOrDefault(code)?.Nom ?? code;
            // Personal address books are stored in the folder of the accounts file, resolved to a
            // full path; "comptes.json" is relative to the current directory when the option is
            // absent.
            _annuaire.Personnel = new CarnetPersonnel(Path.GetDirectoryName(Path.GetFullPath(conf.Texte("comptes", "comptes.json")))!);
            // Migrations are seeded with the keys the directory already knows, and the directory
            // then asks the migration register whether an ID is blocked.
            _migrations = new MigrationsCles(Path.Combine(repertoire, "migrations-cles.json"), _annuaire.ClesConnues());
            _annuaire.IdBloque = _migrations.Bloque;
            var alerter = _annuaire;
            // Every later key alert is written to the central history and sent as a critical
            // Telegram notice.
            _migrations.Alerter = texte => { alerter.Historiser("cle : " + texte, "valtavio"); Telegram.AvertirCritique("⚠️ " + texte); };
            // A degraded state found while loading the migration register is reported once, here
            // at startup.
            if (_migrations.Degrade is { } degrade) { _annuaire.Historiser("cle : " + degrade, "valtavio"); Telegram.AvertirCritique("⚠️ " + degrade); }
            // The snapshot is connected PCs, available sessions, and open console sessions (0
            // without accounts). It is taken by calling these delegates, so it always reflects
            // current values.
            _stats = new Statistiques(Path.Combine(repertoire, "stats.json")) { Instant = () => (_annuaire.Connectes(), _reserve.Disponibles, _comptes?.SessionsOuvertes ?? 0) };
            _annuaire.Stats = _stats;
            // UDP relay figures are added to the statistics only when the relay exists.
            if (_relais != null) _stats.Udp = () => (_relais.SessionsActives, _relais.OctetsRelayes, _relais.Inscriptions);
            if (conf.TexteOuNull("comptes") is { } fichierComptes)
            {
                // Aborts startup: account passwords would otherwise travel over a plain link.
                if (!_tls) throw new ArgumentException("les comptes des techniciens exigent --tls : les mots de passe ne passent pas en clair.");
                _comptes = new Comptes(fichierComptes);
                // Enrollment codes are kept with the same file path as the accounts.
                _inscriptions = new Inscriptions(fichierComptes);
                _annuaire.Comptes = _comptes;
            }
        }
    }

    /// <summary>
    /// Throws before opening any port when there is nothing to serve. Task.WhenAll waits for every
    /// listener, so a failure in one task surfaces only after all the others stop.
    /// </summary>
    public async Task ExecuterAsync(CancellationToken jeton)
    {
        if (_annuaire == null && _contexte.Config.Services.Count == 0)
            throw new ArgumentException("au moins un --service, --service-udp ou --annuaire est necessaire");

        // Must come before the listeners, because the WebSocket port and every agent link read
        // _certificat.
        PreparerCertificat();

        // Agents are accepted on all interfaces with a backlog of 32. Local services and the
        // directory bind only _adresseLocale.
        var ecouteAgents = Contexte.EcouterTcp(IPAddress.Any, _portAgents, 32);
        try
        {
            var taches = new List<Task> { AccueillirAgentsAsync(ecouteAgents, jeton), SurveillerReserveAsync(jeton) };
            Socket? ecouteWebSocket = null;
            // A WebSocket port without a certificate is silently not opened, because those links
            // must use the inner channel, which needs the certificate.
            if (_portWebSocket > 0 && _certificat != null)
            {
                ecouteWebSocket = Contexte.EcouterTcp(IPAddress.Any, _portWebSocket, 32);
                taches.Add(AccueillirWebSocketsAsync(ecouteWebSocket, jeton));
            }

            var annonces = new List<(string Quoi, string Adresse, string Type)>();
            // _stats is never null here: the constructor creates it together with _annuaire.
            if (_annuaire != null) { taches.Add(_annuaire.ServirAsync(_adresseLocale, _portAnnuaire, jeton)); taches.Add(_stats!.NoterAsync(jeton)); annonces.Add(("Annuaire des clients", $"{_adresseLocale}:{_portAnnuaire}", "support")); }
            if (_relais != null) { taches.Add(_relais.ServirAsync(jeton)); annonces.Add(("Relais des liaisons directes", $"*:{_relais.Port}", "UDP")); }
            foreach (var service in _contexte.Config.Services)
            {
                annonces.Add(($"Equipement \"{service.Nom}\"", $"{_adresseLocale}:{service.PortLocal}", service.Udp ? "UDP" : "TCP"));
                // Each declared service gets its own listening task, TCP or UDP according to its
                // flag.
                taches.Add(service.Udp ? ServirUdpAsync(service, jeton) : ServirTcpAsync(service, jeton));
            }

            _contexte.Affichage.Demarrage("Ce PC devient le poste de maintenance",
                new[] { $"Il attend les agents des sites sur le port {_portAgents}{(_tls ? ", liaison chiffree" : ", liaison en clair")}{(_cle == null ? "." : ", avec mot de passe.")}",
                    "Chaque equipement distant apparait alors sur une adresse locale,", "comme s'il etait pose sur le bureau :" },
                annonces,
                consigne: "En attente d'un agent. Tant qu'aucun site n'appelle, ces adresses acceptent "
                    + "la connexion puis la ferment aussitot.");
            try { await Task.WhenAll(taches); }
            finally { ecouteWebSocket?.Dispose(); }
        }
        finally { ecouteAgents?.Dispose(); }
    }

    /// Atteste pour le technicien son acces a un PC, signe par le certificat du concentrateur.
    Reponse Attester(string? pc, Comptes.Identite qui)
    {
        // Attestations bind the technician to a machine key, so sessions opened without one are
        // refused first.
        if (qui.Cle == null) return Reponse.Echec("session sans cle de machine : se reconnecter avec une application a jour");
        // IdVisible returns null when the technician cannot see this PC. That case, a missing PC
        // name and a missing certificate all get the same refusal.
        if (pc == null || _annuaire!.IdVisible(pc, qui) is not { } visible || _certificat == null)
            return Reponse.Echec("pas d'acces a " + pc);
        var (cible, voir, clePc) = visible;
        // A view-only access gets the target "voir:" plus the ID. The expiry is now plus
        // Attestation.Validite in Unix seconds, and the PC key fingerprint is included only when
        // the directory knows the key. The two zeros take the place of the issue time and the
        // revocation time that AttesterCode fills in.
        var (attestation, empreinte) = new Attestation(qui.Login, qui.Nom, qui.Entreprise, qui.Cle, voir ? "voir:" + cible : cible,
            DateTimeOffset.UtcNow.Add(Attestation.Validite).ToUnixTimeSeconds(),
            clePc == null ? null : Attestation.EmpreinteDe(Convert.FromBase64String(clePc)),
            _comptes!.Avatars.Empreinte(qui.Login), 0, 0).Signer(_certificat);
        return new Reponse { Ok = true, Contenu = attestation, Sha256 = empreinte };
    }

    /// Decision prise sur une demande d'ajout d'un PC au carnet.
    Reponse DeciderDemande(Requete r, Comptes.Identite qui, string adresse)
    {
        // r.Texte is the PC ID and is assumed non-null. DeciderPc calls this only after ADemande
        // found a request for it.
        var pc = r.Texte!;
        if (r.Op == "pc-refuser")
        {
            // A null request means refusal failed, and the first element then carries the reason.
            var (erreurRefus, refusee) = _annuaire!.RefuserDemande(pc, qui);
            if (refusee == null) return Reponse.Echec(erreurRefus!);
            _annuaire.Historiser($"{qui.Nom} : demande de {refusee.ParNom} pour le PC {pc} refusee", refusee.Entreprise);
            return new Reponse { Ok = true, SortieStandard = $"demande de {refusee.ParNom} pour {pc} refusee" };
        }

        // r.Chemin is the optional folder to file the PC under in the company's address book.
        var (erreur, demande) = _annuaire!.AccepterDemande(pc, qui, r.Chemin);
        if (demande == null) return Reponse.Echec(erreur!);
        var fait = "PC " + pc + " ajoute au carnet de l'entreprise " + demande.Entreprise + (string.IsNullOrWhiteSpace(r.Chemin) ? "" : ", dossier " + r.Chemin.Trim());
        // When the administrator also picks "voir" or "controler", the requester gets that access.
        // The access clause is added to the message only when ChangerAcces returns null; otherwise
        // the PC is still added without it.
        if (r.Action is "voir" or "controler" && _comptes!.ChangerAcces(demande.Par, new Comptes.Acces(demande.Entreprise, null, pc, r.Action == "voir"), true) == null)
            fait += ", acces " + (r.Action == "voir" ? "voir" : "controler") + " pour " + demande.ParNom;
        _annuaire.Historiser($"{qui.Nom} : {fait} (demande de {demande.ParNom})", demande.Entreprise);
        Telegram.Avertir($"🖥️ {qui.Nom} : {fait} (demande de {demande.ParNom}, depuis {adresse})");
        return new Reponse { Ok = true, SortieStandard = fait };
    }

    /// Demande un PC identifie par sa cle publique. La demande est signee par la cle du PC : on verifie
    /// qu'elle vient bien de ce PC avant de l'enregistrer.
    Reponse DemanderPc(Requete r, Comptes.Identite qui, string adresse)
    {
        // Commande carries the PC's Unix time in seconds, and it must be within 300 s of the hub's
        // clock. For example, at 1000 a time of 700 passes (gap exactly 300) and 699 fails.
        // Session is the PC public key in base64, and Arguments the signature over the time and
        // Texte.
        if (qui.Agent) return Reponse.Echec("un agent IA ne demande pas de PC");
        if (!long.TryParse(r.Commande, out var heure) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - heure) > 300
            || !SignatureDemandeValide(r.Session, heure, r.Texte!, r.Arguments))
            return Reponse.Echec("demande non signee par ce PC (ou horloge du PC fausse de plus de 5 minutes)");
        // The PC ID is derived from the public key bytes, so the request can only name the PC
        // whose key signed it.
        var pc = AssistancePonctuelle.IdDe(Convert.FromBase64String(r.Session!));
        return SuiteDemande(_annuaire!.DemanderPc(pc, r.Session!, qui, r.Texte!, _comptes!.ValideLesExternes), qui, pc, r.Texte, adresse);
    }

    /// Demande un PC par son ID a 9 chiffres. `r.Commande` porte l'heure et `r.Session` le recu du PC.
    Reponse DemanderPcParCode(Requete r, Comptes.Identite qui, string adresse)
    {
        if (qui.Agent) return Reponse.Echec("un agent IA ne demande pas de PC");
        // Normaliser returns null for anything that is not a valid ID, which stops the request
        // before the directory is asked.
        var id = AssistancePonctuelle.Normaliser(r.Texte);
        if (id == null) return Reponse.Echec("ID du PC attendu (9 chiffres)");
        // A receipt is passed only when the time parses and Session is not empty; otherwise the
        // directory gets null.
        AssistancePonctuelle.Recu? recu = long.TryParse(r.Commande, out var heure) && r.Session is { Length: > 0 }
            ? new(heure, r.Session) : null;
        return SuiteDemande(_annuaire!.DemanderPcParCode(id, qui, r.Arguments, _comptes!.ValideLesExternes, recu), qui, id, r.Arguments, adresse);
    }

    /// <summary>
    /// Shared tail of both PC request paths. A non-null owner sends the request to the
    /// cross-company access flow; otherwise it becomes a request to add the PC to the requester's
    /// own company address book.
    /// </summary>
    Reponse SuiteDemande(AnnuaireConcentrateur.ResultatDemande resultat, Comptes.Identite qui, string id, string? message, string adresse)
    {
        var (erreur, titre, _, _, _) = resultat;
        if (erreur != null) return Reponse.Echec(erreur);
        if (resultat.Proprietaire != null) return DemanderAcces(resultat, qui, id, message, adresse);
        _annuaire!.Historiser($"{qui.Nom} demande le PC {titre} (ID {id}) pour le carnet" + (string.IsNullOrWhiteSpace(message) ? "" : " : " + message.Trim()), qui.Entreprise);
        Telegram.Avertir($"🖥️ {qui.Nom} <{qui.Login}> demande d'ajouter le PC {titre} au carnet de l'entreprise {qui.Entreprise} (depuis {adresse})");
        return new Reponse { Ok = true, SortieStandard = $"demande envoyee : les administrateurs de votre entreprise vont l'examiner ({titre})" };
    }

    /// Le PC appartient deja a une autre entreprise : l'acces est accorde d'office ou attend un de ses administrateurs,
    /// sans jamais en deplacer la fiche.
    Reponse DemanderAcces(AnnuaireConcentrateur.ResultatDemande resultat, Comptes.Identite qui, string id, string? message, string adresse)
    {
        // Each outcome is written to two histories: the owning company and the requester's
        // company. The record itself never moves.
        var proprietaire = resultat.Proprietaire!;
        var nomProprietaire = _comptes!.Entreprises().GetValueOrDefault(proprietaire)?.Nom ?? proprietaire;
        var entete = $"{qui.Nom} <{qui.Login}> ({qui.Entreprise}) demande l'acces au PC {resultat.Titre} (ID {id})" + (string.IsNullOrWhiteSpace(message) ? "" : " : " + message.Trim());
        // When the directory accepted the request on its own, access is granted right away. If
        // ChangerAcces fails, its message is returned and nothing is logged.
        if (resultat.Acceptee)
        {
            var erreurAcces = _comptes.ChangerAcces(qui.Login, new Comptes.Acces(proprietaire, null, resultat.Fiche, false), true); // voir
            if (erreurAcces != null) return Reponse.Echec(erreurAcces);
            _annuaire!.Historiser(entete + " : accepte automatiquement", proprietaire);
            _annuaire.Historiser(entete + " : accepte automatiquement par " + nomProprietaire, qui.Entreprise);
            Telegram.Avertir($"🖥️ {entete} : accepte automatiquement pour l'entreprise {proprietaire} (depuis {adresse})");
            return new Reponse { Ok = true, SortieStandard = $"ce PC est a {nomProprietaire} : acces accorde ({resultat.Titre}) ; ses administrateurs sont prevenus" };
        }
        _annuaire!.Historiser(entete + " : en attente d'un administrateur", proprietaire);
        _annuaire.Historiser(entete, qui.Entreprise);
        Telegram.Avertir($"🖥️ {entete} : en attente d'un administrateur de {proprietaire} (depuis {adresse})");
        return new Reponse { Ok = true, SortieStandard = $"ce PC est a {nomProprietaire} : demande envoyee a ses administrateurs ({resultat.Titre})" };
    }

    /// Decision d'un administrateur sur la demande d'acces d'un technicien d'une autre entreprise.
    Reponse DeciderExterne(Requete r, Comptes.Identite qui, string adresse)
    {
        // The decision covers one request from another company. r.Arguments names the requester,
        // and `proprietaire` is the company that owns the PC.
        var pc = r.Texte!;
        var (erreur, demande, proprietaire) = _annuaire!.DeciderExterne(pc, r.Arguments, qui);
        if (demande == null) return Reponse.Echec(erreur!);
        string fait;
        if (r.Op == "pc-accepter")
        {
            // r.Action "voir" passes true to the access's last flag; any other action grants
            // control.
            var erreurAcces = _comptes!.ChangerAcces(demande.Par, new Comptes.Acces(proprietaire, null, pc, r.Action == "voir"), true);
            if (erreurAcces != null) return Reponse.Echec(erreurAcces);
            fait = $"acces {(r.Action == "voir" ? "voir" : "controler")} au PC {pc} pour {demande.ParNom} ({demande.Entreprise})";
        }
        else
            fait = $"demande de {demande.ParNom} ({demande.Entreprise}) pour le PC {pc} refusee";
        _annuaire.Historiser($"{qui.Nom} : " + fait, proprietaire);
        _annuaire.Historiser($"{qui.Nom} ({proprietaire}) : {fait}", demande.Entreprise);
        Telegram.Avertir($"🖥️ {qui.Nom} : {fait} (depuis {adresse})");
        return new Reponse { Ok = true, SortieStandard = fait };
    }

    /// <summary>
    /// Returns UTF-8 bytes made of three newline-separated lines: a fixed tag, the ID and the time.
    /// A change to this layout breaks signatures made by the other side.
    /// </summary>
    public static byte[] DonneesCodeAccepte(string id, long heure) => System.Text.Encoding.UTF8.GetBytes($"ElneRel-Code-Accepte-1\n{id}\n{heure}");

    /// Le message signe par le PC pour sa demande au concentrateur.
    public static byte[] DonneesDemandePc(long heure, string? message)
        => [.. System.Text.Encoding.UTF8.GetBytes("ElneRel-Demande-PC-1\n"), .. System.Text.Encoding.UTF8.GetBytes($"{heure}\n{message ?? ""}")];

    /// <summary>
    /// Verifies an ECDSA SHA-256 signature over DonneesDemandePc, which prefixes a fixed tag line
    /// and turns a null message into an empty one. A missing key or signature, bad base64 or a key
    /// that cannot be imported all yield false instead of an exception.
    /// </summary>
    static bool SignatureDemandeValide(string? clePublique, long heure, string? message, string? signature)
    {
        if (string.IsNullOrEmpty(clePublique) || string.IsNullOrEmpty(signature)) return false;
        try
        {
            using var cle = System.Security.Cryptography.ECDsa.Create();
            ClePc.ImporterCanonique(cle, Convert.FromBase64String(clePublique));
            return cle.VerifyData(DonneesDemandePc(heure, message), Convert.FromBase64String(signature), System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException) { return false; }
    }

    /// Change ou retire la photo d'avatar du compte connecte.
    Reponse ChangerAvatar(Requete r, Comptes.Identite qui)
    {
        // An empty Texte becomes null, which Avatars.Changer receives as removing the photo;
        // invalid base64 is refused before Avatars is touched.
        byte[]? octets;
        try { octets = string.IsNullOrEmpty(r.Texte) ? null : Convert.FromBase64String(r.Texte); }
        catch (FormatException) { return Reponse.Echec("image illisible"); }
        // A null fingerprint on success means the photo was removed, which picks the history
        // wording below.
        var (empreinte, erreur) = _comptes!.Avatars.Changer(qui.Login, octets);
        if (erreur != null) return Reponse.Echec(erreur);
        _annuaire!.Historiser(qui.Nom + " : photo " + (empreinte == null ? "retiree" : "changee"), qui.Entreprise);
        return new Reponse { Ok = true, Sha256 = empreinte };
    }

    /// La photo d'un compte visible par le technicien (la sienne par defaut).
    Reponse LireAvatar(string? login, Comptes.Identite qui)
    {
        // An empty login means the caller's own photo; other logins are trimmed.
        login = string.IsNullOrWhiteSpace(login) ? qui.Login : login.Trim();
        // An unknown account and an account the caller may not see get the same message.
        if (!_comptes!.Lire().TryGetValue(login, out var compte) || !Avatars.Visible(qui, compte))
            return Reponse.Echec("compte inconnu : " + login);
        var image = _comptes.Avatars.Lire(compte.Login);
        // No stored photo is still a success, with no content and no fingerprint.
        return image == null ? new Reponse { Ok = true } : new Reponse { Ok = true, Contenu = Convert.ToBase64String(image.Value.Octets), Sha256 = image.Value.Empreinte };
    }

    /// Migrations de cle en attente, ID bloques, refus, rattachements et deblocages.
    Reponse Migrations(Requete r, Comptes.Identite qui, string adresse)
    {
        // All five migration operations are for super administrators only and need the directory's
        // migration register.
        if (!qui.Super) return Reponse.Echec("reserve aux administrateurs VALTAVIO");
        if (_migrations == null) return Reponse.Echec("pas d'annuaire sur ce serveur");
        // An invalid ID becomes the empty string, and the migration register then simply finds
        // nothing for it.
        var id = AssistancePonctuelle.Normaliser(r.Texte) ?? "";
        switch (r.Op)
        {
            case "pc-migrations":
                // The JSON carries pending migrations, blocked IDs, the end date, attempts and any
                // degraded state, in the ListeMigrations record below.
                return new Reponse { Ok = true, SortieStandard = Comptes.Json(new ListeMigrations(_migrations.Liste(), _migrations.Bloques(), _migrations.Fin, _migrations.Tentatives(), _migrations.Degrade)) };
            case "pc-migration-refuser":
                MigrationsCles.Migration? migration;
                string? detache;
                // Refusing and detaching happen under the same lock as JugerCle, so no
                // announcement is judged while the record still points at the refused key.
                using (_verrouMigrations.EnterScope())
                {
                    migration = _migrations.Refuser(id);
                    // Detacher returns the name of a record left without a key, or null when
                    // nothing had moved.
                    detache = migration == null ? null : _annuaire!.Detacher(migration.AncienId, migration.NouvelId);
                }
                if (migration == null) return Reponse.Echec("pas de migration a refuser pour l'ID " + r.Texte);
                var texte = $"migration de l'ID {AssistancePonctuelle.Lisible(migration.AncienId)} vers {AssistancePonctuelle.Lisible(migration.NouvelId)} refusee : "
                    + "les deux ID sont bloques" + (detache == null ? "" : " ; la fiche " + detache + " n'a plus de cle et attend « Rattacher a un ID »");
                _annuaire!.Historiser($"{qui.Nom} : {texte}", "valtavio");
                Telegram.Avertir($"🔑 {qui.Nom} : {texte} (depuis {adresse})");
                return new Reponse { Ok = true, SortieStandard = texte };
            case "pc-rattacher":
                var anterieur = AssistancePonctuelle.Normaliser(r.Arguments) ?? "";
                string nom;
                string? probleme;
                using (_verrouMigrations.EnterScope())
                {
                    // The candidate must be an attempt by the earlier ID to take over this one.
                    // Each early return inside the using block releases the lock.
                    var candidat = _migrations.Candidat(id, anterieur);
                    if (candidat == null) return Reponse.Echec("l'ID " + r.Arguments + " n'a jamais tente de reprendre l'ID " + r.Texte);
                    var deja = _annuaire!.PeutRattacher(id, anterieur);
                    if (deja != null) return Reponse.Echec(deja);
                    (nom, probleme) = _annuaire.Rattacher(id, anterieur, candidat.NouvelleCle);
                    if (probleme != null) return Reponse.Echec(probleme);
                    _migrations.Rattacher(candidat);
                }
                var texte2 = $"fiche {nom} (ancien ID {AssistancePonctuelle.Lisible(id)}) rattachee a l'ID {AssistancePonctuelle.Lisible(anterieur)}";
                _annuaire.Historiser($"{qui.Nom} : {texte2}", "valtavio");
                Telegram.Avertir($"🔑 {qui.Nom} : {texte2} (depuis {adresse})");
                return new Reponse { Ok = true, SortieStandard = texte2 };
            case "pc-ancien-retirer":
                bool retire;
                // Only IDs confirmed as former keys can be removed; anything else returns false.
                using (_verrouMigrations.EnterScope()) retire = _migrations.RetirerAncien(id);
                if (!retire) return Reponse.Echec("l'ID " + r.Texte + " n'est pas une cle d'avant confirmee");
                _annuaire!.Historiser($"{qui.Nom} : ID {AssistancePonctuelle.Lisible(id)} retire des cles d'avant", "valtavio");
                return new Reponse { Ok = true, SortieStandard = "ID " + AssistancePonctuelle.Lisible(id) + " retire des cles d'avant" };
            // Only "pc-id-debloquer" reaches this branch, since the dispatcher sends exactly these
            // five operations here.
            default:
                bool deblocage;
                using (_verrouMigrations.EnterScope()) deblocage = _migrations.Debloquer(id);
                if (!deblocage) return Reponse.Echec("l'ID " + r.Texte + " n'est pas bloque");
                var geste = "ID " + AssistancePonctuelle.Lisible(id) + " debloque (inscription manuelle)";
                _annuaire!.Historiser($"{qui.Nom} : {geste}", "valtavio");
                Telegram.Avertir($"🔑 {qui.Nom} : {geste} (depuis {adresse})");
                return new Reponse { Ok = true, SortieStandard = geste };
        }
    }

    /// PC en attente, acceptation ou refus d'un PC ou d'une demande.
    Reponse DeciderPc(Requete r, Comptes.Identite qui, string adresse)
    {
        // Plain technicians cannot list or decide pending PCs.
        if (!qui.Super && !qui.Admin) return Reponse.Echec("reserve aux administrateurs de l'entreprise");
        // The JSON list is filtered for the caller by the directory. The text form is filled only
        // for super administrators and stays empty for company administrators.
        if (r.Op == "pc-attente") return new Reponse { Ok = true, SortieStandard = r.Format == "json" ? Comptes.Json(_annuaire!.ListeEnAttente(qui)) : (qui.Super ? _annuaire!.EnAttente() : "") };
        // Avec un demandeur nomme, la decision porte sur une demande d'acces venue d'une autre entreprise.
        if (!string.IsNullOrEmpty(r.Arguments) && r.Op is "pc-accepter" or "pc-refuser")
        {
            if (!_annuaire!.ADemande(r.Texte ?? "", qui, r.Arguments)) return Reponse.Echec("pas de demande de " + r.Arguments + " pour " + r.Texte);
            return DeciderExterne(r, qui, adresse);
        }
        // A pending request for this PC that the caller may decide goes to DeciderDemande, for
        // both accept and refuse.
        if (_annuaire!.ADemande(r.Texte ?? "", qui))
            return DeciderDemande(r, qui, adresse);
        // Without such a request, only super administrators may decide on a raw pending PC.
        if (!qui.Super) return Reponse.Echec("pas de demande pour " + r.Texte);
        string? dossier = null;
        if (r.Op == "pc-accepter")
        {
            // Without a folder, the company defaults to a built-in code. Codes are trimmed and
            // lowercased, and the company must exist and be active.
            dossier = (string.IsNullOrWhiteSpace(r.Dossier) ? "valtavio" : r.Dossier.Trim()).ToLowerInvariant();
            if (!_comptes!.Entreprises().TryGetValue(dossier, out var entreprise) || !entreprise.Active) return Reponse.Echec("entreprise inconnue ou desactivee : " + dossier);
        }
        // A null dossier tells the directory to refuse and remove the PC; a company accepts it
        // there.
        var erreur = _annuaire!.Decider(r.Texte ?? "", dossier, r.Chemin);
        if (erreur != null) return Reponse.Echec(erreur);
        var action = dossier == null ? "PC " + r.Texte + " refuse et retire" : "PC " + r.Texte + " accepte dans l'entreprise " + dossier + (string.IsNullOrWhiteSpace(r.Chemin) ? "" : ", dossier " + r.Chemin.Trim());
        _annuaire.Historiser($"{qui.Nom} : " + action, dossier ?? "valtavio");
        Telegram.Avertir($"🔑 {qui.Nom} : {action} (depuis {adresse})");
        return new Reponse { Ok = true, SortieStandard = action };
    }

    // =========================================================================================
    //  Codes d'inscription par entreprise : sans eux, un ID inconnu ne peut pas etre enregistre.
    // =========================================================================================

    /// Creation, listage ou suppression d'un code d'inscription. Un administrateur gere son entreprise, un super
    /// les codes de toutes.
    Reponse Inscrire(Requete r, Comptes.Identite qui)
    {
        // The target company comes from Dossier, trimmed and lowercased, or else from the caller's
        // own company. Comptes.Gere decides whether the caller manages it.
        var entreprise = !string.IsNullOrWhiteSpace(r.Dossier) ? r.Dossier.Trim().ToLowerInvariant() : qui.Entreprise;
        if (!Comptes.Gere(qui, entreprise) || _inscriptions == null) return Reponse.Echec("reserve aux administrateurs de l'entreprise");
        switch (r.Op)
        {
            case "inscription-creer":
                if (!_comptes!.Entreprises().TryGetValue(entreprise, out var ent) || !ent.Active) return Reponse.Echec("entreprise inconnue ou desactivee : " + entreprise);
                var dossier = string.IsNullOrWhiteSpace(r.Chemin) ? "" : r.Chemin.Trim();
                // Only the first four characters of the new code reach the history; the full code
                // is returned once, to the caller.
                var code = _inscriptions.Creer(entreprise, dossier.Length > 0 ? dossier : null, qui.Nom);
                _annuaire!.Historiser($"{qui.Nom} : code d'inscription {code[..4]}... pour l'entreprise {entreprise}{(dossier.Length > 0 ? ", dossier " + dossier : "")}", entreprise);
                return new Reponse { Ok = true, SortieStandard = code };
            // A super administrator who gives no company sees every code; everyone else sees one
            // company's codes.
            case "inscriptions":
                // Un super sans filtre voit tous les codes ; sinon ceux de l'entreprise.
                if (r.Format == "json")
                    return new Reponse { Ok = true, SortieStandard = Comptes.Json(_inscriptions.Liste(qui.Super && string.IsNullOrWhiteSpace(r.Dossier) ? null : entreprise)
                        .Select(i => new CodeVu(i.Debut, i.Entreprise, i.Dossier, i.Expire, i.Par)).ToList()) };
                var texte = string.Join('\n', _inscriptions.Liste(qui.Super && string.IsNullOrWhiteSpace(r.Dossier) ? null : entreprise)
                    .Select(i => $"{i.Debut}-....  {i.Entreprise,-16} {i.Dossier ?? "(sans dossier)",-20} jusqu'au {i.Expire:dd/MM/yyyy}  par {i.Par}"));
                return new Reponse { Ok = true, SortieStandard = texte };
            default:
                // Deletion is limited to the caller's company, except for super administrators,
                // who pass null as the filter.
                return _inscriptions.Supprimer(r.Texte ?? "", qui.Super ? null : entreprise) ? new Reponse { Ok = true, SortieStandard = "code " + r.Texte + " retire" } : Reponse.Echec("code inconnu : " + r.Texte);
        }
    }

    /// Les operations reservees a la console d'administration web.
    public static bool ReserveeAuPortail(Requete r) => r.Op is "comptes" or "oublier" or "compte-ajouter" or "compte-inviter" or "agent-reglages" or "agent-revoquer" or "externes-regle" or "compte-supprimer" or "compte-suspendre"
        or "sans-code-compte" or "telegram-changer" or "compte-appareils" or "demande-accepter" or "agent-creer" or "agent-jeton" or "compte-type" or "entreprises" or "pc-accepter" or "agent-suspendre"
        or "demande-refuser" or "pc-id-debloquer" or "ia-autoriser" or "compte-email" or "acces-donner" or "logo-changer" or "inscription-creer" or "inscription-supprimer" or "entreprise-ajouter"
        or "entreprise-desactiver" or "entreprise-supprimer" or "sans-code-entreprise" or "entreprise-activer" or "entreprise-renommer" or "compte-nom" or "compte-deconnecter" or "inscriptions" or "acces-retirer"
        or "hors-carnet-regle" or "pc-attente" or "pc-refuser" or "demandes" or "pc-rattacher" or "pc-migrations" or "pc-migration-refuser" or "pc-ancien-retirer" or "telegram-lire" or "stats"
        || r.Op == "commandes-ecrire" && r.Action == "entreprise";

    /// Lecture et acceptation d'une invitation, relayees par le portail avec son secret de service.
    Reponse Invitation(Requete r, string adresse)
    {
        // Both invitation operations need the portal's service secret. A wrong secret raises a
        // suspicion keyed by the source address.
        if (!SecretPortail(r.Shell))
        {
            Telegram.Soupcon("portail:" + adresse, r.Op + " avec un secret de service faux depuis " + adresse);
            return Reponse.Echec("console d'administration non reconnue par le serveur");
        }
        if (r.Op == "invitation-lire")
        {
            // A null view means an unknown, expired or used invitation, and all three get one
            // message.
            var vue = _comptes!.LireInvitation(r.Texte);
            return vue == null
                ? Reponse.Echec("invitation inconnue, expirée ou déjà utilisée : demandez-en une nouvelle à votre administrateur")
                : new Reponse { Ok = true, SortieStandard = Comptes.Json(vue) };
        }
        // On failure `cree` is null and the first element carries the error text. Only the first
        // six characters of the invitation token are recorded with the failure.
        var (login, cree) = _comptes!.AccepterInvitation(r.Texte!, r.Arguments ?? "", r.Session ?? "", r.Commande ?? "");
        if (cree == null)
        {
            NoterEchec(adresse, r.Texte?[..Math.Min(6, r.Texte.Length)] ?? "");
            return Reponse.Echec(login);
        }
        _annuaire!.Historiser($"invitation acceptee : {cree.Nom} <{cree.Login}> ({r.Vers})", cree.Entreprise);
        Telegram.Avertir($"✉️ invitation acceptée : {cree.Nom} <{cree.Login}>, entreprise {cree.Entreprise}{(cree.Admin ? " (administrateur)" : "")}, {r.Vers}");
        return new Reponse { Ok = true, SortieStandard = cree.Login };
    }

    /// Le portail marque comme envoyees les alertes qu'il a prises en charge.
    Reponse Avisees(string? fiches)
    {
        // The portal sends record names one per line; empty lines are dropped before marking.
        _annuaire!.MarquerAvisees((fiches ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries));
        return new Reponse { Ok = true };
    }

    /// <summary>
    /// The address shown in the refusal comes from an environment variable, with a built-in
    /// fallback.
    /// </summary>
    static string RefusHorsPortail => "réservé à la console d'administration web : " + (Environment.GetEnvironmentVariable("PORTAIL_ADRESSE") ?? "https://portail.example/remote/admin/");

    /// <summary>
    /// The expected secret comes from an environment variable and must have at least 24 characters.
    /// Comparison is done with CryptographicOperations.FixedTimeEquals on UTF-8 bytes, which also
    /// returns false for inputs of different lengths.
    /// </summary>
    static bool SecretPortail(string? donne)
    {
        var attendu = Environment.GetEnvironmentVariable("PORTAIL_SECRET") ?? "";
        // Jamais de secret court : une variable absente ou vide n'ouvre pas le portail.
        return attendu.Length >= 24 && donne != null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(attendu), System.Text.Encoding.UTF8.GetBytes(donne));
    }

    (string? raison, MigrationsCles.Statut statut) JugerCle(Tunnel.Annonce annonce, string adresse)
    {
        // Takes the migration lock so judging cannot interleave with administrator migration
        // operations or with Confirmer.
        lock (_verrouMigrations) return JugerCleSousVerrou(annonce, adresse);
    }

    (string? raison, MigrationsCles.Statut statut) JugerCleSousVerrou(Tunnel.Annonce annonce, string adresse)
    {
        // Each alert from the judgment is written to the central history and raised as a suspicion
        // keyed by the announced ID.
        var jugement = _migrations!.Juger(annonce, adresse, _annuaire!.Carnet);
        foreach (var alerte in jugement.Alertes)
        {
            _annuaire.Historiser("cle : " + alerte, "valtavio");
            Telegram.Soupcon("cle:" + annonce.Id, alerte, aviser: true);
        }
        // A migration is rolled back in the finally unless AppliquerMigration set `appliquee`. So
        // an early return, a failed validation or an exception all cancel it.
        if (jugement.AAppliquer is { } m)
        {
            var appliquee = false;
            try { return AppliquerMigration(jugement, m, annonce, adresse, out appliquee); }
            finally { if (!appliquee) _migrations.Annuler(m); }
        }
        // Without a migration to apply, the judgment's refusal and status are returned unchanged.
        return (jugement.Refus, jugement.Migration);
    }

    (string? raison, MigrationsCles.Statut statut) AppliquerMigration(MigrationsCles.Jugement jugement, MigrationsCles.Migration m, Tunnel.Annonce annonce, string adresse, out bool valide)
    {
        // `valide` is the caller's cue to keep the migration, and it becomes true only after the
        // register has validated it.
        valide = false;
        // Migrer returns the name of the moved record, or null when none moved.
        var migree = _annuaire!.Migrer(m.AncienId, m.AncienneCle, m.NouvelId, m.NouvelleCle, m.Date, m.CleUtilisateur, m.Transfert);
        // The old ID still holds its old key although nothing moved, so the new ID already has a
        // record. The status becomes Attente.
        if (migree == null && _annuaire.ClePcParId(m.AncienId) == m.AncienneCle)
        {
            // Le nouvel ID a deja une fiche : la migration reste en attente.
            var attente = $"migration de l'ID {AssistancePonctuelle.Lisible(m.AncienId)} vers {AssistancePonctuelle.Lisible(m.NouvelId)} en attente : le nouvel ID a deja une fiche (la retirer dans le portail)";
            _annuaire.Historiser("cle : " + attente, "valtavio");
            Telegram.Soupcon("cle:" + annonce.Id, attente, aviser: true);
            return (jugement.Refus, MigrationsCles.Statut.Attente);
        }
        // A migration the register will not validate is reported as waiting, and the caller
        // cancels it.
        if (!_migrations!.Valider(m)) return (jugement.Refus, MigrationsCles.Statut.Attente);
        valide = true;
        // Administrators attached to the old ID lose that role as soon as the migration is
        // validated.
        _comptes?.RetirerAdminPc(m.AncienId, DateTime.UtcNow); // l'ID migre perd ses administrateurs
        var texte = $"PC {DemandeTelegram.Nom(annonce.Site, true)} : ID {AssistancePonctuelle.Lisible(m.AncienId)} remplace par {AssistancePonctuelle.Lisible(m.NouvelId)} "
            + $"({(m.Transfert ? "cle de la personne passee au service" : "changement de cle")}) depuis {adresse}" + (migree == null ? ", sans fiche deplacee" : ", fiche " + migree);
        _annuaire.Historiser(texte, "valtavio");
        // The history always records the change; Telegram hears of it only when a record actually
        // moved.
        if (migree != null) Telegram.Avertir("🔑 " + texte);
        return (jugement.Refus, jugement.Migration);
    }

    /// <summary>
    /// AcceptAsync throws on cancellation, which ends this loop and surfaces through Task.WhenAll.
    /// Each link runs on its own task so a slow handshake never delays the next accept.
    /// </summary>
    async Task AccueillirAgentsAsync(Socket ecoute, CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested)
        {
            var socket = await ecoute.AcceptAsync(jeton);
            // Chaque liaison est accueillie dans sa propre tache : l'accepteur repart aussitot.
            _ = Task.Run(() => AccueillirUnAgentAsync(socket, jeton), jeton);
        }
    }

    /// <summary>
    /// `transport` and `adresseReelle` are set only for WebSocket links: the stream is already
    /// unwrapped and the address is the real client's. A plain TCP link derives both from the
    /// socket.
    /// </summary>
    async Task AccueillirUnAgentAsync(Socket socket, CancellationToken jeton, Stream? transport = null, string? adresseReelle = null)
    {
        Stream? flux = null;
        // Une place par liaison en accueil, bornee par adresse et au total.
        var place = _places.Prendre(adresseReelle ?? ReserveSessions.AdresseDe(socket));
        if (place == null)
        {
            _contexte.TracerDetail($"liaison refusee depuis {adresseReelle ?? ReserveSessions.AdresseDe(socket)} : trop de liaisons en accueil");
            if (transport != null) await transport.DisposeAsync();
            PompeTcp.Fermer(socket);
            return;
        }

        // This 45-s deadline covers the handshake, the first bytes and the announcement. Sessions
        // kept afterwards use only `jeton`.
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(DelaiAccueil);
        try
        {
            socket.NoDelay = true;
            Contexte.Entretenir(socket);
            // Without a WebSocket transport, Tunnel.AccepterAsync builds the link's stream from
            // the raw socket and the certificate.
            flux = transport
                ?? (Stream)await Tunnel.AccepterAsync(socket, _certificat, delai.Token);
            var adresse = adresseReelle ?? ReserveSessions.AdresseDe(socket);

            // Le premier octet dit la nature de la liaison ; il est rendu au flux pour la suite.
            var premier = new byte[1];
            // A read of 0 bytes means the peer closed before sending anything.
            if (await flux.ReadAsync(premier, delai.Token) == 0) throw new IOException("liaison fermee avant l'annonce");
            // FluxRejoue hands this byte back on the next read, so every handler below still sees
            // the full message from its first byte.
            flux = new FluxRejoue(premier[0], flux);
            // After the inner channel is set up, the first byte is read again, this time from the
            // decrypted stream.
            if (premier[0] == (byte)'C' && _certificat != null) // 'C' = canal interieur, chiffre et authentifie par le certificat
            {
                flux = await CanalInterieur.AccepterAsync(flux, _certificat, delai.Token);
                if (await flux.ReadAsync(premier, delai.Token) == 0) throw new IOException("liaison fermee avant l'annonce");
                flux = new FluxRejoue(premier[0], flux);
            }
            else if (transport != null) throw new IOException("canal interieur obligatoire par le WebSocket");
            // L'etat "ETAT" et l'annonce "ELNEREL" commencent par le meme octet : le second les departage.
            var deux = new byte[2];
            // The replayed first byte comes back as deux[0]. For a status request, deux is
            // {'E','T'}; for an announcement it is {'E','L'}. Both bytes are then put back in
            // order.
            if (premier[0] == (byte)'E' && _annuaire != null)
            {
                if (!await PompeTcp.LireExactementAsync(flux, deux, delai.Token)) throw new IOException("liaison fermee avant l'annonce");
                flux = new FluxRejoue(deux[0], new FluxRejoue(deux[1], flux));
            }
            // Without a directory, deux stays zeroed, so this never matches and the link falls
            // through to the announcement path.
            if (premier[0] == (byte)'E' && deux[1] == (byte)'T' && _annuaire != null)
            {
                await _annuaire.RepondreEtatAsync(flux, delai.Token);
                await flux.DisposeAsync();
                PompeTcp.Fermer(socket);
                return;
            }
            // 'F', 'A' and 'B' links get one directory answer, then the link is closed, and each
            // holds its place until the finally.
            if (premier[0] == (byte)'F' && _annuaire != null)
            {
                await _annuaire.RepondreCodeFauxAsync(flux, delai.Token);
                await flux.DisposeAsync();
                PompeTcp.Fermer(socket);
                return;
            }
            if (premier[0] == (byte)'A' && _annuaire != null)
            {
                await _annuaire.RepondreAlerteAsync(flux, delai.Token);
                await flux.DisposeAsync();
                PompeTcp.Fermer(socket);
                return;
            }
            if (premier[0] == (byte)'B' && _annuaire != null)
            {
                await _annuaire.RepondreBilletAsync(flux, delai.Token);
                await flux.DisposeAsync();
                PompeTcp.Fermer(socket);
                return;
            }
            // The place is released at once. Reading one byte consumes the replayed 'T', and the
            // download runs under `jeton` only, so the 45-s deadline does not apply to it.
            if (premier[0] == (byte)'T')
            {
                place.Dispose(); // un telechargement de binaire ne porte pas de technicien : rien a compter
                if (await flux.ReadAsync(premier, jeton) == 1)
                    await TelechargementRelais.ServirAsync(flux, _telechargements, _contexte.TracerDetail, jeton, 2097152);
                await flux.DisposeAsync();
                PompeTcp.Fermer(socket);
                return;
            }
            // Connexion d'une console de support : meme port, requete en premiere ligne au lieu d'une annonce.
            if (premier[0] == (byte)'J' && _comptes != null && _annuaire != null)
            {
                await AccueillirTechnicienAsync(flux, adresse, jeton, place);
                await flux.DisposeAsync();
                PompeTcp.Fermer(socket);
                return;
            }

            // An address over its announcement failure limit is dropped before its announcement is
            // read.
            if (_limites.Bloquee(adresse))
            {
                _contexte.TracerDetail($"annonce ignoree depuis {adresse} : trop d'echecs");
                await flux.DisposeAsync(); PompeTcp.Fermer(socket);
                return;
            }
            // The place is released right after the announcement is read, so a parked agent
            // session no longer counts against the welcome limits.
            var annonce = await Tunnel.LireAnnonceAsync(flux, _cle, delai.Token);
            place.Dispose();

            // With a directory and no password, only signed announcements are accepted.
            if (annonce is not null && !annonce.Signee && _cle is null && _annuaire is not null) annonce = null; // annonce non signee sans mot de passe refusee
            if (annonce is null)
            {
                _contexte.Affichage.Probleme($"un agent s'est presente depuis {adresse} et a ete refuse : mot de passe ou signature invalide, ou version incompatible.");
                // The alert fires only when the count equals the maximum, so one run of failures
                // raises it once.
                if (_limites.Echec(adresse) == _limites.EchecsMax)
                    Telegram.Soupcon("agent:" + adresse, $"{_limites.EchecsMax} annonces refusees depuis {adresse} en moins de 15 minutes (mauvaise cle ou signature, version trop ancienne) : adresse ignoree pour l'instant");
                await flux.DisposeAsync(); PompeTcp.Fermer(socket);
                return;
            }
            var nomService = annonce.Service;
            // With a directory, an announcement for a service not declared here, compared
            // case-insensitively, is treated as a directory PC.
            var concentrateur = _annuaire != null && !_contexte.Config.Services.Any(services => services.Nom.Equals(nomService, StringComparison.OrdinalIgnoreCase));

            string? refus = null;
            var migration = MigrationsCles.Statut.Aucune;
            AnnuaireConcentrateur.Presentation? verdict = null;
            Inscriptions.Inscription? inscription = null;
            // Signed announcements are accepted only for directory PCs, never for declared
            // services.
            if (annonce.Signee && !concentrateur) refus = "l'annonce signee est reservee aux consoles";
            // Borne par adresse : un signataire ne peut pas retenir des sockets par centaines.
            else if (_reserve.NombreDepuis(adresse) >= _limites.SessionsMax)
            {
                refus = "trop de sessions en attente depuis cette adresse";
                Telegram.Soupcon("sessions:" + adresse, $"{_limites.SessionsMax} sessions en attente depuis {adresse} : les suivantes sont refusees");
            }
            else if (concentrateur)
            {
                // The key is judged only for signed announcements when a migration register
                // exists. A refusal skips the directory.
                if (annonce.Signee && _migrations != null) (refus, migration) = JugerCle(annonce, adresse);
                if (refus == null)
                {
                    var code = annonce.Inscription;
                    // An unknown enrollment code yields null and counts as one failure for the
                    // address, exactly like a refused announcement.
                    inscription = code != null ? _inscriptions?.Valider(code) : null;
                    // Code d'inscription faux : compte comme un echec de l'adresse.
                    if (annonce.Inscription != null && inscription == null) _limites.Echec(adresse);
                    // The directory gets a callback for the per-address limit on new PCs, and its
                    // verdict supplies the refusal, the record name and any suspicion.
                    verdict = _annuaire!.Presenter(annonce, inscription, () => _limites.NouveauPermis(adresse));
                    refus = verdict.Refus;
                    if (refus == null && annonce.Signee)
                        lock (_verrouMigrations) _migrations?.Confirmer(annonce, adresse, _annuaire.ClePcParId(annonce.Id));
                    if (verdict.Soupcon is { } soupcon)
                    {
                        _annuaire.Historiser(soupcon + " (depuis " + adresse + ")", "valtavio");
                        Telegram.Soupcon("annonce:" + AideTelegram.CleAdresse(adresse), soupcon + " (depuis " + adresse + ")", aviser: true);
                    }
                }
            }
            // Only signed announcements get a reply. When the announcement carries a Marque, the
            // migration status is folded into the verdict.
            if (annonce.Signee) await Tunnel.RepondreAnnonceAsync(flux, refus, jeton, annonce.Marque == null ? verdict?.Appartenance : Tunnel.VerdictMigration(migration, verdict?.Appartenance));
            if (refus != null)
            {
                _contexte.TracerDetail($"annonce de {annonce.Site} (ID {annonce.Id}) refusee depuis {adresse} : {refus}");
                await flux.DisposeAsync(); PompeTcp.Fermer(socket);
                return;
            }
            // PC reconnu par l'annuaire : il est servi sous le nom de sa fiche.
            if (concentrateur)
            {
                nomService = "pc:" + verdict!.Fiche;
                annonce = annonce with { Service = nomService };
            }

            // Session disponible : le traitement se poursuivra a l'appel d'un outil local.
            var attente = _reserve.Deposer(nomService, new SessionDisponible(flux, socket, annonce.Site, adresseReelle, annonce.ReglesLimite));
            // A newly enrolled PC is logged under the company the code belongs to, with the folder
            // when the code carries one.
            if (verdict is { Inscrit: true })
            {
                _annuaire!.Historiser($"PC {annonce.Site} (ID {annonce.Id}) inscrit dans l'entreprise {inscription!.Entreprise} (code {inscription.Debut}...)", inscription.Entreprise);
                Telegram.Avertir($"nouveau PC {DemandeTelegram.Nom(annonce.Site, true)} (ID {annonce.Id}) inscrit dans l'entreprise {inscription.Entreprise}" + (inscription.Dossier is { } dossier ? ", dossier " + dossier : ""));
            }
            // The key is site plus service, so each pair is announced once. SurveillerReserveAsync
            // clears the set after a loss, so a returning site is announced again.
            if (_sitesAnnonces.TryAdd(annonce.Site + "/" + annonce.Service, 0))
            {
                // Service connu ici ? Il est utilisable. Sinon, les deux cotes parlent de deux choses.
                var declare = _contexte.Config.Services.FirstOrDefault(services => services.Nom == annonce.Service);
                if (concentrateur)
                    _contexte.Affichage.Pret($"PC \"{annonce.Site}\" connecte, joignable par l'annuaire.");
                else if (declare == null)
                    _contexte.Affichage.Probleme($"le site \"{annonce.Site}\" propose l'equipement \"{annonce.Service}\", "
                        + $"qui n'est declare sur aucun --service ici. Les deux cotes doivent porter le meme nom. "
                        + $"Declares ici : {NomsServices()}. Pour une console de support, lancer le concentrateur avec --annuaire.");
                else
                    _contexte.Affichage.Pret($"site \"{annonce.Site}\" connecte, "
                        + $"equipement \"{annonce.Service}\" joignable sur {_adresseLocale}:{declare.PortLocal}.");
            }
            _contexte.TracerDetail($"reserve \"{annonce.Service}\" : +1 depuis le site " + $"\"{annonce.Site}\" ({attente} disponible(s))");
        }
        catch (Exception exception)
        {
            // A timeout of this link alone, as opposed to a shutdown, is reported as a welcome
            // that took too long. Normal disconnects are only traced.
            if (exception is OperationCanceledException && delai.IsCancellationRequested && !jeton.IsCancellationRequested)
                _contexte.TracerDetail($"liaison fermee : accueil plus long que {DelaiAccueil.TotalSeconds:0} s");
            else if (PompeTcp.EstFinNormale(exception))
                _contexte.TracerDetail($"agent parti pendant la connexion : {exception.Message}");
            else
                _contexte.Affichage.Probleme($"agent refuse : {exception.Message}");
            if (flux != null) await flux.DisposeAsync(); PompeTcp.Fermer(socket);
        }
        finally
        {
            // Runs on every exit path, including ones that already disposed the place.
            place.Dispose();
        }
    }

    /// <summary>
    /// Each upgrade runs on its own task with a 45-s deadline. The resulting stream and the
    /// client's real address then go through AccueillirUnAgentAsync, which starts its own welcome
    /// deadline.
    /// </summary>
    async Task AccueillirWebSocketsAsync(Socket ecoute, CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested)
        {
            var socket = await ecoute.AcceptAsync(jeton);
            _ = Task.Run(async () => // l'accueil traite hors de l'accepteur
            {
                try
                {
                    socket.NoDelay = true;
                    Stream flux;
                    string adresse;
                    using (var accueil = CancellationTokenSource.CreateLinkedTokenSource(jeton))
                    {
                        accueil.CancelAfter(DelaiAccueil);
                        (flux, adresse) = await EntreeWebSocket.AccepterAsync(socket, accueil.Token);
                    }
                    await AccueillirUnAgentAsync(socket, jeton, flux, adresse);
                }
                catch (Exception exception)
                {
                    // Any failure during the upgrade or the welcome only traces and closes the
                    // socket.
                    _contexte.TracerDetail("websocket refuse : " + exception.Message);
                    PompeTcp.Fermer(socket);
                }
            }, jeton);
        }
    }

    /// <summary>
    /// Lists declared service names in quotes, for the message shown when a site announces an
    /// undeclared service.
    /// </summary>
    string NomsServices() => string.Join(", ", _contexte.Config.Services.Select(s => "\"" + s.Nom + "\""));

    /// <summary>
    /// Does nothing without TLS. The certificate path and its password come from options, with
    /// built-in defaults. The fingerprint is printed so it can be given to agents with --empreinte.
    /// </summary>
    void PreparerCertificat()
    {
        if (!_tls) return;
        var chemin = _contexte.Config.Texte("certificat", Path.Combine(AppContext.BaseDirectory, "elnerel-relais.pfx"));
        _certificat = Tunnel.ObtenirCertificat(chemin, _contexte.Config.Texte("mot-de-passe-certificat", "elnerel"), _contexte.Tracer);
        _contexte.Affichage.Info("empreinte a reporter sur les agents, avec --empreinte :");
        _contexte.Affichage.Info("   " + Tunnel.Empreinte(_certificat));
    }

    /// Libere regulierement les sessions tombees, les compteurs d'echecs perimes et les sessions limitees finies.
    async Task SurveillerReserveAsync(CancellationToken jeton)
    {
        // Every 10 s, it drops dead sessions, expires per-address counters, failure windows and
        // directory entries, and finishes limited sessions.
        var perduAnnonce = false;
        while (!jeton.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(10), jeton); }
            catch (OperationCanceledException) { break; }
            var tombees = _reserve.Nettoyer();
            _limites.Nettoyer();
            NettoyerEchecs();
            _annuaire?.Nettoyer();
            _annuaire?.FinirLimitees();
            // The loss message appears once per outage. The flag resets only after a cycle drops
            // nothing while sessions are available again.
            if (tombees > 0 && !perduAnnonce)
            {
                perduAnnonce = true;
                _contexte.Affichage.Probleme("un site ne repond plus : ses sessions en attente sont tombees. "
                    + "Verifier que la fenetre de l'agent est restee ouverte la-bas. Il se reconnectera "
                    + "tout seul des qu'il sera relance.");
                // Clearing the set lets each reconnecting site and service be announced again.
                _sitesAnnonces.Clear();
            }
            else if (tombees == 0 && _reserve.Disponibles > 0) perduAnnonce = false;
        }
    }

    /// Billet d'acces au relais UDP pour une session.
    Reponse Billet(uint session)
    {
        // Taille carries the relay port, and Contenu the base64 ticket for that session number.
        // The caller checks that the relay exists.
        _stats?.Billet();
        return new Reponse { Ok = true, Taille = (long)_relais!.Port, Contenu = Convert.ToBase64String(_relais.Billet(session)) };
    }

    /// <summary>
    /// A backlog of 8 on the local address. A tool that connects while no session is available is
    /// accepted and closed at once.
    /// </summary>
    async Task ServirTcpAsync(Service service, CancellationToken jeton)
    {
        var ecoute = Contexte.EcouterTcp(_adresseLocale, service.PortLocal, 8);
        try
        {
            while (!jeton.IsCancellationRequested)
            {
                var outil = await ecoute.AcceptAsync(jeton);
                outil.NoDelay = true;
                if (!_reserve.Reclamer(service.Nom, out var session, out var mortes))
                {
                    // TryAdd succeeds only the first time, so the unreachable message appears once
                    // per outage. `mortes` tells a silent agent from a missing one.
                    if (!_refusDeja.TryAdd(service.Nom, 0))
                        PompeTcp.Fermer(outil);
                    else
                    {
                        _contexte.Affichage.Probleme(mortes > 0
                            ? $"equipement \"{service.Nom}\" injoignable : l'agent du site ne repond plus. "
                              + "Verifier que sa fenetre est restee ouverte sur le PC du site."
                            : $"equipement \"{service.Nom}\" injoignable : aucun agent ne s'est presente. "
                              + "L'agent du site est-il lance ?");
                        PompeTcp.Fermer(outil);
                    }
                    continue;
                }
                // A served session clears the flag, so the next outage is reported again.
                _refusDeja.TryRemove(service.Nom, out _);
                if (mortes > 0)
                    _contexte.TracerDetail($"service \"{service.Nom}\" : {mortes} session(s) morte(s) jetees avant de servir");
                _contexte.TracerService(service.Nom, $"session confiee au site \"{session.Site}\"");
                // The session runs on its own task so the listener keeps accepting.
                _ = Task.Run(() => TenirSessionTcpAsync(service, outil, session, jeton), jeton);
            }
        }
        finally
        {
            // Libere le port TCP local.
            ecoute?.Dispose();
        }
    }

    /// <summary>
    /// One zero byte tells the agent to open the session, and FlushAsync pushes it out immediately.
    /// The tool's NetworkStream does not own its socket, so the finally closes the tunnel and both
    /// sockets whatever happens.
    /// </summary>
    async Task TenirSessionTcpAsync(Service service, Socket outil, SessionDisponible session, CancellationToken jeton)
    {
        try
        {
            await session.Tunnel.WriteAsync(new byte[1], jeton); // signal d'ouverture de session
            await session.Tunnel.FlushAsync(jeton); // pousse l'octet de signal tout de suite
            var fluxOutil = new NetworkStream(outil, ownsSocket: false);
            try
            {
                // Relays both directions until either side ends, adding byte counts per direction
                // for this service.
                await PompeTcp.RelayerAsync(fluxOutil, session.Tunnel,
                    m => _contexte.TracerService(service.Nom, m), jeton,
                    compteurAller: n => _contexte.Compteurs?.Aller(service.Nom, n),
                    compteurRetour: n => _contexte.Compteurs?.Retour(service.Nom, n));
            }
            finally { await fluxOutil.DisposeAsync(); }
        }
        catch (Exception exception)
        {
            _contexte.TracerService(service.Nom, $"session interrompue, {exception.Message}");
        }
        finally
        {
            await session.Tunnel!.DisposeAsync();
            PompeTcp.Fermer(outil);
            PompeTcp.Fermer(session.Socket!);
        }
    }

    /// <summary>
    /// One bound socket per service, with at most one session at a time. Its buffer of 65507 bytes
    /// is the largest IPv4 UDP payload (65535 minus the 20-byte IP and 8-byte UDP headers).
    /// </summary>
    async Task ServirUdpAsync(Service service, CancellationToken jeton)
    {
        using var local = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        local.Bind(new IPEndPoint(_adresseLocale, service.PortLocal));

        var tampon = new byte[65507];
        EndPoint expediteur = new IPEndPoint(IPAddress.Any, 0);
        SessionDisponible? session = null;
        while (!jeton.IsCancellationRequested)
        {
            var recu = await local.ReceiveFromAsync(tampon, SocketFlags.None, expediteur, jeton);
            expediteur = recu.RemoteEndPoint;

            // Une session UDP est ouverte au premier datagramme, puis reutilisee ensuite.
            session ??= await OuvrirSessionUdpAsync(service, local, expediteur, jeton);
            // With no agent available, the datagram is dropped, and the next one tries again.
            if (session is null) continue;

            try
            {
                // Normal link endings reset the session; any other exception leaves the loop and
                // ends this service's task.
                await PompeUdp.EcrireDatagrammeAsync(session.Tunnel!, tampon.AsMemory(0, recu.ReceivedBytes), jeton);
                _contexte.Compteurs?.Aller(service.Nom, recu.ReceivedBytes);
            }
            catch (Exception exception) when (PompeTcp.EstFinNormale(exception))
            {
                // Le site a ferme sa session UDP : on en rouvrira une au prochain datagramme.
                session = null;
            }
        }
    }

    /// Ouvre la session UDP du site qui repondra a ce premier datagramme.
    async Task<SessionDisponible?> OuvrirSessionUdpAsync(Service service, Socket local, EndPoint expediteur, CancellationToken jeton)
    {
        // The failure count is ignored here; the datagram that triggered the claim is lost.
        if (!_reserve.Reclamer(service.Nom, out var session, out _))
        {
            _contexte.TracerService(service.Nom, "aucun agent disponible, datagramme perdu");
            return null;
        }

        _contexte.TracerService(service.Nom, $"session UDP confiee au site \"{session.Site}\"");
        try
        {
            // Same opening signal as TCP. On failure the session is closed and null is returned,
            // so the next datagram claims a fresh one.
            await session.Tunnel.WriteAsync(new byte[1], jeton); // signal d'ouverture de session
            await session.Tunnel.FlushAsync(jeton); // pousse l'octet de signal tout de suite
        }
        catch (Exception exception)
        {
            _contexte.TracerService(service.Nom, $"session UDP interrompue, {exception.Message}");
            await session.Tunnel!.DisposeAsync();
            PompeTcp.Fermer(session.Socket!);
            return null;
        }
        // Replies are pumped back on a separate task, to the sender of the first datagram.
        _ = Task.Run(() => RenvoyerDatagrammesAsync(service, session, local, expediteur, jeton), jeton);
        return session;
    }

    /// Renvoie vers le logiciel local tout ce que le site envoie sur cette session.
    async Task RenvoyerDatagrammesAsync(Service service, SessionDisponible session, Socket local, EndPoint destinataire, CancellationToken jeton)
    {
        try
        {
            while (!jeton.IsCancellationRequested)
            {
                // A null datagram means the site closed the session.
                var donnees = await PompeUdp.LireDatagrammeAsync(session.Tunnel!, jeton);
                if (donnees is null) break;
                await local.SendToAsync(donnees, SocketFlags.None, destinataire, jeton);
                _contexte.Compteurs?.Retour(service.Nom, donnees.Length);
            }
        }
        catch (Exception exception) when (PompeTcp.EstFinNormale(exception)) { }
        finally
        {
            _contexte.TracerService(service.Nom, $"session UDP terminee");
            await session.Tunnel!.DisposeAsync();
            PompeTcp.Fermer(session.Socket!);
        }
    }

    /// Limite les changements de discussion Telegram : fenetre glissante d'une heure pour un meme technicien.
    bool ChangementTelegramPermis(string login)
    {
        // Keeps a list of change times per login, case-insensitive, and locks that list. Entries
        // at least an hour old are dropped, and refused attempts are not recorded. Example: after
        // changes at 10:00, 10:10, 10:20, 10:30 and 10:40, one at 10:50 is refused, and one at
        // 11:00 is allowed because the 10:00 entry has aged out.
        var maintenant = DateTime.UtcNow;
        var recents = _changementsTelegram.GetOrAdd(login, _ => []);
        lock (recents)
        {
            recents.RemoveAll(t => maintenant - t >= TimeSpan.FromHours(1));
            if (recents.Count >= 5) return false;
            recents.Add(maintenant);
            return true;
        }
    }

    /// Previent Telegram quand une adresse rate trop de connexions en peu de temps (balayage, mot de passe essaye).
    void NoterEchec(string adresse, string login)
    {
        // From the tenth failure in 15 minutes, each failure passes an alert to Telegram.Soupcon
        // under the same address key, naming the last identifier tried.
        var total = _echecsParAdresse.Ajouter(adresse);
        if (total < 10) return;
        Telegram.Soupcon("adresse:" + adresse, $"{total} connexions ratees depuis {adresse} en moins de 15 minutes (dernier identifiant essaye : \"{login}\")");
    }

    /// <summary>
    /// At 20 failures in the window, logins, limited logins and "elever" are refused for this
    /// address.
    /// </summary>
    bool BloqueParAdresse(string adresse) => _echecsParAdresse.Atteint(adresse, 20);

    void NettoyerEchecs() => _echecsParAdresse.Nettoyer();

    /// Une console de support connectee : une premiere requete (connexion, jeton de session...), puis,
    /// pour une session valide, une commande.
    async Task AccueillirTechnicienAsync(Stream flux, string adresse, CancellationToken jeton, IDisposable? place = null)
    {
        // The first request is read under a 30-s deadline and the pre-authentication size limit.
        // The welcome place is released in the finally, whether it succeeds or not. A timeout of
        // this request alone returns silently; other errors go to the caller's handler.
        Requete? premiere;
        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
            delai.CancelAfter(DelaiPremiereRequete);
            premiere = await ConsoleProtocole.LireRequeteAsync(flux, delai.Token, ConsoleProtocole.TailleMaxAvantAuthentification);
        }
        catch (OperationCanceledException) when (!jeton.IsCancellationRequested)
        {
            _contexte.TracerDetail($"liaison de technicien fermee depuis {adresse} : pas de requete en {DelaiPremiereRequete.TotalSeconds:0} s");
            return;
        }
        finally
        {
            place?.Dispose();
        }

        // Portal login: the service secret is checked before the credentials. A wrong secret is
        // logged and raises a suspicion, without counting as an address failure.
        if (premiere?.Op == "connexion" && premiere.Action == "portail")
        {
            // Connexion a la console d'administration web, relayee par le portail avec son secret de service.
            if (!SecretPortail(premiere.Shell))
            {
                _annuaire!.Historiser($"connexion a la console d'administration refusee pour \"{premiere.Texte}\" : secret de service faux", "valtavio");
                Telegram.Soupcon("portail:" + adresse, $"connexion « console d'administration » avec un secret de service faux depuis {adresse} (identifiant « {premiere.Texte} »)");
                await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec("console d'administration non reconnue par le serveur"), jeton);
                return;
            }
            var (jetonconnexion, nom, erreur, _) = _comptes!.Connecter(premiere.Texte ?? "", premiere.Arguments ?? "", premiere.Commande ?? "", null, null, false, null, null, true, false);
            // A failed portal login counts toward the address failure window.
            if (jetonconnexion == null)
            {
                _annuaire!.Historiser($"connexion a la console d'administration refusee pour \"{premiere.Texte}\" : {erreur} ({premiere.Vers})", "valtavio");
                NoterEchec(adresse, premiere.Texte ?? "");
            }
            else
            {
                _annuaire!.Historiser($"connexion de {nom} (console d'administration, {premiere.Vers})", _comptes.Session(jetonconnexion)?.Entreprise ?? "valtavio");
                Telegram.Avertir($"🔑 connexion à la console d'administration : {nom} <{premiere.Texte?.Trim()}>, {premiere.Vers}");
            }
            await ConsoleProtocole.EcrireReponseAsync(flux, jetonconnexion != null ? new Reponse { Ok = true, SortieStandard = jetonconnexion, Executable = nom } : Reponse.Echec(erreur!), jeton);
            return;
        }
        // The two alert-polling operations also need the portal secret; without it both get the
        // same refusal.
        if (premiere?.Op is "pc-demandes-a-aviser" or "pc-demandes-avisees")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, SecretPortail(premiere.Shell)
                ? premiere.Op == "pc-demandes-a-aviser" ? new Reponse { Ok = true, SortieStandard = Comptes.Json(_annuaire!.DemandesAAviser(_comptes!)) } : Avisees(premiere.Texte)
                : Reponse.Echec("console d'administration non reconnue par le serveur"), jeton);
            return;
        }
        if (premiere?.Op == "aide-telegram")
        {
            // One AideTelegram is built on first use and reused for later requests.
            var reponse = _annuaire == null
                ? Reponse.Echec("serveur sans annuaire")
                : await LazyInitializer.EnsureInitialized(ref _aideTelegram, () => new AideTelegram(_annuaire, _comptes, () => Telegram.Discussion3Ctec, Telegram.EnvoyerAsync)).TraiterAsync(premiere, adresse, jeton);
            await ConsoleProtocole.EcrireReponseAsync(flux, reponse, jeton);
            return;
        }
        if (premiere?.Op is "invitation-lire" or "invitation-accepter")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Invitation(premiere, adresse), jeton);
            return;
        }
        // Login without an authentication code, refused up front for a blocked address. A
        // successful reply sets Mode to "limite" so the client knows its session is restricted.
        if (premiere?.Op == "connexion" && premiere.Action == "limite")
        {
            if (BloqueParAdresse(adresse)) { await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(RefusAdresse), jeton); return; }
            var (jetonlimite, nomLimite, erreurlimite, _) = _comptes!.Connecter(premiere.Texte ?? "", premiere.Arguments ?? "", "", null, null, false, premiere.Chemin, null, false, true);
            if (jetonlimite == null)
            {
                _contexte.Affichage.Probleme($"connexion sans code refusee pour \"{premiere.Texte}\" : {erreurlimite}");
                _annuaire!.Historiser($"connexion sans code refusee pour \"{premiere.Texte}\" : {erreurlimite} ({premiere.Vers}, {adresse})", "valtavio");
                NoterEchec(adresse, premiere.Texte ?? "");
            }
            else
            {
                var identitelimite = _comptes.Session(jetonlimite);
                _contexte.Affichage.Info($"technicien connecte sans code : {nomLimite} (support par ID et code)");
                _annuaire!.Historiser($"connexion de {nomLimite} sans code d'authentification (support par ID et code seulement, depuis {premiere.Vers}, {adresse})", identitelimite?.Entreprise ?? "valtavio");
            }
            await ConsoleProtocole.EcrireReponseAsync(flux, jetonlimite != null ? new Reponse { Ok = true, SortieStandard = jetonlimite, Executable = nomLimite, Mode = "limite" } : Reponse.Echec(erreurlimite!), jeton);
            return;
        }
        // Full login. The "retenir" action asks Connecter to remember the machine. A non-null
        // `machine` means a new machine was registered: it raises a suspicion and is returned in
        // Contenu.
        if (premiere?.Op == "connexion")
        {
            if (BloqueParAdresse(adresse)) { await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(RefusAdresse), jeton); return; }
            var (jetonSession, nom, erreur, machine) = _comptes!.Connecter(premiere.Texte ?? "", premiere.Arguments ?? "", premiere.Commande ?? "", premiere.Session, premiere.Vers, premiere.Action == "retenir", premiere.Chemin, premiere.Dossier, false, false);
            if (jetonSession == null)
            {
                _contexte.Affichage.Probleme($"connexion refusee pour \"{premiere.Texte}\" : {erreur}");
                _annuaire!.Historiser($"connexion refusee pour \"{premiere.Texte}\" : {erreur}", "valtavio");
                NoterEchec(adresse, premiere.Texte ?? "");
            }
            else
            {
                _contexte.Affichage.Info($"technicien connecte : {nom}");
                _annuaire!.Historiser($"connexion de {nom}", _comptes.Session(jetonSession)?.Entreprise ?? "valtavio");
                if (machine != null) Telegram.Soupcon("machine:" + premiere.Texte + ":" + premiere.Vers, $"{nom} a enregistre une nouvelle machine de confiance « {premiere.Vers} » depuis {adresse}");
            }
            await ConsoleProtocole.EcrireReponseAsync(flux, jetonSession != null ? new Reponse { Ok = true, SortieStandard = jetonSession, Executable = nom, Contenu = machine } : Reponse.Echec(erreur!), jeton);
            return;
        }
        // Account request from someone without a session. Commande is the name, Texte the e-mail
        // and Chemin the company; a null result means it was recorded.
        if (premiere?.Op == "compte-demander")
        {
            var erreurdemande = _comptes!.Demander(
                premiere.Texte ?? "",
                premiere.Commande ?? "",
                premiere.Chemin ?? "",
                premiere.Dossier ?? "",
                premiere.Arguments ?? "",
                premiere.Session ?? "",
                premiere.Vers ?? "");
            if (erreurdemande == null)
            {
                _contexte.Affichage.Info($"demande de compte : {premiere.Texte} ({premiere.Chemin})");
                _annuaire!.Historiser($"demande de compte de {premiere.Commande} <{premiere.Texte}>, entreprise {premiere.Chemin}", "valtavio");
                Telegram.Avertir($"demande de compte de {premiere.Commande} <{premiere.Texte}>, entreprise {premiere.Chemin}" + (string.IsNullOrWhiteSpace(premiere.Dossier) ? "" : $"\n« {premiere.Dossier.Trim()} »") + "\nA accepter ou refuser dans la console d'administration web (Demandes de compte).");
            }
            await ConsoleProtocole.EcrireReponseAsync(flux, erreurdemande != null ? Reponse.Echec(erreurdemande) : new Reponse { Ok = true, SortieStandard = "demande envoyee : un administrateur va l'examiner" }, jeton);
            return;
        }
        // Login by a paired device's key, through a challenge and response.
        if (premiere?.Op == "defi")
        {
            // Connexion par la cle d'un appareil appaire : defi signe par l'appareil.
            await ConnecterParCleAsync(flux, adresse, jeton);
            return;
        }

        Comptes.Identite? identite;
        string? refusAgent;
        // Every other first request must be "jeton" with a session token. Comptes.Session also
        // checks the address and Chemin, and it reports a refused AI agent token in the second
        // element.
        if (premiere?.Op == "jeton")
            (identite, refusAgent) = _comptes!.Session(premiere.Texte, adresse, premiere.Chemin);
        else
        {
            identite = null;
            refusAgent = null;
        }
        if (refusAgent != null)
        {
            _annuaire!.Historiser("agent IA refuse depuis " + adresse + " : " + refusAgent, "valtavio");
            Telegram.Soupcon("agent:" + adresse, "🤖 jeton d'agent IA refusé depuis " + adresse + " : " + refusAgent);
        }
        // Also reached for an unknown first operation, since identity then stays null.
        if (identite == null)
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec("session expiree ou inconnue : se reconnecter"), jeton);
            return;
        }
        if (_comptes == null) return;
        // The acknowledgment gives the account name and version. The single command that follows
        // may be up to 67108864 bytes (64 MiB) and has no deadline.
        await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true, Executable = identite.Nom, Version = Identite.Numero }, jeton);

        var commande = await ConsoleProtocole.LireRequeteAsync(flux, jeton, 67108864);
        // A session opened without a code may only run what SessionLimitee.Permise allows; the
        // refusal is logged in the company history.
        if (commande is { } && identite.Limite != null && !SessionLimitee.Permise(commande))
        {
            _annuaire!.Historiser($"{identite.Nom} (session sans code) : {commande.Op} refuse", identite.Entreprise);
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec("session limitée au support par ID et code : cette opération demande une connexion avec le code d'authentification"), jeton);
            return;
        }
        if (commande?.Op == "pc-accord")
        {
            var erreuraccord = _annuaire!.ReglerAccord(commande.Texte, commande.Arguments, identite);
            await ConsoleProtocole.EcrireReponseAsync(flux, erreuraccord != null ? Reponse.Echec(erreuraccord) : new Reponse { Ok = true, SortieStandard = "reglage enregistre : le PC le recoit a la prochaine connexion" }, jeton);
            return;
        }
        if (commande?.Op == "logo-entreprise")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, _comptes.LogoPour(identite, commande.Texte), jeton);
            return;
        }
        // A blocked address is refused without calling Elever. A failed code counts toward the
        // window, and both outcomes are logged with the readable ID, or "?" when it is not valid.
        if (commande?.Op == "elever")
        {
            var (demandee, erreurelever, echec) = BloqueParAdresse(adresse) ? ((DateTime?)null, RefusAdresse, false) : _comptes.Elever(identite, commande.Texte, commande.Commande);
            if (echec) NoterEchec(adresse, identite.Login);
            var idlisible = AssistancePonctuelle.Normaliser(commande.Texte ?? "");
            var pclibelle = idlisible != null ? AssistancePonctuelle.Lisible(idlisible) : "?";
            _annuaire!.Historiser(erreurelever != null
                ? $"{identite.Nom} (session sans code) : outils d'administration refuses pour le PC ID {pclibelle} depuis {adresse} ({erreurelever})"
                : $"{identite.Nom} (session sans code) : outils d'administration ouverts sur le PC ID {pclibelle} depuis {adresse}, la session reste limitee", identite.Entreprise);
            await ConsoleProtocole.EcrireReponseAsync(flux, erreurelever != null ? Reponse.Echec(erreurelever) : new Reponse { Ok = true, SortieStandard = demandee!.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture) }, jeton);
            return;
        }
        if (commande?.Op == "activite")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Activite(commande, identite), jeton);
            return;
        }
        if (commande?.Op == "attester-code")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, AttesterCode(commande.Texte, identite), jeton);
            return;
        }
        if (commande?.Op == "recents-code")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true, SortieStandard = Comptes.Json(_annuaire!.RecentsCode(identite.Login)) }, jeton);
            return;
        }
        if (commande?.Op == "deconnexion")
        {
            // An explicit logout also revokes reconnection by ID without a code and forgets the
            // recent code entries.
            if (commande.Action == "explicite")
            {
                _comptes.RevoquerParId(identite.Login);
                _annuaire!.OublierRecentsCode(identite.Login);
                _annuaire.Historiser($"{identite.Nom} se deconnecte : reconnexions par ID sans code revoquees", identite.Entreprise);
            }
            // Every logout closes the session token sent in the first request. A limited session
            // also cuts its open links.
            _comptes.FermerSession(premiere!.Texte);
            if (identite.Limite is { } empreintelimitee)
            {
                var coupees = _annuaire!.Limitees.Couper(empreintelimitee);
                _annuaire.Historiser($"{identite.Nom} se deconnecte (session sans code)" + (coupees > 0 ? $" : {coupees} liaison(s) coupee(s)" : ""), identite.Entreprise);
            }
            await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true }, jeton);
            return;
        }
        // Operations reserved for the web console are refused unless the session came from a
        // portal login. The operations handled above this check do not pass through it.
        if (commande != null && ReserveeAuPortail(commande) && !identite.Portail)
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(RefusHorsPortail), jeton);
            return;
        }
        if (commande?.Op == "moi")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true,
                    SortieStandard = commande.Format == "json" ? _comptes.DecrireJson(identite) : _comptes.Decrire(identite) }, jeton);
            return;
        }
        // An AI agent cannot change its name or photo from here.
        if (identite.Agent && commande?.Op is "mon-nom" or "mon-avatar")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec("un agent IA ne change pas son compte : console d'administration web"), jeton);
            return;
        }
        if (commande?.Op == "mon-nom")
        {
            // A name longer than 64 characters after trimming is refused before Renommer is
            // called.
            var erreurnom = commande.Commande?.Trim().Length > 64 ? "nom de 64 caracteres au plus" : _comptes.Renommer(identite.Login, commande.Commande ?? "");
            if (erreurnom == null) _annuaire!.Historiser($"{identite.Nom} : nom affiche change en {commande.Commande!.Trim()}", identite.Entreprise);
            await ConsoleProtocole.EcrireReponseAsync(flux, erreurnom != null ? Reponse.Echec(erreurnom) : new Reponse { Ok = true, Executable = commande.Commande!.Trim() }, jeton);
            return;
        }
        if (commande?.Op == "mes-avis")
        {
            // Un agent IA n'a pas d'e-mail.
            var erreurAvis = identite.Agent ? "un agent IA ne recoit pas d'e-mails" : _comptes.ReglerAvis(identite.Login, commande.Texte ?? "", commande.Action == "oui");
            await ConsoleProtocole.EcrireReponseAsync(flux, erreurAvis != null ? Reponse.Echec(erreurAvis) : new Reponse { Ok = true, SortieStandard = commande.Action == "oui" ? "e-mails actives" : "e-mails coupes" }, jeton);
            return;
        }
        if (commande?.Op == "mon-avatar")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, ChangerAvatar(commande, identite), jeton);
            return;
        }
        if (commande?.Op == "avatar")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, LireAvatar(commande.Texte, identite), jeton);
            return;
        }
        if (commande?.Op == "pc-demander")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, DemanderPc(commande, identite, adresse), jeton);
            return;
        }
        if (commande?.Op == "pc-demander-par-code")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, DemanderPcParCode(commande, identite, adresse), jeton);
            return;
        }
        if (commande?.Op is "pc-migrations" or "pc-migration-refuser" or "pc-id-debloquer" or "pc-rattacher" or "pc-ancien-retirer")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Migrations(commande, identite, adresse), jeton);
            return;
        }
        if (commande?.Op is "pc-attente" or "pc-accepter" or "pc-refuser")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, DeciderPc(commande, identite, adresse), jeton);
            return;
        }
        if (commande?.Op == "attester")
        {
            var attestation = Attester(commande.Texte, identite);
            // Only a refusal for a session with a machine key raises a suspicion, keyed by login
            // and target.
            if (!attestation.Ok && identite.Cle != null)
                Telegram.Soupcon($"acces:{identite.Login}:{commande.Texte}", $"{identite.Nom} <{identite.Login}> a essaye d'ouvrir {commande.Texte} sans y avoir acces (depuis {adresse})");
            await ConsoleProtocole.EcrireReponseAsync(flux, attestation, jeton);
            return;
        }
        if (commande?.Op == "relais")
        {
            // A ticket needs the relay, a PC the caller can see, and a session number that parses
            // as uint. Otherwise the reply says which one failed.
            await ConsoleProtocole.EcrireReponseAsync(flux, _relais != null && commande.Texte is { } p && _annuaire!.IdVisible(p, identite) != null && uint.TryParse(commande.Arguments, out var s) ? Billet(s) : Reponse.Echec(_relais == null ? "pas de relais UDP sur ce serveur" : "pas d'acces a " + commande.Texte), jeton);
            return;
        }
        if (commande?.Op == "stats")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, identite.Super ? new Reponse { Ok = true, SortieStandard = Comptes.Json(_stats!.Lire()) } : Reponse.Echec("reserve a VALTAVIO"), jeton);
            return;
        }
        if (commande?.Op == "liaison-bilan")
        {
            // A false return from Bilan gives the message listing the accepted link kinds.
            await ConsoleProtocole.EcrireReponseAsync(flux, _stats!.Bilan(commande.Texte) ? new Reponse { Ok = true } : Reponse.Echec("bilan : direct, relais-udp ou serveur"), jeton);
            return;
        }
        if (commande?.Op == "pc-acces")
        {
            var (probleme, detail) = _annuaire!.AccesPc(commande.Texte, identite, _comptes);
            await ConsoleProtocole.EcrireReponseAsync(flux, probleme != null ? Reponse.Echec(probleme) : new Reponse { Ok = true, SortieStandard = Comptes.Json(detail!) }, jeton);
            return;
        }
        if (commande?.Op is "inscription-creer" or "inscriptions" or "inscription-supprimer")
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Inscrire(commande, identite), jeton);
            return;
        }
        if (commande?.Op is "comptes" or "compte-ajouter" or "compte-inviter" or "agent-reglages" or "agent-revoquer" or "externes-regle" or "compte-supprimer" or "compte-suspendre"
            or "sans-code-compte" or "telegram-changer" or "compte-appareils" or "demande-accepter" or "agent-creer" or "agent-jeton" or "compte-type"
            or "entreprises" or "agent-suspendre" or "demande-refuser" or "ia-autoriser" or "compte-email"
            or "acces-donner" or "logo-changer" or "entreprise-ajouter" or "entreprise-desactiver"
            or "entreprise-supprimer" or "sans-code-entreprise" or "entreprise-activer" or "entreprise-renommer" or "compte-nom" or "compte-deconnecter" or "acces-retirer"
            or "hors-carnet-regle" or "demandes" or "telegram-lire")
        {
            // Before an entreprise is deleted, Arguments is replaced with its PC count, written
            // with the invariant culture, for Administrer.
            if (commande.Op == "entreprise-supprimer") commande = commande with { Arguments = _annuaire!.NombrePc(commande.Texte ?? "").ToString(System.Globalization.CultureInfo.InvariantCulture) };
            // The rate limit applies only to administrators and super administrators; other
            // callers go straight to Administrer.
            if (commande.Op == "telegram-changer" && (identite.Admin || identite.Super) && !ChangementTelegramPermis(identite.Login))
            {
                await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec("5 changements de discussion Telegram par heure au plus : reessayez plus tard"), jeton);
                return;
            }
            // A new, valid discussion is tested by sending to it before being saved. A super
            // administrator may name another company in Dossier; others always target their own
            // company.
            if (commande.Op == "telegram-changer" && !string.IsNullOrWhiteSpace(commande.Texte) && Telegram.DiscussionValide(commande.Texte.Trim()) && (identite.Admin || identite.Super))
            {
                var entreprise = identite.Super && !string.IsNullOrWhiteSpace(commande.Dossier) ? commande.Dossier.Trim().ToLowerInvariant() : identite.Entreprise;
                var ecriture = await AideTelegram.VerifierDiscussionAsync(commande.Texte.Trim(), _comptes.Entreprises().GetValueOrDefault(entreprise)?.Nom ?? entreprise, Telegram.EnvoyerAsync, jeton);
                if (ecriture != null)
                {
                    await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(ecriture), jeton);
                    return;
                }
            }
            // Administrer receives the session token from the first request along with the
            // command.
            var reponse = _comptes.Administrer(commande, premiere!.Texte);
            // Le contenu du logo n'a pas sa place dans l'historique.
            if (commande.Op == "logo-changer") commande = commande with { Texte = string.IsNullOrEmpty(commande.Texte) ? "(retire)" : "(depose)" };
            // Suppression d'entreprise : on retire aussi les codes d'inscription qui y menent.
            if (reponse.Ok && commande.Op == "entreprise-supprimer" && _inscriptions != null)
                foreach (var code in _inscriptions.Liste(commande.Texte).ToList()) _inscriptions.Supprimer(code.Debut, commande.Texte);
            // Read-only operations are not logged; "compte-appareils" is logged only when a device
            // is removed.
            if (reponse.Ok && commande.Op is not ("comptes" or "entreprises" or "demandes" or "telegram-lire"))
            {
                if (commande.Op != "compte-appareils" || commande.Action == "retirer")
                {
                    _annuaire!.Historiser($"{identite.Nom} : {commande.Op} {commande.Texte}" + ((commande.Action is "admin" or "super" or "utilisateur") ? $" ({commande.Action})" : commande.Op == "compte-suspendre" ? (commande.Action == "oui" ? " (suspendu)" : " (reactive)") : "")
                        + (commande.Op == "entreprise-renommer" ? " : " + commande.Commande : "") + (string.IsNullOrEmpty(commande.Dossier) ? "" : " entreprise " + commande.Dossier)
                        + (string.IsNullOrEmpty(commande.Chemin) ? "" : " dossier " + commande.Chemin) + (string.IsNullOrEmpty(commande.Vers) ? "" : " PC " + commande.Vers), identite.Entreprise);
                    // The Telegram notice repeats the history line with the source address, except
                    // for name changes, device changes and refused account requests.
                    if (commande.Op is not ("compte-nom" or "compte-appareils" or "demande-refuser"))
                        Telegram.Avertir($"🔑 {identite.Nom} : {commande.Op} {commande.Texte}" + ((commande.Action is "admin" or "super" or "voir" or "utilisateur") ? $" ({commande.Action})" : commande.Op == "compte-suspendre" ? (commande.Action == "oui" ? " (suspendu)" : " (reactive)") : "")
                            + (commande.Op == "entreprise-renommer" ? " : " + commande.Commande : "") + (string.IsNullOrEmpty(commande.Dossier) ? "" : ", entreprise " + commande.Dossier)
                            + (string.IsNullOrEmpty(commande.Chemin) ? "" : ", dossier " + commande.Chemin) + (string.IsNullOrEmpty(commande.Vers) ? "" : ", PC " + commande.Vers) + " (depuis " + adresse + ")");
                }
            }
            await ConsoleProtocole.EcrireReponseAsync(flux, reponse, jeton);
            return;
        }
        if (commande?.Op == "pc-perso") // "Mon carnet" : fiches personnelles du technicien
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, _annuaire?.Personnel is { } carnet ? carnet.Traiter(commande, identite) : Reponse.Echec("pas de carnet sur ce serveur"), jeton);
            return;
        }
        if (commande?.Op is "commandes" or "commandes-ecrire")
        {
            // Built once, guarded by _commandesVerrou, and stored in the folder of the accounts
            // file.
            var commandes = LazyInitializer.EnsureInitialized(ref _commandes, ref _commandesVerrou,
                () => new CommandesPartagees(Path.GetDirectoryName(Path.GetFullPath(_contexte.Config.Texte("comptes", "comptes.json")))!));
            await ConsoleProtocole.EcrireReponseAsync(flux, commandes.Traiter(commande, identite), jeton);
            return;
        }
        // Every other command, and a missing one, goes to the directory with the caller's
        // identity.
        await _annuaire!.TraiterAsync(flux, commande, jeton, identite);
    }

    /// Atteste pour le technicien un code d'acces a un PC par son ID, avec un plafond de codes faux par jour.
    Reponse AttesterCode(string? texte, Comptes.Identite qui)
    {
        // Same machine-key rule as Attester.
        if (qui.Cle == null) return Reponse.Echec("session sans cle de machine : se reconnecter avec une application a jour");
        var id = AssistancePonctuelle.Normaliser(texte ?? "");
        if (id == null || _certificat == null) return Reponse.Echec("ID invalide");
        // The directory tracks wrong codes per login and ID. Once blocked, the request is refused,
        // with a suspicion keyed by both.
        if (_annuaire!.CodesFaux.Bloque(qui.Login, id))
        {
            Telegram.Soupcon("codes-faux-refus:" + qui.Login + ":" + id, $"{qui.Nom} <{qui.Login}> redemande un code pour l'ID {AssistancePonctuelle.Lisible(id)} apres 10 codes faux aujourd'hui : refuse");
            return Reponse.Echec("trop de codes faux aujourd'hui pour ce PC (10) : reessayez demain");
        }
        var maintenant = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var clePc = _annuaire.ClePcParId(id);
        // The attestation is counted before it is signed, so each code request counts, whatever
        // code the PC later receives.
        _annuaire.CodesFaux.Attester(qui.Login, id);
        // The target is "code:" plus the ID. The attestation carries the issue time (`maintenant`)
        // and the time before which reconnections by ID were revoked, which Attester leaves at
        // zero.
        var (attestation, empreinte) = new Attestation(qui.Login, qui.Nom, qui.Entreprise, qui.Cle, "code:" + id,
            maintenant + (long)Attestation.Validite.TotalSeconds,
            clePc == null ? null : Attestation.EmpreinteDe(Convert.FromBase64String(clePc)),
            _comptes!.Avatars.Empreinte(qui.Login), maintenant, _comptes.RevoqueParIdAvant(qui.Login)).Signer(_certificat);
        return new Reponse { Ok = true, Contenu = attestation, Sha256 = empreinte };
    }

    /// Activite d'une session limitee : prolonge la session si l'activite est utile, et renvoie son echeance.
    Reponse Activite(Requete r, Comptes.Identite qui)
    {
        // A normal session has no limit, so it gets a success with no deadline.
        var limite = qui.Limite;
        if (limite == null) return new Reponse { Ok = true };
        SessionLimitee.Compteurs? compteurs = null;
        // Malformed counters are ignored and treated as no useful activity. Only Utiles == true
        // extends the session; otherwise the current deadline is only read.
        try { compteurs = string.IsNullOrEmpty(r.Texte) ? null : System.Text.Json.JsonSerializer.Deserialize<SessionLimitee.Compteurs>(r.Texte); }
        catch (System.Text.Json.JsonException) { }
        var fin = compteurs?.Utiles == true ? _comptes!.NoterActivite(limite) : _comptes!.FinLimite(limite);
        // A null deadline means the limited session has already ended.
        if (fin is not { } echeance) return Reponse.Echec("session limitée terminée (8 h sans activité) : se reconnecter");
        return new Reponse { Ok = true, SortieStandard = echeance.ToString("O", System.Globalization.CultureInfo.InvariantCulture) };
    }

    /// Connexion par la cle d'un appareil : le concentrateur envoie un defi aleatoire, l'appareil le signe.
    async Task ConnecterParCleAsync(Stream flux, string adresse, CancellationToken jeton)
    {
        // 32 random bytes, sent in base64. Comptes.ConnecterParCle receives the same bytes to
        // check the device's signature.
        var defi = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true, SortieStandard = Convert.ToBase64String(defi) }, jeton);
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        // The signed reply has 60 s. A timeout of this link alone, or a different operation, ends
        // it without a reply.
        delai.CancelAfter(TimeSpan.FromSeconds(60));
        Requete? requete;
        try { requete = await ConsoleProtocole.LireRequeteAsync(flux, delai.Token, ConsoleProtocole.TailleMaxAvantAuthentification); }
        catch (OperationCanceledException) when (!jeton.IsCancellationRequested) { return; }
        if (requete?.Op != "connexion-cle") return;
        var (jetonSession, nom, erreur) = _comptes!.ConnecterParCle(requete.Texte ?? "", requete.Session ?? "", defi, requete.Arguments ?? "", requete.Chemin);
        // A refused device login counts toward the address failure window and raises a suspicion
        // keyed by the identifier.
        if (jetonSession == null)
        {
            _contexte.Affichage.Probleme($"connexion par l'appareil refusee pour \"{requete.Texte}\"");
            _annuaire!.Historiser($"connexion par l'appareil refusee pour \"{requete.Texte}\" ({requete.Vers})", "valtavio");
            NoterEchec(adresse, requete.Texte ?? "");
            Telegram.Soupcon("appareil:" + requete.Texte, $"connexion par la cle d'un telephone refusee pour \"{requete.Texte}\" (« {requete.Vers} », depuis {adresse}) : cle retiree, ou appareil inconnu");
        }
        else
        {
            _contexte.Affichage.Info($"technicien connecte par son appareil : {nom}");
            _annuaire!.Historiser($"connexion de {nom} par son appareil ({requete.Vers})", _comptes.Session(jetonSession)?.Entreprise ?? "valtavio");
        }
        await ConsoleProtocole.EcrireReponseAsync(flux, jetonSession != null ? new Reponse { Ok = true, SortieStandard = jetonSession, Executable = nom } : Reponse.Echec(erreur!), jeton);
    }

    /// <summary>
    /// JSON shape of "pc-migrations": pending migrations, blocked IDs, the end date, and optionally
    /// the attempts and a degraded state.
    /// </summary>
    public sealed record ListeMigrations(IReadOnlyList<MigrationsCles.Migration> Migrations, IReadOnlyCollection<string> Bloques, DateTime Fin,
        IReadOnlyList<MigrationsCles.Tentative>? Tentatives = null, string? Degrade = null);

    /// <summary>
    /// Listing view of an enrollment code, with only its beginning (Debut) rather than the full
    /// code.
    /// </summary>
    public sealed record CodeVu(string Debut, string Entreprise, string? Dossier, DateTime Expire, string Par);
}
