using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ElneRel.Relais;

/// <summary>
/// La console du PC : elle répond aux opérations du technicien sur une session que le relais a
/// montée jusqu'ici. La première requête négocie le chiffrement de bout en bout
/// (<see cref="ChiffrementBout.AccepterAsync"/>) ; ensuite chaque <see cref="Requete"/> reçoit sa
/// <see cref="Reponse"/>, suivie des blocs de données pour get, ecran et son.
/// Chaque opération reçue est notée au journal de la console et s'affiche sur ce PC.
/// </summary>
public sealed partial class ConsoleServeur(ConsoleOptions options, IAffichage? affichage = null)
{
    /// <summary>Les opérations qui changent quelque chose sur ce PC : refusées en lecture seule.</summary>
    private static readonly HashSet<string> Modifiantes =
    [
        "exec", "session-exec", "put", "rm", "mv", "mkdir", "kill", "lancer", "mise-a-jour", "permanent",
    ];

    /// <summary>L'état d'une session : qui est connecté, ce qu'il peut faire, ses ressources.</summary>
    private sealed class Session(string machine, bool voir, bool limite, string? avatar) : IDisposable
    {
        public string Machine { get; } = machine;
        /// <summary>Le nom du technicien, sans son entreprise, selon l'attestation du serveur.</summary>
        public string? Nom { get; init; }
        /// <summary>L'empreinte de la photo du technicien, selon l'attestation du serveur.</summary>
        public string? Avatar { get; } = avatar;
        public bool Voir { get; } = voir;
        public bool Limite { get; } = limite;
        /// <summary>Support limité : l'identifiant de la session (billets, octroi d'administration) et
        /// si le relais a attesté l'octroi d'administration dans l'en-tête de cette liaison.</summary>
        public string? LimiteId { get; init; }
        public bool LiaisonAdmin { get; init; }
        /// <summary>Le technicien attesté pour une liaison par code : le concentrateur lui compte ses codes faux.</summary>
        public string? Login { get; init; }
        /// <summary>Le code d'assistance attend d'être donné (chiffrer-code).</summary>
        public bool CodeAttendu { get; set; }
        /// <summary>La garde du code accepté, tenue tant que la session vit.</summary>
        public IDisposable? Garde { get; set; }
        public bool Accord { get; set; }
        /// <summary>Le technicien attesté (par le serveur ou son code) sous sa clé de session, ce qu'en retient l'accord.</summary>
        public TechnicienConnecte? Technicien { get; init; }
        public EcranSession? Ecran { get; set; }
        /// <summary>La capture du son, ouverte à la première demande « son », et son codeur Opus.</summary>
        public CaptureSonLinux? Son { get; set; }
        public SonOpus.Codeur? Opus { get; set; }
        /// <summary>La personne a coupé cette liaison (<see cref="Couper"/>) : le motif rendu au technicien.</summary>
        public string? Fin { get; private set; }
        public CancellationTokenSource Coupure { get; } = new();

        public void Couper(string raison)
        {
            Fin ??= raison;
            Coupure.Cancel();
        }

        public void Dispose()
        {
            lock (Ouvertes)
                if (Ouvertes.Remove(this) && !Ouvertes.Any(s => s.Machine == Machine)) ReponsesPersonne.Remove(Machine);
            if (Accord) Quitter(this);
            Garde?.Dispose();
            Ecran?.Dispose();
            Son?.Dispose();
        }
    }

    /// <summary>Les sessions ouvertes sur ce PC, et les réponses de la personne (<see cref="Dialogue.Reponse"/>) par
    /// clé de session du technicien (<see cref="Session.Machine"/>), à toutes sans clé, jusqu'au prochain « chat lire ».</summary>
    private static readonly HashSet<Session> Ouvertes = [];
    private static readonly Dictionary<string, List<string>> ReponsesPersonne = [];

    static ConsoleServeur()
    {
        Dialogue.Reponse += (texte, cle) =>
        {
            lock (Ouvertes)
                foreach (var c in Ouvertes.Select(s => s.Machine).Distinct().Where(c => cle is null || c == cle))
                    (ReponsesPersonne.TryGetValue(c, out var l) ? l : ReponsesPersonne[c] = []).Add(texte);
        };
        // Un code retiré coupe aussi les liaisons déjà ouvertes avec lui.
        AssistancePonctuelle.AccesRetire += () => Couper(s => s.Garde is { } g && AssistancePonctuelle.Revoquee(g),
            "session terminee par la personne devant le PC : code retire");
    }

