using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ElneRel.Relais;

/// <summary>Tient pret un PC de la salle verte : il appelle le poste de maintenance et lui laisse
/// ouvrir les connexions voulues. Rien n'est ouvert en entree sur ce PC.</summary>
public sealed partial class ModeAppel
{
    private readonly Contexte _contexte;
    private readonly string _hoteVers;
    private readonly int _portVers;
    private readonly string _site;
    private readonly int _reserve;
    private readonly bool _tls;
    private readonly string? _empreinte;
    private readonly string? _cle;
    private readonly ConsoleOptions? _console;

    // Avec une console, le PC s'identifie (ID + code d'assistance) : il sert soit a l'acces permanent,
    // soit a l'assistance ponctuelle, au choix du support.
    private readonly string? _id;
    private readonly string? _inscription;

    /// <summary>Assistance ponctuelle demandee sans inscription de poste : le PC ne surveille pas
    /// les mises a jour.</summary>
    private readonly bool _ponctuel;

    public ModeAppel(Contexte contexte)
    {
        _contexte = contexte;
        var config = contexte.Config;
        (_hoteVers, _portVers) = Contexte.SeparerHotePort(config.Texte("vers", ""), 7010);
        _site = config.Texte("site", Environment.MachineName);
        _reserve = config.Entier("sessions", 2);
        // TLS seul ne suffit pas : le serveur doit toujours etre une version que ce
        // programme connait - l'empreinte embarquee en est le signe.
        _tls = config.Drapeau("tls");
        _empreinte = config.TexteOuNull("empreinte");
        // L'adresse IP du serveur fournie ici sert de recours quand le nom ne mene pas au serveur.
        var ipServeur = config.TexteOuNull("vers-ip");
        if (ipServeur != null && System.Net.IPAddress.TryParse(ipServeur, out _) && Tunnel.IpServeur == null)
            Tunnel.IpServeur = ipServeur;
        _cle = config.TexteOuNull("cle");
        _console = PreparerConsole(config);
        if (_console != null)
        {
            try
            {
                _id = ChiffrementBout.IdClient();
                while (DonneesService.RemarquesFile.TryDequeue(out var remarque)) _console.Journal.Ecrire(remarque);
            }
            catch (ChiffrementBout.CleRefuseeException e)
            {
                _console.Journal.Ecrire($"ALARME : {e.Message}");
                throw;
            }
            _inscription = Inscriptions.CodePoste(config.TexteOuNull("inscription"));
            _ponctuel = config.Drapeau("ponctuel") && _inscription == null;
            if (Environment.GetEnvironmentVariable("ELNEREL_AGENT_SYSTEME") is null)
                AssistancePonctuelle.NouveauCode(revoquer: false);
        }
    }

    private async Task EnvoyerEtatAsync(string ligne, CancellationToken jeton)
    {
        // La voie courante n'est reprise qu'en liaison chiffree verifiee.
        var voie = _tls && !string.IsNullOrWhiteSpace(_empreinte) ? Tunnel.Voie : default(Tunnel.Voies);
        var (canal, flux, _) = await Tunnel.OuvrirVoieAsync(voie, _hoteVers, _portVers, _tls, _empreinte, _ => { }, jeton);
        try
        {
            await flux.WriteAsync(System.Text.Encoding.ASCII.GetBytes(ligne + "\n"), jeton);
            await flux.FlushAsync(jeton);
            // Attend la reponse ou la fermeture du correspondant.
            await SessionLimitee.LireLigneAsync(flux, jeton);
        }
        finally
        {
            await flux.DisposeAsync();
            if (canal != null) PompeTcp.Fermer(canal);
        }
    }