    /// <summary>La personne coupe ces liaisons : chacune rend <paramref name="raison"/> au technicien et se ferme.</summary>
    private static void Couper(Func<Session, bool> quelles, string raison)
    {
        List<Session> coupees;
        lock (Ouvertes) coupees = [.. Ouvertes.Where(quelles)];
        foreach (var s in coupees) s.Couper(raison);
    }

    /// <summary>
    /// Sert une session : poignée de main chiffrée, puis les requêtes jusqu'à la coupure.
    /// <paramref name="limite"/> : session du support limité (ID + code, sans code d'authentification) ;
    /// <paramref name="limiteId"/> son identifiant et <paramref name="liaisonAdmin"/> l'octroi d'administration
    /// attesté par le relais dans l'en-tête de la liaison (« LIMITE … ADMIN … »).
    /// </summary>
    public async Task ServirAsync(Stream flux, CancellationToken jeton, bool limite = false,
        string? limiteId = null, bool liaisonAdmin = false)
    {
        Stream chiffre;
        Session session;
        try
        {
            var premiere = await ConsoleProtocole.LireRequeteAsync(flux, jeton,
                ConsoleProtocole.TailleMaxAvantAuthentification).ConfigureAwait(false);
            if (premiere is null) return;
            if (premiere.Op is not ("chiffrer" or "chiffrer-code" or "chiffrer-autorise"))
            {
                await ConsoleProtocole.EcrireReponseAsync(flux,
                    Reponse.Echec("chiffrement de bout en bout exige : mettre a jour ElneRel"), jeton).ConfigureAwait(false);
                return;
            }
            var (f, machine, voir, attestation, codeServe) = await ChiffrementBout.AccepterAsync(flux, premiere, jeton)
                .ConfigureAwait(false);
            chiffre = f;
            session = new Session(machine, voir, limite, attestation?.Avatar)
            {
                CodeAttendu = premiere.Op == "chiffrer-code",
                Login = codeServe?.Login,
                Nom = (attestation ?? codeServe)?.Nom,
                LimiteId = limiteId,
                LiaisonAdmin = liaisonAdmin,
                Technicien = (attestation ?? codeServe) is { } a
                    ? new TechnicienConnecte($"{a.Login}|{ChiffrementBout.MachineDe(a)}", a.Nom, a.Entreprise, DateTime.Now, voir,
                        codeServe is not null, attestation?.Avatar)
                    : null,
            };
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or FormatException
                                      or CryptographicException or System.Text.Json.JsonException)
        {
            if (!PompeTcp.EstFinNormale(e)) Noter($"connexion refusee : {e.Message}");
            return;
        }

        options.Journal.Ecrire($"{session.Machine} se connecte{(session.Voir ? " (consultation seule)" : "")}");
        lock (Ouvertes) Ouvertes.Add(session);
        await using (chiffre.ConfigureAwait(false))
        using (session)
        {
            try
            {
                await ServirRequetesAsync(chiffre, session, jeton).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or OperationCanceledException
                                          or CryptographicException or System.Text.Json.JsonException
                                          or UnauthorizedAccessException)
            {
                if (!PompeTcp.EstFinNormale(e) && e is not OperationCanceledException)
                    Noter($"{session.Machine} : liaison interrompue ({e.Message})");
            }
        }
        Noter($"{session.Machine} se deconnecte");
    }

    /// <summary>Les requêtes d'une session déjà chiffrée, une à une, jusqu'à la coupure.</summary>
    private async Task ServirRequetesAsync(Stream flux, Session session, CancellationToken jeton)
    {
        using var lecture = CancellationTokenSource.CreateLinkedTokenSource(jeton, session.Coupure.Token);
        while (!jeton.IsCancellationRequested)
        {
            Requete? r;
            try { r = await ConsoleProtocole.LireRequeteAsync(flux, lecture.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (session.Fin is { } fin)
            {
                // Coupée par la personne : le technicien lit la fin avant la fermeture, ce qu'il a déjà
                // envoyé est lu sans réponse (5 s au plus).
                await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(fin), jeton).ConfigureAwait(false);
                using var attente = CancellationTokenSource.CreateLinkedTokenSource(jeton);
                attente.CancelAfter(TimeSpan.FromSeconds(5));
                while (await ConsoleProtocole.LireRequeteAsync(flux, attente.Token).ConfigureAwait(false) is not null) { }
                return;
            }
            if (r is null) return;
            if (session.CodeAttendu && r.Op != "code")
            {
                await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec("code d'assistance attendu"), jeton)
                    .ConfigureAwait(false);
                return;
            }
            if (!await TraiterAsync(flux, session, r, jeton).ConfigureAwait(false)) return;
        }
    }