    /// <summary>Demande un billet pour l'identifiant donne, signe avec la cle du PC quand elle est
    /// disponible, et rend son echeance.</summary>
    private async Task<DateTime?> RenouvelerBilletAsync(string identifiant, CancellationToken jeton)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(TimeSpan.FromSeconds(20));
        var (canal, flux, _) = await Tunnel.OuvrirVoieAsync(
            _tls && !string.IsNullOrWhiteSpace(_empreinte) ? Tunnel.Voie : default(Tunnel.Voies),
            _hoteVers, _portVers, _tls, _empreinte, _ => { }, delai.Token);
        try
        {
            var demandeBillet = $"BILLET {identifiant}";
            try
            {
                using var cle = ChiffrementBout.CleClient();
                demandeBillet = SessionLimitee.DemandeBillet(identifiant, ChiffrementBout.IdClient(),
                                                             GardienLimite.Courant?.SansUsageAdmin(identifiant),
                                                             DateTime.UtcNow, cle);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                                              System.Security.Cryptography.CryptographicException) { }
            await flux.WriteAsync(System.Text.Encoding.ASCII.GetBytes(demandeBillet + "\n"), delai.Token);
            await flux.FlushAsync(delai.Token);
            var reponse = await SessionLimitee.LireLigneAsync(flux, delai.Token)
                          ?? throw new IOException("billet : liaison fermee sans reponse");
            // Sans billet d'administration dans la reponse, les outils d'administration de cet
            // identifiant sont fermes.
            if (SessionLimitee.LireAdminBillet(reponse) == null) GardienLimite.Courant?.FermerAdmin(identifiant);
            return SessionLimitee.LireReponseBillet(reponse);
        }
        finally
        {
            await flux.DisposeAsync();
            if (canal != null) PompeTcp.Fermer(canal);
        }
    }

    private ConsoleOptions? PreparerConsole(Configuration config)
    {
        if (!config.Drapeau("console")) return null;
        if (!Environment.UserInteractive)
        {
            _contexte.Affichage.Probleme("console de support ignoree : elle ne s'ouvre pas en service Windows, faute de fenetre ou s'afficheraient les commandes recues.");
            return null;
        }
        var nom = config.TexteOuNull("console") ?? _site;
        // Ouvert au poste comme une porte du site : la passerelle redirige ce service vers ce PC.
        config.AjouterService(new Service(nom, nom, false, true));
        // Le choix du poste de maintenance l'emporte sur le journal local quand il est fourni.
        var journal = config.TexteOuNull("journal-console") is { } journalPoste
            ? new JournalConsole(journalPoste) : JournalConsole.Pour(nom);
        return new ConsoleOptions(_site, config.Drapeau("lecture-seule"), journal);
    }

    /// <summary>Note un fait sur ce PC, et dans son journal quand il a une console.</summary>
    private void Noter(string message)
    {
        _console?.Journal.Ecrire(message);
        _contexte.Affichage.Info(message);
    }

    public async Task ExecuterAsync(CancellationToken jeton)
    {
        _contexte.Config.ExigerServices();
        if (_console is not null)
        {
            RegleAccord.ChargerPc();
            EtatPc.Envoyer = EnvoyerEtatAsync;
            CodeFaux.Envoyer = EnvoyerEtatAsync;
            AlertePc.Envoyer = EnvoyerEtatAsync;
            EtatPc.Annoncer();
            // Sous le compte systeme, les outils d'administration consommes sont notes dans le
            // dossier prive du service ; sinon dans le profil local de l'utilisateur.
            string? consomme;
            var precieuxAdmin = false;
            if (IdentiteSession.ConsoleSysteme)
            {
                var dossierDonnees = DonneesService.Dossier(out var dossierFaute);
                consomme = dossierDonnees is null
                    ? null : Path.Combine(dossierDonnees, "outils-admin-consommes.json");
                if (consomme is null)
                {
                    precieuxAdmin = true;
                    Noter($"outils d'administration des sessions sans code fermes sur ce PC : dossier prive du service indisponible ({dossierFaute})");
                }
            }
            else consomme = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneRel", "outils-admin-consommes.json");
            GardienLimite.Courant = new GardienLimite(RenouvelerBilletAsync,
                                                      consommes: consomme,
                                                      echec: Noter, precieux: precieuxAdmin);
            GardienLimite.Courant.TournerAsync(jeton);

            // Tube de service et agent d'interface, une seule fois par processus.
            if (ProcessusUtilisateur.AgentSysteme && IdentiteSession.ConsoleSysteme &&
                Interlocked.Exchange(ref _tubeOuvert, 1) == 0)
            {
                var personne = new PersonneAgent();
                _ = personne.TournerAsync(CancellationToken.None);
                Func<TubeService.Appelant, string?> encore
                    = TubeService.PersonneDeLaSession(
                        (uint)Process.GetCurrentProcess().SessionId);
                TubeService.EcouterAsync(new TubeService.Operations(
                    ChiffrementBout.IdClient,
                    ChiffrementBout.SignerDemandePcIci,
                    personne, encore,
                    ChiffrementBout.IdChange, ChiffrementBout.TransfertAgent,
                    ChiffrementBout.SignerDemandeTelegramIci,
                    OperatingSystem.IsWindows() ? MiseAJourClient.PourLaPersonneAsync : null),
                    m => _console?.Journal.Ecrire(m), CancellationToken.None, "ElneRelClient-Service");
                AgentInterface.Demarrer((uint)Process.GetCurrentProcess().SessionId, m => _console?.Journal.Ecrire(m));
            }
            if (Interlocked.Exchange(ref _retraitBranche, 1) == 0)
                AssistancePonctuelle.AccesRetire += () =>
                {
                    GardienLimite.Courant?.RevoquerAdmin();
                    EtatPc.AdminRetireA = DateTime.UtcNow;
                    EtatPc.Annoncer();
                };
        }
        // La voie retenue lors d'une session precedente n'est reprise qu'en liaison chiffree verifiee.
        if (_tls && !string.IsNullOrWhiteSpace(_empreinte))
            MemoireVoie.Charger(DateTime.UtcNow);
        Annoncer();
        if (!_ponctuel)
            MiseAJourClient.SurveillerAsync(_contexte.Affichage.Info, jeton);
        foreach (var service in _contexte.Config.Services)
            for (var i = 0; i < _reserve; i++)
                _ = TenirUneSessionAsync(service, jeton);

        try
        {
            await Task.Delay(Timeout.Infinite, jeton);
        }
        catch (OperationCanceledException) { }
    }

    private void Annoncer()
    {
        if (ValeursIntegrees.Presentes && _console is not null)
        {
            List<(string, string, string)> sessionList = [("Support VALTAVIO", _hoteVers, _tls ? "liaison chiffree" : "liaison en clair"), ("ID de ce PC", AssistancePonctuelle.Lisible(_id!), "")];
            if (AssistancePonctuelle.Code is { } code)
                sessionList.Add(("Code d'assistance", AssistancePonctuelle.Lisible(code), "a donner au technicien"));
            _contexte.Affichage.Demarrage($"Assistance ElneRel - {_site}",
                [
                    "Ce PC se connecte au support VALTAVIO.",
                    "Le technicien peut intervenir sur ce PC tant que cette fenetre reste",
                    "ouverte. Chaque action du technicien s'affiche ci-dessous."
                ],
                sessionList,
                "Fermer cette fenetre coupe l'acces du support.");
            return;
        }
        List<(string, string, string)> lignes =
        [
            ("Poste de maintenance", $"{_hoteVers}:{_portVers}", (_tls ? "liaison chiffree" : "liaison en clair") + (_cle is null ? "" : ", avec mot de passe"))
        ];
        if (_id is not null)
        {
            var mode = AssistancePonctuelle.Code is { } code
                ? $"code d'assistance {AssistancePonctuelle.Lisible(code)}" : "acces permanent";
            lignes.Add(("ID de ce PC", AssistancePonctuelle.Lisible(_id), mode));
        }
        lignes.AddRange(_contexte.Config.Services.Select(s => s.EstConsole
            ? ($"Console \"{s.Nom}\"", "acces a ce PC", _console?.LectureSeule == true ? "support, lecture seule" : "support")
            : ($"Equipement \"{s.Nom}\"", s.Cible, s.Udp ? "UDP" : "TCP")));
        _contexte.Affichage.Demarrage(
            $"Ce PC devient la passerelle du site \"{_site}\"",
            [
                "Il appelle le poste de maintenance et lui ouvre l'acces aux equipements",
                "ci-dessous. Rien n'est ouvert en entree sur ce PC, et personne ne peut",
                "s'y connecter de l'exterieur."
            ],
            lignes,
            "LAISSE CETTE FENETRE OUVERTE : la fermer coupe l'acces.");
    }

    private int _etat;
    private static int _retraitBranche;

    public static string? Appartenance { get; private set; }

    // Un seul tube et un seul agent d'interface par processus, quelles que soient les reconnexions.
    private static int _tubeOuvert;

    private void AnnoncerPret()
    {
        if (Interlocked.Exchange(ref _etat, 1) == 1) return;
        var voie = Tunnel.Voie switch
        {
            Tunnel.Voies.WebSocket => " Liaison par le port 443.",
            Tunnel.Voies.WebSocketSecours => " Liaison par le port 443 de remote.jalmenix.example.",
            Tunnel.Voies.WebSocketIp => $" Liaison par le port 443 de l'adresse IP du serveur ({Tunnel.IpServeur}).",
            Tunnel.Voies.Ip => $" Liaison par l'adresse IP du serveur ({Tunnel.IpServeur}).",
            _ => ""
        };
        var intercepteur = Tunnel.Intercepteur is { } produit
            ? $" Connexion inspectee par \"{produit}\" (pare-feu ou antivirus) : le canal ElneRel chiffre et verifie le serveur quand meme."
            : "";
        var ou = ValeursIntegrees.Presentes && _console is not null
            ? "connecte au support VALTAVIO, le technicien peut intervenir."
            : $"le poste de maintenance {_hoteVers} repond, l'acces est ouvert.";
        _contexte.Affichage.Pret(ou + voie + intercepteur);
    }

    /// <summary>Pause avant le prochain appel apres une ligne tombee : on appelle vite au
    /// demarrage, puis plus lentement si le poste ne repond pas.</summary>
    internal static int PauseApresFermeture(int precedente, long attenteMs) =>
        // Reprise rapide seulement quand la liaison a tenu un moment : ouverte puis perdue aussitot,
        // elle tombe sur une place de refus et retomberait pres d'une minute sans ce garde-fou.
        attenteMs < 30_000 && precedente > 0 ? Math.Min(precedente * 2, 30_000) : 1_000;

    private void AnnoncerEchec(Service service, Exception e)
    {
        var message = e switch
        {
            SocketException { SocketErrorCode: SocketError.ConnectionRefused } err => $"{_hoteVers} repond mais refuse le port {_portVers}. Le poste de " +
                                                                                      $"maintenance n'a pas lance son concentrateur, ou il ecoute un autre port.",
            SocketException err and { SocketErrorCode: SocketError.TimedOut } => $"{_hoteVers} ne repond pas. Verifier que le VPN est actif des deux cotes.",
            SocketException err and { SocketErrorCode: SocketError.NetworkUnreachable or SocketError.HostUnreachable } => $"aucune route vers {_hoteVers}. Verifier le VPN sur ce PC.",
            SocketException err and { SocketErrorCode: SocketError.HostNotFound } => $"nom \"{_hoteVers}\" introuvable. Verifier l'orthographe, ou donner l'adresse IP directement.",
            _ when PompeTcp.EstFinNormale(e) => "la liaison avec " + _hoteVers + " est coupee. L'acces est interrompu, les appels reprennent tout seuls des que le poste repond.",
            _ => null
        };
        _contexte.TracerService(service.Nom, (message ?? e.Message));

        // Une seule annonce tant que la liaison n'est pas revenue.
        if (Interlocked.Exchange(ref _etat, 2) != 2)
            _contexte.Affichage.Probleme(message ?? e.Message);
    }

    private static string Duree(TimeSpan t) => t.TotalSeconds < 90
        ? $"{Math.Ceiling(t.TotalSeconds)} s"
        : $"{Math.Ceiling(t.TotalMinutes)} min";

    /// <summary>Tient une session prete pour ce service : appelle le poste, s'annonce, attend le signal
    /// d'ouverture, confie la session a l'equipement (ou a la console) et rappelle aussitot, pour que la
    /// reserve du poste reste pleine. Une ligne tombee est rappelee apres une pause.</summary>
    private async Task TenirUneSessionAsync(Service service, CancellationToken jeton)
    {
        var pause = 0;
        // Tant que la voie n'a pas encore mene au poste, tout echec de l'appel compte pour passer a la suivante.
        var voieMontee = false;
        while (!jeton.IsCancellationRequested)
        {
            var debut = Environment.TickCount64;
            var voie = _tls && !string.IsNullOrWhiteSpace(_empreinte) ? Tunnel.Voie : default(Tunnel.Voies);
            Socket? canal = null;
            Stream? flux = null;
            try
            {
                (canal, flux, _) = await Tunnel.OuvrirVoieAsync(voie, _hoteVers, _portVers, _tls, _empreinte,
                    m => _contexte.TracerService(service.Nom, m), jeton);
                await AnnoncerSessionAsync(service, flux, jeton);
                Tunnel.VoieReussie();
                voieMontee = true;
                if (voie != default(Tunnel.Voies)) MemoireVoie.Noter(voie);
                AnnoncerPret();
                var (limite, admin) = await AttendreSignalAsync(flux, jeton);
                _contexte.TracerService(service.Nom, "session ouverte par le poste de maintenance");
                // La session part vers l'equipement ; la boucle rappelle pour en tenir une autre prete.
                var (canalSession, fluxSession) = (canal, flux);
                (canal, flux) = (null, null);
                _ = Task.Run(() => ServirSessionAsync(service, canalSession, fluxSession, limite, admin, jeton), CancellationToken.None);
                pause = 0;
            }
            catch (OperationCanceledException) when (jeton.IsCancellationRequested)
            {
                // L'agent s'arrête (« Fermer l'accès ») : la session en réserve au concentrateur se ferme avec lui.
                if (flux != null) await flux.DisposeAsync();
                PompeTcp.Fermer(canal);
                break;
            }
            catch (Exception e)
            {
                if (flux != null) await flux.DisposeAsync();
                PompeTcp.Fermer(canal);
                var attente = TimeSpan.Zero;
                if (e is Tunnel.EmpreinteRefuseeException refus)
                    (attente, _) = Tunnel.PauseApresRefus(refus.Empreinte, Environment.TickCount64);
                else if ((!voieMontee || !PompeTcp.EstFinNormale(e)) && Tunnel.VoieEchouee())
                    _contexte.TracerService(service.Nom, $"voie suivante : {Tunnel.Voie}");
                AnnoncerEchec(service, e);
                pause = PauseApresFermeture(pause, Environment.TickCount64 - debut);
                var delai = attente > TimeSpan.Zero ? attente : TimeSpan.FromMilliseconds(pause);
                _contexte.TracerService(service.Nom, $"nouvel appel dans {Duree(delai)}");
                try
                {
                    await Task.Delay(delai, jeton);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>Annonce la session : signee par la cle du PC pour sa console, sinon l'annonce simple,
    /// scellee par le mot de passe quand il y en a un.</summary>
    private async Task AnnoncerSessionAsync(Service service, Stream flux, CancellationToken jeton)
    {
        if (service.EstConsole && _id is not null)
        {
            using var cle = ChiffrementBout.CleClient();
            var marque = ChiffrementBout.MarqueAnnonce();
            var verdict = await Tunnel.AnnoncerSigneAsync(flux, _site, service.Nom, service.Udp, cle, _inscription,
                _ponctuel, jeton, SessionLimitee.Capacite, marque);
            var (statut, appartenance) = Tunnel.LireVerdict(verdict);
            Appartenance = appartenance;
            if (marque is not null && statut == "acceptee") ChiffrementBout.MigrationTranchee(marque, true);
            return;
        }
        await Tunnel.AnnoncerAsync(flux, _site, service.Nom, service.Udp, _cle, jeton);
    }

    /// <summary>Attend le signal d'ouverture du poste : 0 pour une session, 3 precede des reglages
    /// d'accord imposes, 2 suivi de l'en-tete d'une session limitee.</summary>
    private static async Task<((string Id, DateTime FinBillet)? Limite, DateTime? Admin)> AttendreSignalAsync(Stream flux, CancellationToken jeton)
    {
        var signal = new byte[1];
        while (true)
        {
            if (!await PompeTcp.LireExactementAsync(flux, signal, jeton))
                throw new IOException("liaison fermee par le poste avant l'ouverture de la session");
            switch (signal[0])
            {
                case 0:
                    return (null, null);
                case 3:
                    var reglages = await SessionLimitee.LireLigneAsync(flux, jeton);
                    if (reglages is not null && EtatPc.LireEnTeteReglages(reglages) is { } accord && RegleAccord.Pc.Appliquer(accord))
                        EtatPc.Annoncer();
                    break;
                case SessionLimitee.ReveilLimite:
                    var entete = await SessionLimitee.LireLigneAsync(flux, jeton);
                    return (SessionLimitee.LireEnTete(entete)
                            ?? throw new IOException("en-tete de session limitee illisible"),
                        SessionLimitee.LireAdminEnTete(entete));
                default:
                    throw new IOException($"signal d'ouverture inconnu ({signal[0]})");
            }
        }
    }

    /// <summary>Sert une session ouverte : la console du PC, ou l'equipement en TCP ou en UDP.</summary>
    private async Task ServirSessionAsync(Service service, Socket? canal, Stream flux, (string Id, DateTime FinBillet)? limite,
        DateTime? admin, CancellationToken jeton)
    {
        try
        {
            if (service.EstConsole && _console is not null && limite is { } l && GardienLimite.Courant is { } gardien)
            {
                // Session limitee : l'octroi d'administration atteste par le poste est pose, et la
                // session tombe avec son billet.
                gardien.PoserAdmin(l.Id, admin);
                var (coupure, liaison) = gardien.Entrer(l.Id, l.FinBillet);
                using (liaison)
                using (var fin = CancellationTokenSource.CreateLinkedTokenSource(jeton, coupure))
                    await new ConsoleServeur(_console, _contexte.Affichage).ServirAsync(flux, fin.Token, limite: true, l.Id, admin is not null);
            }
            else if (service.EstConsole && _console is not null)
                await new ConsoleServeur(_console, _contexte.Affichage).ServirAsync(flux, jeton, limite is not null);
            else if (service.Udp)
                await RelayerUdpAsync(service, flux, jeton);
            else
            {
                var (hoteCible, portCible) = service.SeparerCible();
                using var versCible = Contexte.ConnexionTcp();
                await RelayerTcpAsync(service, flux, versCible, hoteCible, portCible, jeton);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _contexte.TracerService(service.Nom, $"session interrompue, {e.Message}");
        }
        finally
        {
            await flux.DisposeAsync();
            PompeTcp.Fermer(canal);
        }
    }

    /// <summary>Relaie les datagrammes du tunnel vers l'equipement UDP, et ses reponses en retour.</summary>
    private async Task RelayerUdpAsync(Service service, Stream tunnel, CancellationToken jeton)
    {
        var (hoteCible, portCible) = service.SeparerCible();
        using var versCible = new UdpClient();
        versCible.Connect(hoteCible, portCible);
        using var fin = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        var retour = Task.Run(async () =>
        {
            try
            {
                while (!fin.IsCancellationRequested)
                {
                    var recu = await versCible.ReceiveAsync(fin.Token);
                    await PompeUdp.EcrireDatagrammeAsync(tunnel, recu.Buffer, fin.Token);
                    _contexte.Compteurs?.Retour(service.Nom, recu.Buffer.Length);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException || PompeTcp.EstFinNormale(e)) { }
        }, CancellationToken.None);
        try
        {
            while (await PompeUdp.LireDatagrammeAsync(tunnel, jeton) is { } datagramme)
            {
                await versCible.SendAsync(datagramme, jeton);
                _contexte.Compteurs?.Aller(service.Nom, datagramme.Length);
            }
        }
        finally
        {
            await fin.CancelAsync();
            await retour;
        }
    }

    private async Task RelayerTcpAsync(Service service, Stream tunnel, Socket versCible, string hoteCible, int portCible, CancellationToken jeton)
    {
        await versCible.ConnectAsync(hoteCible, portCible, jeton);
        await using var fluxCible = new NetworkStream(versCible);
        await PompeTcp.RelayerAsync(tunnel, fluxCible, m => _contexte.TracerService(service.Nom, m), jeton,
            n => _contexte.Compteurs?.Aller(service.Nom, n), n => _contexte.Compteurs?.Retour(service.Nom, n));
    }
}