    /// <summary>Une opération : sa réponse est écrite sur le flux. Faux quand la session doit finir.</summary>
    private async Task<bool> TraiterAsync(Stream flux, Session session, Requete r, CancellationToken jeton)
    {
        if (Refus(session, r) is { } refus)
        {
            Noter($"{session.Machine} : {r.Op} refuse ({refus})");
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(refus), jeton).ConfigureAwait(false);
            return true;
        }
        if (r.Op is not ("ecran-image" or "ecran-suite" or "ecran-ping" or "ecran-vue" or "entree" or "ping"))
            Noter($"{session.Machine} : {Resume(r)}", $"console [{options.Site}] {session.Nom ?? session.Machine} : {Resume(r)}");
        switch (r.Op)
        {
            case "code":
                return await CodeAsync(flux, session, r, jeton).ConfigureAwait(false);
            case "accord":
                return await AccordAsync(flux, session, jeton).ConfigureAwait(false);
            case "get":
                await GetAsync(flux, r, jeton).ConfigureAwait(false);
                return true;
            case "put":
                await PutAsync(flux, r, jeton).ConfigureAwait(false);
                return true;
            case "ecran" or "ecran-suite" or "ecran-image":
                await EcranAsync(flux, session, r, jeton).ConfigureAwait(false);
                return true;
            case "ecran-ping":
                await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true, Pong = true }, jeton).ConfigureAwait(false);
                return true;
            case "ecran-vue":
                (session.Ecran ??= new EcranSession()).Vue(r.Vue);
                return true;
            case "ecran-fin":
                session.Ecran?.Dispose();
                session.Ecran = null;
                return true;
            case "son" when OperatingSystem.IsLinux():
                await SonAsync(flux, session, jeton).ConfigureAwait(false);
                return true;
        }
        Reponse reponse;
        try
        {
            reponse = r.Op switch
            {
                "ping" => new Reponse { Ok = true },
                "avatar" => Avatar(session, r),
                "exec" => await ExecAsync(r, jeton).ConfigureAwait(false),
                "session-exec" => await SessionExecAsync(r, jeton).ConfigureAwait(false),
                "session-fin" => SessionFin(r),
                "ls" => Ls(r),
                "stat" => await StatAsync(r, jeton).ConfigureAwait(false),
                "rm" => Rm(r),
                "mv" => Mv(r),
                "mkdir" => Mkdir(r),
                "ps" => Ps(),
                "kill" => Kill(r),
                "lancer" => Lancer(r),
                "info" => Info(),
                "journal" => Journal(r),
                "chat" => Chat(session, r),
                "presse-papiers" => PressePapiers(r),
                "mise-a-jour" => MiseAJour(r),
                // Chaque canal de la liaison directe est une session de console à part entière.
                "p2p" => await EtablissementP2P.AccepterAsync(r,
                    canal => ServirAsync(canal, CancellationToken.None, session.Limite, session.LimiteId, session.LiaisonAdmin), Noter).ConfigureAwait(false),
                "fenetres" when OperatingSystem.IsLinux() => Fenetres(r),
                "fenetres" or "onglets" or "controles" =>
                    Reponse.Echec($"{r.Op} : lecture des fenetres sous Windows seulement"),
                "entree" => Entree(session, r),
                "son" => Reponse.Echec("son : pas de capture du son sur ce PC"),
                "dessin" => Dessin(r),
                "confidentialite" => Confidentialite(r),
                "permanent" => new Reponse { Ok = true, SortieStandard = PermanentLinux(r.Action ?? "etat") },
                _ => Reponse.Echec($"operation inconnue : {r.Op}"),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                      or NotSupportedException or System.ComponentModel.Win32Exception
                                      or InvalidOperationException or FormatException)
        {
            reponse = Reponse.Echec(e.Message);
        }
        await ConsoleProtocole.EcrireReponseAsync(flux, reponse, jeton).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Le son du PC depuis la demande précédente (au moins 100 ms, attendues au plus 1 s) : l'en-tête
    /// (Codec « opus », Taille), puis les trames de <see cref="SonOpus"/> en blocs et la trame de fin.
    /// La capture PulseAudio s'ouvre à la première demande et vit avec la session ; finie (serveur
    /// PulseAudio parti), elle se rouvre.
    /// </summary>
    private static async Task SonAsync(Stream flux, Session session, CancellationToken jeton)
    {
        if (session.Son is { Finie: true })
            session.Son = null;
        if (session.Son is null)
        {
            session.Son = CaptureSonLinux.Ouvrir(out var motif);
            if (session.Son is null)
            {
                await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(motif!), jeton).ConfigureAwait(false);
                return;
            }
        }
        var capture = session.Son;
        var pcm = await Task.Run(() => capture.Prendre(SonOpus.Frequence / 10 * 2, TimeSpan.FromSeconds(1), jeton), jeton)
            .ConfigureAwait(false);
        var opus = (session.Opus ??= new SonOpus.Codeur()).Coder(pcm);
        await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true, Codec = "opus", Taille = opus.Length }, jeton)
            .ConfigureAwait(false);
        using var source = new MemoryStream(opus);
        await ConsoleProtocole.EnvoyerFluxAsync(flux, source, jeton).ConfigureAwait(false);
    }

    /// <summary>
    /// Le motif du refus d'une opération pour cette session, null si elle passe : support limité,
    /// consultation seule ou console en lecture seule, accord de la personne pas encore donné.
    /// </summary>
    private string? Refus(Session session, Requete r)
    {
        if (r.Op is "code" or "accord" or "ping" or "avatar") return null;
        if (!session.Accord) return "accord de la personne pas encore demande";
        // La suite d'un flux d'images (ecran-image, ecran-vue…) suit la règle de « ecran ».
        // Hors du support, seuls les outils d'administration ouverts pour cette session (octroi du relais,
        // 2 h au plus, 30 min sans usage) laissent passer ; leur usage est noté.
        string op = r.Op.StartsWith("ecran-", StringComparison.Ordinal) ? "ecran" : r.Op;
        if (session.Limite && !SessionLimitee.PermiseAuPc(op))
        {
            if (SessionLimitee.RefusPc(op, session.LiaisonAdmin,
                    session.LimiteId is { } id && GardienLimite.Courant?.AdminOuvert(id) == true) is { } refusAdmin)
                return refusAdmin;
            GardienLimite.Courant?.NoterAdmin(session.LimiteId!);
        }
        if (session.Limite && HorsPerimetre(r)) return PerimetreSupport.Refus;
        if ((session.Voir || options.LectureSeule) && Modifiantes.Contains(r.Op))
            return "lecture seule : cette operation modifierait le PC";
        if ((session.Voir || options.LectureSeule) && r.Op == "presse-papiers" && r.Action != "lire")
            return "lecture seule : le presse-papiers de ce PC ne se remplit pas";
        return null;
    }

    /// <summary>
    /// En support limité, un chemin hors du périmètre : lister demande d'y mener, lire d'y être,
    /// et modifier un chemin modifiable (<see cref="PerimetreSupport.Modifiable"/>).
    /// </summary>
    private static bool HorsPerimetre(Requete r)
    {
        var racines = PerimetreSupport.Racines();
        static bool Lien(string c) => (File.Exists(c) || Directory.Exists(c))
                                      && File.GetAttributes(c).HasFlag(FileAttributes.ReparsePoint);
        return r.Op switch
        {
            "ls" => PerimetreSupport.Decider(Chemin(r), racines, Lien) == PerimetreSupport.Acces.Interdit,
            "stat" or "get" => PerimetreSupport.Decider(Chemin(r), racines, Lien) != PerimetreSupport.Acces.Permis,
            "put" or "rm" or "mkdir" => !PerimetreSupport.Modifiable(Chemin(r), racines, Lien),
            "mv" => !PerimetreSupport.Modifiable(Chemin(r), racines, Lien)
                    || !PerimetreSupport.Modifiable(r.Vers ?? "", racines, Lien),
            _ => false,
        };
    }

    /// <summary>Le code d'assistance, donné une fois la liaison chiffrée : un code faux coupe la session.</summary>
    private async Task<bool> CodeAsync(Stream flux, Session session, Requete r, CancellationToken jeton)
    {
        var refus = AssistancePonctuelle.Verifier(r.Texte, session.Machine);
        if (refus is not null)
        {
            Noter($"{session.Machine} : code refuse ({refus})");
            if (refus.StartsWith("code faux", StringComparison.Ordinal) && session.Login is { } login)
                CodeFaux.Signaler(login);
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(refus), jeton).ConfigureAwait(false);
            return false;
        }
        session.Garde ??= AssistancePonctuelle.Ouvrir(r.Texte);
        session.CodeAttendu = false;
        await ConsoleProtocole.EcrireReponseAsync(flux, ChiffrementBout.RecuCodeAccepte(), jeton).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// L'accord de la personne devant le PC, selon le réglage de ce PC : pendant l'attente, une
    /// réponse Code=2 donne le temps restant (Taille, en millisecondes).
    /// </summary>
    private async Task<bool> AccordAsync(Stream flux, Session session, CancellationToken jeton)
    {
        var reglage = RegleAccord.Pc.Courant;
        if (TechniciensConnectes.BloqueJusque is { } bloque)
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(Bloquees(bloque)), jeton).ConfigureAwait(false);
            return false;
        }
        if (RegleAccord.Pc.RefusJusqua is { } jusqua && jusqua > DateTime.UtcNow)
        {
            await ConsoleProtocole.EcrireReponseAsync(flux,
                Reponse.Echec($"la personne a refuse les connexions jusqu'a {jusqua.ToLocalTime():HH:mm}"), jeton).ConfigureAwait(false);
            return false;
        }
        if (reglage.Actif && InterfaceClient.Accord is { } demander && !Retenu(session))
        {
            var delai = TimeSpan.FromSeconds(reglage.Secondes);
            await ConsoleProtocole.EcrireReponseAsync(flux,
                new Reponse { Ok = true, Code = 2, Taille = (long)delai.TotalMilliseconds }, jeton).ConfigureAwait(false);
            var choix = await demander(session.Machine, delai, jeton).ConfigureAwait(false);
            var accepte = choix.Choix is ChoixAccord.Accepter or ChoixAccord.AccordTemporaire
                          || choix.Choix == ChoixAccord.SansReponse && !reglage.RefuserSansReponse;
            if (!accepte)
            {
                if (choix.Choix == ChoixAccord.PasMaintenant)
                    RegleAccord.Pc.Refuser(DateTime.UtcNow + (choix.Duree > TimeSpan.Zero ? choix.Duree : TimeSpan.FromMinutes(15)));
                Noter($"{session.Machine} : connexion refusee par la personne");
                await ConsoleProtocole.EcrireReponseAsync(flux,
                    Reponse.Echec(choix.Message is { Length: > 0 } m ? $"Connexion refusée par la personne : {m}" : "Connexion refusée par la personne"),
                    jeton).ConfigureAwait(false);
                return false;
            }
            Retenir(session, choix.Choix == ChoixAccord.AccordTemporaire ? choix.Duree : TimeSpan.Zero);
            await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true, SortieStandard = choix.Message }, jeton)
                .ConfigureAwait(false);
            return true;
        }
        Retenir(session, TimeSpan.Zero);
        await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true }, jeton).ConfigureAwait(false);
        return true;
    }

    private static string Bloquees(DateTime jusqua) => $"connexions bloquees par la personne devant le PC jusqu'a {jusqua.ToLocalTime():HH:mm}";

    /// <summary>Les techniciens acceptés, par clé de session : leurs liaisons ouvertes et la fin d'un accord
    /// temporaire. Ceux qui ont une liaison font <see cref="TechniciensConnectes"/>.</summary>
    private static readonly Dictionary<string, (TechnicienConnecte Technicien, HashSet<Session> Liaisons, DateTime Fin)> Acceptes = [];

    /// <summary>La personne a déjà accepté ce technicien : il est connecté, ou son accord court encore.</summary>
    private static bool Retenu(Session session)
    {
        lock (Acceptes)
            return session.Technicien is { } t && Acceptes.TryGetValue(t.Cle, out var a)
                   && (a.Liaisons.Count > 0 || a.Fin > DateTime.UtcNow);
    }

    /// <summary>L'accord est donné à cette liaison et retenu pour son technicien, <paramref name="temporaire"/>
    /// au moins (les minutes d'un <see cref="ChoixAccord.AccordTemporaire"/>) ; l'affichage du PC le dit connecté.</summary>
    private void Retenir(Session session, TimeSpan temporaire)
    {
        session.Accord = true;
        affichage?.Info($"{session.Machine}{(session.Voir ? " (consultation seule)" : "")} est connecte a ce PC");
        if (session.Technicien is not { } t) return;
        lock (Acceptes)
        {
            var a = Acceptes.GetValueOrDefault(t.Cle, (t, [], DateTime.MinValue));
            a.Liaisons.Add(session);
            var fin = DateTime.UtcNow + temporaire;
            Acceptes[t.Cle] = a with { Fin = a.Fin > fin ? a.Fin : fin };
        }
        Refleter();
    }

    /// <summary>La liaison acceptée se ferme : sa dernière fermée, le technicien n'est plus connecté.</summary>
    private static void Quitter(Session session)
    {
        lock (Acceptes)
            if (session.Technicien is not { } t || !Acceptes.TryGetValue(t.Cle, out var a) || !a.Liaisons.Remove(session)) return;
        Refleter();
    }

    /// <summary>La liste des techniciens connectés ; la personne qui en termine un ou bloque les connexions
    /// lui retire l'accord et coupe ses liaisons (toutes en bloquant).</summary>
    private static void Refleter()
    {
        List<TechnicienConnecte> liste;
        lock (Acceptes)
        {
            foreach (var cle in Acceptes.Where(a => a.Value.Liaisons.Count == 0 && a.Value.Fin <= DateTime.UtcNow).Select(a => a.Key).ToList())
                Acceptes.Remove(cle);
            liste = [.. Acceptes.Values.Where(a => a.Liaisons.Count > 0).Select(a => a.Technicien)];
        }
        TechniciensConnectes.Refleter(liste, (cle, bloquer) =>
        {
            lock (Acceptes)
                foreach (var c in Acceptes.Keys.Where(c => bloquer || c == cle).ToList())
                    Acceptes.Remove(c);
            Couper(s => bloquer || s.Technicien?.Cle == cle, bloquer && TechniciensConnectes.BloqueJusque is { } b
                ? Bloquees(b) : "session terminee par la personne devant le PC");
            Refleter();
        });
    }

    /// <summary>La photo du technicien, envoyée quand ce PC ne la connaît pas encore : gardée sous
    /// l'empreinte que nomme son attestation.</summary>
    private static Reponse Avatar(Session session, Requete r)
    {
        if (session.Avatar is not { } empreinte || r.Texte is not { Length: > 0 } png)
            return Reponse.Echec("photo inattendue");
        TechniciensConnectes.RecevoirPhoto(empreinte, Convert.FromBase64String(png));
        return new Reponse { Ok = true };
    }

    /// <summary>Les dernières lignes du journal de la console, à partir de la position <see cref="Requete.Taille"/>.</summary>
    private Reponse Journal(Requete r)
    {
        using var lecture = new FileStream(options.Journal.Chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var depart = r.Taille is > 0 && r.Taille <= lecture.Length ? r.Taille : 0;
        // Au plus 256 Ko par lecture : le reste viendra au tour suivant.
        var longueur = (int)Math.Min(lecture.Length - depart, 256 * 1024);
        lecture.Seek(depart, SeekOrigin.Begin);
        var octets = new byte[longueur];
        lecture.ReadExactly(octets);
        return new Reponse { Ok = true, SortieStandard = System.Text.Encoding.UTF8.GetString(octets), Taille = depart + longueur };
    }

    /// <summary>Un message du technicien pour la personne devant le PC ; « lire » rend ses réponses, une par ligne.</summary>
    private static Reponse Chat(Session session, Requete r)
    {
        if (r.Action == "ecrire" && r.Texte is { Length: > 0 } texte)
        {
            if (InterfaceClient.MessageTechnicienDe is { } de) de(session.Machine, texte);
            else InterfaceClient.MessageTechnicien?.Invoke(texte);
        }
        lock (Ouvertes)
            return new Reponse { Ok = true, SortieStandard = r.Action == "lire" && ReponsesPersonne.Remove(session.Machine, out var lues)
                ? string.Join('\n', lues) : null };
    }

    /// <summary>Le tableau de dessin sur l'écran de la personne.</summary>
    private static Reponse Dessin(Requete r)
        => InterfaceClient.TableauDistant is { } tableau && tableau(r.Action ?? "", r.Delta, r.X, r.Y, r.Texte ?? "")
            ? new Reponse { Ok = true }
            : Reponse.Echec("dessin : pas d'interface ElneRel ouverte sur ce PC");

    /// <summary>L'écran noir devant la personne pendant l'intervention.</summary>
    private static Reponse Confidentialite(Requete r)
        => InterfaceClient.EcranNoirDistant is { } ecranNoir && ecranNoir(r.Action == "activer")
            ? new Reponse { Ok = true }
            : Reponse.Echec("confidentialite : pas d'interface ElneRel ouverte sur ce PC");

    /// <summary>Ce PC : système, disques, réseaux, et la version de ElneRel qui répond.</summary>
    private static Reponse Info()
    {
        var exe = Environment.ProcessPath;
        string? sha = null;
        if (exe is not null && File.Exists(exe))
        {
            using var lecture = File.OpenRead(exe);
            sha = Convert.ToHexString(SHA256.HashData(lecture));
        }
        return new Reponse
        {
            Ok = true,
            Systeme = Systeme(),
            Version = Identite.Libelle,
            Executable = exe,
            Sha256 = sha,
        };
    }

    /// <summary>Les informations de ce PC.</summary>
    internal static InfoSysteme Systeme() => new()
    {
        Machine = Environment.MachineName,
        Domaine = Environment.UserDomainName,
        Utilisateur = Environment.UserName,
        Os = RuntimeInformation.OSDescription,
        Noyau = Environment.OSVersion.VersionString,
        Cadre = RuntimeInformation.FrameworkDescription,
        RuntimesNet = RuntimesNet(),
        Disques = [.. DriveInfo.GetDrives().Where(d => d.IsReady && d.TotalSize > 0
                && (OperatingSystem.IsWindows() || d.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network))
            .Select(d => new InfoSysteme.Disque
            {
                Nom = d.Name, Format = d.DriveFormat,
                LibreMo = d.AvailableFreeSpace / 1_048_576, TotalMo = d.TotalSize / 1_048_576,
            })],
        Reseaux = [.. NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => new InfoSysteme.Reseau
            {
                Nom = n.Name, Etat = n.OperationalStatus == OperationalStatus.Up ? "actif" : "inactif",
                Adresses = [.. n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString())],
            })],
    };

    /// <summary>Les runtimes .NET partagés, lus dans le dossier shared du runtime courant.</summary>
    private static List<string> RuntimesNet()
    {
        var racine = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(
            RuntimeEnvironment.GetRuntimeDirectory().TrimEnd(Path.DirectorySeparatorChar))));
        if (racine is null || !Directory.Exists(racine)) return [];
        return [.. Directory.EnumerateDirectories(racine)
            .SelectMany(cadre => Directory.EnumerateDirectories(cadre)
                .Select(v => $"{Path.GetFileName(cadre)} {Path.GetFileName(v)}"))
            .Order()];
    }

    /// <summary>Les processus de ce PC.</summary>
    private static Reponse Ps()
    {
        var liste = new List<EntreeProcessus>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try { liste.Add(new EntreeProcessus { Pid = p.Id, Nom = p.ProcessName, MemoireKo = p.WorkingSet64 / 1024 }); }
                catch (InvalidOperationException) { } // fini entre-temps
            }
        }
        return new Reponse { Ok = true, Processus = [.. liste.OrderBy(p => p.Nom, StringComparer.OrdinalIgnoreCase)] };
    }

    /// <summary>Arrête un processus et ses enfants.</summary>
    private static Reponse Kill(Requete r)
    {
        if (r.Pid <= 0) return Reponse.Echec("kill attend un pid");
        if (r.Pid == Environment.ProcessId) return Reponse.Echec("kill : c'est la console ElneRel elle-meme");
        using var p = Process.GetProcessById(r.Pid);
        p.Kill(entireProcessTree: true);
        return new Reponse { Ok = true };
    }

    /// <summary>Lance un programme sans attendre sa fin.</summary>
    private static Reponse Lancer(Requete r)
    {
        if (r.Chemin is not { Length: > 0 } programme) return Reponse.Echec("lancer attend un programme");
        using var p = Process.Start(new ProcessStartInfo(programme, r.Arguments ?? "")
        {
            UseShellExecute = OperatingSystem.IsWindows(),
            WorkingDirectory = r.Dossier ?? "",
        }) ?? throw new InvalidOperationException($"lancer : {programme} ne demarre pas");
        return new Reponse { Ok = true, Pid = p.Id };
    }

    /// <summary>
    /// Remplace l'exécutable de ElneRel par le fichier envoyé à côté (<c>.maj</c>) puis relance ce
    /// programme avec les mêmes arguments ; la réponse part avant la relance.
    /// </summary>
    private static Reponse MiseAJour(Requete r)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("mise a jour : executable introuvable");
        if (r.Chemin != exe + ".maj") return Reponse.Echec($"mise a jour : le fichier attendu est {exe}.maj");
        if (!File.Exists(r.Chemin)) return Reponse.Echec($"mise a jour : {r.Chemin} absent");
        if (OperatingSystem.IsWindows())
            File.Move(exe, exe + ".ancien", overwrite: true);
        File.Move(r.Chemin, exe, overwrite: true);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        var relance = new ProcessStartInfo(exe);
        foreach (var a in Environment.GetCommandLineArgs().Skip(1)) relance.ArgumentList.Add(a);
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000).ConfigureAwait(false);
            Process.Start(relance)?.Dispose();
            Environment.Exit(0);
        });
        return new Reponse { Ok = true };
    }

    /// <summary>
    /// L'accès permanent sous Linux : un service utilisateur systemd relance cette console à chaque
    /// ouverture de session. <paramref name="action"/> : activer, retirer ou etat. Rend le texte à
    /// montrer à la personne.
    /// </summary>
    public static string PermanentLinux(string action)
    {
        if (!OperatingSystem.IsLinux()) return "acces permanent par systemd : sous Linux seulement";
        var dossier = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } x
            ? x : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
            "systemd", "user");
        var unite = Path.Combine(dossier, "elnerel-client.service");
        switch (action)
        {
            case "activer":
                var exe = Environment.ProcessPath ?? "elnerel-relais";
                var arguments = string.Join(' ', Environment.GetCommandLineArgs().Skip(1)
                    .Where(a => a != "--ponctuel").Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
                Directory.CreateDirectory(dossier);
                File.WriteAllText(unite,
                    "[Unit]\nDescription=ElneRel : acces permanent du support\nAfter=network-online.target\n\n"
                    + $"[Service]\nExecStart=\"{exe}\" {arguments}\nRestart=always\nRestartSec=10\n\n"
                    + "[Install]\nWantedBy=default.target\n");
                return Systemctl("enable", "--now", "elnerel-client.service") is { } erreur
                    ? $"acces permanent prepare ({unite}) mais systemd refuse : {erreur}"
                    : "acces permanent active : ElneRel demarre avec la session de ce PC";
            case "retirer":
                Systemctl("disable", "--now", "elnerel-client.service");
                if (File.Exists(unite)) File.Delete(unite);
                return "acces permanent retire";
            default:
                return File.Exists(unite) ? "acces permanent actif" : "acces permanent inactif";
        }
    }

    /// <summary>systemctl --user ; null s'il réussit, sinon son message.</summary>
    private static string? Systemctl(params string[] arguments)
    {
        var info = new ProcessStartInfo("systemctl") { RedirectStandardError = true, RedirectStandardOutput = true };
        info.ArgumentList.Add("--user");
        foreach (var a in arguments) info.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(info)!;
            var erreur = p.StandardError.ReadToEnd();
            p.WaitForExit(30_000);
            return p.ExitCode == 0 ? null : erreur.Trim();
        }
        catch (System.ComponentModel.Win32Exception e) { return e.Message; }
    }

    /// <summary>Une opération telle qu'elle se note : l'op et ce qu'elle vise.</summary>
    private static string Resume(Requete r) => r.Op switch
    {
        "exec" or "session-exec" => $"{r.Op} {r.Commande}",
        "mv" => $"mv {r.Chemin} -> {r.Vers}",
        "kill" => $"kill {r.Pid}",
        "lancer" => $"lancer {r.Chemin} {r.Arguments}",
        "chat" => r.Action == "ecrire" ? $"message : {r.Texte}" : "chat",
        "avatar" or "code" => r.Op,
        _ => r.Chemin is { } c ? $"{r.Op} {c}" : r.Action is { } a ? $"{r.Op} {a}" : r.Op,
    };

    /// <summary>Note au journal de la console et à l'affichage de ce PC.</summary>
    private void Noter(string message) => Noter(message, message);

    /// <summary>Note au journal de la console, et à l'affichage de ce PC sous la forme que lit son panneau
    /// (<paramref name="affiche"/> : « … est connecte a ce PC », « console [poste] qui : op … »).</summary>
    private void Noter(string message, string affiche)
    {
        options.Journal.Ecrire(message);
        affichage?.Info(affiche);
    }
}
