using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElneRel.Protocole;

namespace ElneRel.Relais;

/// <summary>
/// Chiffrement de bout en bout sur une session déjà montée par le relais.
/// Le technicien ouvre la négociation de deux façons :
///  - avec l'attestation du serveur ("chiffrer"),
///  - avec un code d'assistance ou une autorisation de reconnexion
///    ("chiffrer-code", "chiffrer-autorise").
/// Requête du technicien : Texte=clé ECDH, Commande=login, Chemin/Vers=attestation,
///                         Dossier=signature machine du technicien.
/// Réponse du client     : SortieStandard=clé ECDH, Sha256=clé du PC,
///                         Modifie=signature du client.
/// Chaque côté signe l'étiquette du protocole suivie des clés ECDH P-256.
/// Ensuite ECDH P-256 et clés directionnelles HKDF-SHA256
/// (cadre documenté dans <see cref="FluxChiffre"/>).
/// </summary>
public static class ChiffrementBout
{
    // Étiquette du protocole, en tête de chaque donnée signée.
    private static readonly byte[] Etiquette = "ElneRel-E2E-1"u8.ToArray();

    public sealed class CleRefuseeException : IOException
    {
        public CleRefuseeException(string message) : base(message) { }
    }

    /// <summary>Le PC fait attendre l'accord de la personne : client et temps restant.</summary>
    public static event Action<string, TimeSpan>? AttenteAccord;

    internal static void SignalerAttenteAccord(String client, TimeSpan reste) => AttenteAccord?.Invoke(client, reste);

    /// <summary>Fin d'attente : accord ou refus de la personne, avec son message.</summary>
    public static event Action<string, bool, string?>? FinAccord;

    /// <summary>
    /// Côté technicien : négocie le chiffrement d'une session déjà montée avec le relais.
    /// Le flux chiffré n'est rendu qu'une fois l'identité du PC vérifiée et l'accord reçu.
    /// </summary>
    /// <param name="client">ID client ElneRel à joindre.</param>
    public static async Task<Stream> NegocierAsync(Stream flux, CancellationToken jeton,
        string? client = null)
    {
        using var ecdhLocale = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var cleLocaleRaw = ecdhLocale.PublicKey.ExportSubjectPublicKeyInfo();
        var login = ConnexionTechnicien.Technicien ?? Environment.UserName;
        var surCode = AssistancePonctuelle.CodePour(client!);
        var reconnexion = surCode is null && AssistancePonctuelle.Reconnexion(client!);
        String? attestationOrigine = null;
        if (surCode is not null || reconnexion)
        {
            var xSurCode = await ConnexionTechnicien.AttestationAsync(client!, jeton, sur: true)
                .ConfigureAwait(false);
            attestationOrigine = xSurCode?.Item1;
            if (reconnexion && xSurCode is null)
            {
                AssistancePonctuelle.OublierReconnexion(client!);
                throw new InvalidOperationException("Code expiré : demandez un nouveau code");
            }
            string? dossier = null;
            if (xSurCode is not null)
            {
                using var cleMachine = ConnexionTechnicien.CleMachine();
                byte[] donnees = [.. Etiquette, .. cleLocaleRaw, .. Encoding.UTF8.GetBytes(login)];
                dossier = Convert.ToBase64String(cleMachine.SignData(donnees, HashAlgorithmName.SHA256));
            }
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete
            {
                Op = reconnexion ? "chiffrer-autorise" : "chiffrer-code",
                Texte = Convert.ToBase64String(cleLocaleRaw),
                Commande = login,
                Chemin = xSurCode?.Item1, Vers = xSurCode?.Item2,
                Dossier = dossier,
            }, jeton).ConfigureAwait(false);
        }
        else
        {
            var x = await ConnexionTechnicien.AttestationAsync(client!, jeton).ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    AssistancePonctuelle.Normaliser(client!) is { } surcode
                        ? $"le PC {AssistancePonctuelle.Lisible(surcode)} s'ouvre avec son code : --code CODE (MCP : code), celui que montre ElneRel sur ce PC"
                        : $"le serveur ne donne pas d'acces a {client} pour ce compte (se connecter, ou demander l'acces)");
            attestationOrigine = x.Item1;
            byte[] donnees = [.. Etiquette, .. cleLocaleRaw, .. Encoding.UTF8.GetBytes(login)];
            string dossier;
            using (var cleMachine = ConnexionTechnicien.CleMachine())
                dossier = Convert.ToBase64String(cleMachine.SignData(donnees, HashAlgorithmName.SHA256));
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete
            {
                Op = "chiffrer", Texte = Convert.ToBase64String(cleLocaleRaw), Commande = login,
                Chemin = x.Item1, Vers = x.Item2,
                Dossier = dossier,
            }, jeton).ConfigureAwait(false);
        }

        var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
        if (!reponse.Ok)
        {
            if (reconnexion)
            {
                AssistancePonctuelle.OublierReconnexion(client!);
                throw new InvalidOperationException(reponse.Erreur ?? "Code expiré : demandez un nouveau code");
            }
            throw new InvalidOperationException(
                $"chiffrement de bout en bout refuse par le client : {reponse.Erreur}");
        }
        var cleDistante = Convert.FromBase64String(reponse.SortieStandard ?? "");
        var cleObservee = Convert.FromBase64String(reponse.Sha256 ?? "");
        var signature = Convert.FromBase64String(reponse.Modifie ?? "");
        // Le client signe sa clé ECDH avec sa clé PC : la signature lie cette liaison
        // à l'identité du client.
        using (var clePc = ECDsa.Create())
        {
            ClePc.ImporterCanonique(clePc, cleObservee);
            byte[] donneesClient = [.. Etiquette, .. cleLocaleRaw, .. cleDistante];
            if (!clePc.VerifyData(donneesClient, signature, HashAlgorithmName.SHA256))
                throw new InvalidOperationException(
                    "signature du client invalide : liaison refusee");
        }
        if (surCode is null && !reconnexion)
        {
            // L'ID et l'empreinte de la clé observée doivent correspondre à l'attestation du serveur.
            var attestation = LireAttestation(attestationOrigine);
            if (attestation is null || AssistancePonctuelle.IdDe(cleObservee) != attestation.Id
                || !string.Equals(attestation.ClePc, Attestation.EmpreinteDe(cleObservee),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"le PC qui repond n'est pas {client} (sa cle ne correspond pas a l'attestation du serveur) : liaison refusee");
        }
        else
        {
            var forme = AssistancePonctuelle.IdDe(cleObservee);
            // La clé observée doit donner l'ID demandé et, si l'attestation nomme une clé,
            // être exactement celle-ci.
            var nom = attestationOrigine is null ? null : LireAttestation(attestationOrigine)?.ClePc;
            if (forme != client || (nom is not null &&
                    !string.Equals(nom, Attestation.EmpreinteDe(cleObservee),
                        StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(
                    $"la cle du PC qui repond ne donne pas l'ID {AssistancePonctuelle.Lisible(client!)} : liaison refusee (interception possible)");
        }

        using var ecdhDistante = ECDiffieHellman.Create();
        ecdhDistante.ImportSubjectPublicKeyInfo(cleDistante, out _);
        var secret = ecdhLocale.DeriveRawSecretAgreement(ecdhDistante.PublicKey);
        var (cleEmission, cleReception) = Cles(secret, cleLocaleRaw, cleDistante, technicien: true);
        var chiffre = new FluxChiffre(flux, cleEmission, cleReception);

        if (surCode is null && !reconnexion && reponse.Contenu == "avatar")
            await EnvoyerPhotoAsync(chiffre, LireAttestation(attestationOrigine)?.Avatar, jeton)
                .ConfigureAwait(false);

        if (surCode is not null)
        {
            // Le code, chiffré cette fois, ne peut pas être intercepté sur le chemin.
            await ConsoleProtocole.EcrireRequeteAsync(chiffre,
                new Requete { Op = "code", Texte = surCode }, jeton).ConfigureAwait(false);
            var retour = await ConsoleProtocole.LireReponseAsync(chiffre, jeton)
                .ConfigureAwait(false);
            if (!retour.Ok)
            {
                await chiffre.DisposeAsync().ConfigureAwait(false);
                throw new InvalidOperationException(retour.Erreur ?? "code refuse");
            }
            // Reçu du PC : date dans SortieStandard, signature dans Contenu.
            AssistancePonctuelle.ProlongerCode(client!);
            if (long.TryParse(retour.SortieStandard, out var recuTa)
                && retour.Contenu is { Length: > 0 } recuModele)
                AssistancePonctuelle.RetenirRecu(client!, new(recuTa, recuModele));
        }

        await ConsoleProtocole.EcrireRequeteAsync(chiffre, new Requete { Op = "accord" },
            jeton).ConfigureAwait(false);
        var attentePc = false;
        while (true)
        {
            var retour = await ConsoleProtocole.LireReponseAsync(chiffre, jeton)
                .ConfigureAwait(false);
            if (!retour.Ok)
            {
                FinAccord?.Invoke(client!, false, retour.Erreur);
                await chiffre.DisposeAsync().ConfigureAwait(false);
                throw new InvalidOperationException(retour.Erreur ?? "Connexion refusée par la personne");
            }
            if (retour.Code == 2)
            {
                attentePc = true;
                SignalerAttenteAccord(client!, TimeSpan.FromMilliseconds(retour.Taille));
                continue;
            }
            if (attentePc) FinAccord?.Invoke(client!, true, retour.SortieStandard);
            break;
        }

        return chiffre;
    }

    /// <summary>
    /// Côté client : vérifie l'attestation du serveur ou le code (ou l'autorisation de
    /// reconnexion) et la signature du technicien, répond avec sa clé ECDH signée par la
    /// clé du PC, puis rend le flux chiffré. Un refus est répondu avant de couper.
    /// </summary>
    public static async Task<(Stream Flux, string Machine, bool Photo, Attestation? Attestation, Attestation? CodeServe)> AccepterAsync(
        Stream flux, Requete r, CancellationToken jeton)
    {
        var cleTech = Convert.FromBase64String(r.Texte ?? "");
        var login = r.Commande ?? "";
        var voir = false;
        Attestation? attestation = null;
        Attestation? codeServe = null;
        if (r.Op == "chiffrer-code" || r.Op == "chiffrer-autorise")
        {
            var xSurCode = Attestation.VerifierCode(r.Chemin, r.Vers,
                Tunnel.CertificatServeur, IdClient());
            codeServe = xSurCode is not null && SignatureValide(xSurCode.Cle,
                    [.. Etiquette, .. cleTech, .. Encoding.UTF8.GetBytes(login)], r.Dossier!)
                ? xSurCode : null;
            if (codeServe is not null)
                login = $"{codeServe.Nom} ({codeServe.Entreprise.ToUpperInvariant()})";
            // Reconnexion sans code : il faut une autorisation valable pour ce technicien
            // et cette machine.
            if (r.Op == "chiffrer-autorise")
            {
                if (codeServe is null || AutorisationsReconnexion.Courant
                        .Accepter(codeServe.Login, MachineDe(codeServe), codeServe.RevoqueAvant) is null)
                {
                    await ConsoleProtocole.EcrireReponseAsync(flux,
                        Reponse.Echec("Code expiré : demandez un nouveau code"), jeton);
                    throw new InvalidOperationException(
                        $"reconnexion sans code refusee a {login} : pas d'autorisation valable");
                }
            }
            else if (AssistancePonctuelle.Code is null)
            {
                var refus = AssistancePonctuelle.Verifier(null, null);
                await ConsoleProtocole.EcrireReponseAsync(flux,
                    Reponse.Echec(refus), jeton);
                throw new InvalidOperationException(
                    $"assistance par code refusee a {login} : {refus}");
            }
        }
        else
        {
            byte[] signee = [.. Etiquette, .. cleTech, .. Encoding.UTF8.GetBytes(login)];
            var verifiee = Attestation.Verifier(r.Chemin, r.Vers, Tunnel.CertificatServeur,
                IdClient());
            if (verifiee is null || !SignatureValide(verifiee.Cle, signee, r.Dossier!))
            {
                var refus = r.Chemin is null
                    ? "technicien sans attestation du serveur (application a mettre a jour)"
                    : "attestation du serveur ou signature de la machine du technicien invalide";
                await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(refus), jeton);
                throw new InvalidOperationException($"{refus} : liaison refusee");
            }
            login = $"{verifiee.Nom} ({verifiee.Entreprise.ToUpperInvariant()})";
            voir = verifiee.Voir;
            attestation = verifiee;
        }

        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var cleLocale = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        byte[] cleLocalePc;
        byte[] signatureClient;
        using (var clePc = CleClient())
        {
            cleLocalePc = clePc.ExportSubjectPublicKeyInfo();
            byte[] donneesClient = [.. Etiquette, .. cleTech, .. cleLocale];
            signatureClient = clePc.SignData(donneesClient, HashAlgorithmName.SHA256);
        }
        var avatar = attestation?.Avatar;
        await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse
        {
            Ok = true,
            SortieStandard = Convert.ToBase64String(cleLocale),
            Sha256 = Convert.ToBase64String(cleLocalePc),
            Modifie = Convert.ToBase64String(signatureClient),
            Version = Environment.MachineName,
            // Photo demandée seulement si l'avatar du technicien n'est pas encore connu ici.
            Contenu = avatar is not null && TechniciensConnectes.Photo(avatar) is null
                ? "avatar" : null,
        }, jeton).ConfigureAwait(false);

        using var ecdhTech = ECDiffieHellman.Create();
        ecdhTech.ImportSubjectPublicKeyInfo(cleTech, out _);
        var secret = ecdh.DeriveRawSecretAgreement(ecdhTech.PublicKey);
        var (cleEmission, cleReception) = Cles(secret, cleTech, cleLocale, technicien: false);
        return (new FluxChiffre(flux, cleEmission, cleReception), login, voir, attestation, codeServe);
    }

    /// <summary>Empreinte de la clé machine portée par l'attestation, vide si illisible.</summary>
    public static string MachineDe(Attestation a)
    {
        try { return Attestation.EmpreinteDe(Convert.FromBase64String(a.Cle)); }
        catch (FormatException) { return ""; }
    }

    private static async Task EnvoyerPhotoAsync(Stream chiffre,
        string? empreinte, CancellationToken jeton)
    {
        byte[]? png = empreinte is null
            ? null
            : await PhotoTechnicien.LireAsync(empreinte, jeton).ConfigureAwait(false);
        if (png is null) return;
        await ConsoleProtocole.EcrireRequeteAsync(chiffre, new Requete
        {
            Op = "avatar", Texte = Convert.ToBase64String(png),
        }, jeton).ConfigureAwait(false);
        await ConsoleProtocole.LireReponseAsync(chiffre, jeton).ConfigureAwait(false);
    }

    /// <summary>Attestation du serveur (base64 de son JSON), null si elle est illisible.</summary>
    private static Attestation? LireAttestation(string? texte)
    {
        try { return JsonSerializer.Deserialize<Attestation>(Convert.FromBase64String(texte!)); }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    /// <summary>
    /// Dossier du poste : ELNEREL_DOSSIER_POSTE s'il est défini, sinon les données
    /// communes (Windows) ou celles de l'utilisateur.
    /// </summary>
    internal static string DossierPoste =>
        Environment.GetEnvironmentVariable("ELNEREL_DOSSIER_POSTE") is { Length: > 0 } d ? d :
        Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.ApplicationData), "ElneRel");

    private static readonly Lock VerrouCle = new();

    private const string NomCle = "cle-pc.pem";

    private static string CleDuPoste => Path.Combine(DossierPoste, "cle-client.pem");

    /// <summary>Sous Windows, quand le service est installé, il garde la clé de ce PC.</summary>
    internal static bool ParLeTube
    {
        get
        {
            if (OperatingSystem.IsWindows()
                && string.IsNullOrEmpty(
                    Environment.GetEnvironmentVariable("ELNEREL_DOSSIER_POSTE"))
                && !IdentiteSession.ConsoleSysteme)
            {
                var maintenant = Environment.TickCount64;
                // État du service mis en cache, relu au plus toutes les 30 secondes.
                if (Volatile.Read(ref _serviceLu) == 0
                    || ServiceRelu(maintenant, Interlocked.Read(ref _serviceVuA)))
                {
                    _serviceVu = ServiceClient.Installe();
                    Interlocked.Exchange(ref _serviceVuA, maintenant);
                    Volatile.Write(ref _serviceLu, 1);
                }
                return _serviceVu;
            }
            return false;
        }
    }

    private static long _serviceVuA;
    private static int _serviceLu;
    private static bool _serviceVu;

    /// <summary>Relecture après 30 secondes, ou si le compteur de temps recule.</summary>
    internal static bool ServiceRelu(long maintenant, long derniere)
        => maintenant - derniere > 30_000 || maintenant < derniere;

    /// <summary>
    /// Dossier de la clé du PC : dossier du poste s'il est imposé, dossier privé du service
    /// pour la console du système, sinon les données locales de l'utilisateur.
    /// </summary>
    internal static string DossierCle
    {
        get
        {
            if (Environment.GetEnvironmentVariable("ELNEREL_DOSSIER_POSTE") is { Length: > 0 } poste)
                return poste;
            if (!OperatingSystem.IsWindows()) return DossierPoste;
            if (IdentiteSession.ConsoleSysteme)
                return DonneesService.Dossier(out var pasDonnees)
                    ?? throw new CleRefuseeException(
                        $"cle de ce PC indisponible : donnees privees du service indisponibles ({pasDonnees})");
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ElneRel");
        }
    }

    internal static string FichierMigration => Path.Combine(DossierCle, "migration-cle.txt");

    /// <summary>Clé P-256 de ce PC, créée au premier appel ; son empreinte donne l'ID ElneRel.
    /// Refusée ici quand le service ElneRel la garde.</summary>
    internal static ECDsa CleClient()
    {
        if (ParLeTube)
            throw new InvalidOperationException("la cle de ce PC est gardee par le service ElneRel");
        var dossier = DossierCle;
        var cle = Path.Combine(dossier, NomCle);
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        bool nouvelle = false;
        lock (VerrouCle)
        {
            if (File.Exists(cle))
            {
                ProtegerUnix(dossier, cle);
                ecdsa.ImportFromPem(File.ReadAllText(cle));
            }
            else
            {
                if (OperatingSystem.IsWindows())
                    Directory.CreateDirectory(dossier);
                else
                {
                    Directory.CreateDirectory(dossier,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                    ProtegerUnix(dossier, null);
                }
                try
                {
                    var options = new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                    };
                    // Création exclusive : si un autre processus l'a créée, on lit la sienne.
                    if (!OperatingSystem.IsWindows())
                        options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                    using var ecrit = new FileStream(cle, options);
                    ecrit.Write(Encoding.ASCII.GetBytes(ecdsa.ExportPkcs8PrivateKeyPem()));
                    nouvelle = true;
                }
                catch (IOException) when (File.Exists(cle))
                {
                    ecdsa.ImportFromPem(File.ReadAllText(cle));
                }
            }

            var systeme = IdentiteSession.ConsoleSysteme;
            if (Environment.GetEnvironmentVariable("ELNEREL_DOSSIER_POSTE") is not { Length: > 0 }
                && (systeme || !OperatingSystem.IsWindows() || !ServiceClient.Installe()))
                MigrationCle.Preparer(CleDuPoste, ecdsa,
                    Path.Combine(dossier, "migration-cle.txt"), systeme);
            if (nouvelle && systeme
                && !File.Exists(Path.Combine(dossier, "migration-cle.txt")))
                DonneesService.RemarquesFile.Enqueue(
                    "ALARME cle du service sans migration : nouvel ID "
                    + AssistancePonctuelle.Lisible(
                        AssistancePonctuelle.IdDe(ecdsa.ExportSubjectPublicKeyInfo()))
                    + " hors carnet ; l'interface de la personne transfere la cle de son compte au service des qu'elle s'ouvre (TransfertCle)");
        }
        return ecdsa;
    }

    /// <summary>Marque annoncée pour la clé de ce PC : "cle2" pour un poste imposé,
    /// sinon celle de la migration, remplacée par celle du transfert si elle vaut "cle2".</summary>
    internal static string? MarqueAnnonce()
    {
        if (Environment.GetEnvironmentVariable("ELNEREL_DOSSIER_POSTE") is { Length: > 0 })
            return "cle2";
        var m = MigrationCle.Champ(FichierMigration);
        return m == "cle2" ? TransfertCle.Champ(FichierTransfert) ?? m : m;
    }

    /// <summary>Transfert de la cle de ce PC, vers le service du même PC.</summary>
    internal static string FichierTransfert => Path.Combine(DossierCle, "transfert-cle.txt");

    /// <summary>
    /// Côté service : clé publique de ce PC, reçoit une ligne de transfert (note, date,
    /// signature) et rend l'état du transfert avec l'éventuelle erreur.
    /// </summary>
    internal static (string Id, string Etat, string By, string? Erreur) TransfertAgent(string[]? args)
    {
        using var c = CleClient();
        var id = Convert.ToBase64String(c.ExportSubjectPublicKeyInfo());

        string? erreur = null;
        if (args is { Length: 3 })
        {
            var (note, date, sig) = (args[0], args[1], args[2]);
            try
            {
                erreur = TransfertCle.Recevoir(FichierTransfert, id, note,
                    long.Parse(date, System.Globalization.CultureInfo.InvariantCulture), sig,
                    DateTime.UtcNow);
            }
            catch (Exception e) when (e is FormatException or CryptographicException
                                       or OverflowException)
            {
                erreur = "ligne illisible";
            }
        }
        if (args is { Length: > 0 }) OublierIdParTube();
        var (etat, by) = TransfertCle.Etat(FichierTransfert);
        return (id, etat, by, erreur);
    }

    /// <summary>
    /// Transfère au service, par le tube, la clé de ce PC dont la migration est acceptée.
    /// </summary>
    public static string? TransfererVersService(bool signer = true)
    {
        if (!ParLeTube) return null;
        var migration = MigrationCle.Lire(Path.Combine(DossierCle, "migration-cle.txt"));
        if (migration is not { Acceptee: true }) return null;
        var resultat = TransfertCle.Transferer(DossierCle,
            args => TubeService.Transfert(args), DateTime.UtcNow, signer);
        if (resultat is not null) OublierIdParTube();
        return resultat;
    }

    /// <summary>
    /// Enregistre la décision sur une migration ; un fichier inaccessible est ignoré.
    /// </summary>
    internal static void MigrationTranchee(string marque, bool acceptee)
    {
        OublierIdParTube();
        try
        {
            // "migre-u:" désigne un transfert; toute autre marque, la migration du PC.
            if (marque.StartsWith("migre-u:", StringComparison.Ordinal))
                MigrationCle.Trancher(FichierTransfert, null, acceptee, true);
            else
                MigrationCle.Trancher(FichierMigration, CleDuPoste, acceptee,
                    IdentiteSession.ConsoleSysteme);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
    private static void ProtegerUnix(string dossier, string? fichier)
    {
        if (OperatingSystem.IsWindows()) return;
        // Droits du groupe ou des autres retirés : dossier et clé réservés au propriétaire.
        if ((File.GetUnixFileMode(dossier) & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite
                | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherWrite
                | UnixFileMode.OtherExecute)) != 0)
            File.SetUnixFileMode(dossier, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (fichier is not null && (File.GetUnixFileMode(fichier) & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite
                | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherWrite
                | UnixFileMode.OtherExecute)) != 0)
            File.SetUnixFileMode(fichier, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// Texte du changement d'ID de ce PC, null s'il n'y en a pas ou s'il est illisible.
    /// </summary>
    public static string? IdChange()
    {
        try
        {
            if (ParLeTube)
            {
                IdClient(); // remplit aussi _changeParTube
                return _changeParTube;
            }
            return MigrationCle.Changement(FichierMigration) is { } changement
                ? MigrationCle.Texte(changement.Item1, changement.Item2) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Comme <see cref="IdClient"/>, vide en cas d'échec d'accès.
    /// </summary>
    public static string IdClientOuVide()
    {
        try { return IdClient(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or CryptographicException or ArgumentException or InvalidOperationException) { return ""; }
    }

    /// <summary>Par le tube, le service signe avec la clé dont il donne l'ID.</summary>
    public static (string Login, long Date, string Signature) SignerDemandePc(string message)
        => ParLeTube ? TubeService.DemandePc(message)
            : SignerDemandePcIci(message);

    /// <summary>Demande signée avec le code en cours ; par le tube, le service la signe.</summary>
    public static (string Login, DemandeTelegram.Demande Demande, string Signature)
        SignerDemandeTelegram(string message, string? code, DateTime expire)
    {
        if (ParLeTube) return TubeService.DemandeTelegramService(message);
        return SignerDemandeTelegramIci(IdClient(),
            code ?? throw new InvalidOperationException("pas de code pour le moment"),
            expire, message);
    }

    internal static (string Login, DemandeTelegram.Demande Demande, string Signature)
        SignerDemandeTelegramIci(string id, string code, DateTime expire, string message)
    {
        using var cle = CleClient();
        return DemandeTelegram.Signer(cle, id, code, expire, message);
    }

    internal static (string Login, long Date, string Signature) SignerDemandePcIci(string message)
    {
        var date = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var cle = CleClient();
        return (Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo()), date,
            Convert.ToBase64String(cle.SignData(ModeConcentrateur.DonneesDemandePc(date, message),
                HashAlgorithmName.SHA256)));
    }

    /// <summary>Code d'accès accepté : reçu daté, signé par la clé du PC.</summary>
    public static Reponse RecuCodeAccepte()
    {
        var date = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        try
        {
            using var cle = CleClient();
            var id = AssistancePonctuelle.IdDe(cle.ExportSubjectPublicKeyInfo());
            return new Reponse
            {
                Ok = true,
                SortieStandard = date.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Contenu = Convert.ToBase64String(cle.SignData(
                    ModeConcentrateur.DonneesCodeAccepte(id, date), HashAlgorithmName.SHA256)),
            };
        }
        // Clé inaccessible : accord sans reçu.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or CryptographicException) { return new Reponse { Ok = true }; }
    }

    internal static void OublierIdParTube()
    {
        Volatile.Write(ref _idParTube, null);
        Volatile.Write(ref _changeParTube, null);
    }

    /// <summary>Tests : l'ID lu par le tube et gardé en cache.</summary>
    internal static string? IdParTubeGarde
    {
        get => Volatile.Read(ref _idParTube);
        set => Volatile.Write(ref _idParTube, value);
    }
    private static string? _idParTube;
    private static string? _changeParTube;

    public static string IdClient()
    {
        if (ParLeTube)
        {
            var garde = _idParTube;
            if (garde is not null) return garde;
            var (id, change) = TubeService.IdEtChangement();
            _changeParTube = change;
            return _idParTube = id;
        }
        using var cle = CleClient();
        return AssistancePonctuelle.IdDe(cle.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// Vérifie une signature ECDSA P-256 (SHA256) ; clé ou signature absente ou illisible : faux.
    /// </summary>
    private static bool SignatureValide(string clePublique, byte[] donnees, string signature)
    {
        if (string.IsNullOrEmpty(clePublique) || string.IsNullOrEmpty(signature)) return false;
        try
        {
            using var clePc = ECDsa.Create();
            ClePc.ImporterCanonique(clePc, Convert.FromBase64String(clePublique));
            return clePc.VerifyData(donnees, Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Clés directionnelles HKDF-SHA256, sel = SHA256 des deux clés ECDH.</summary>
    private static (byte[] Emission, byte[] Reception) Cles(
        byte[] secret, byte[] ephT, byte[] ephC, bool technicien)
    {
        var salt = SHA256.HashData([.. ephT, .. ephC]);
        var techVersClient = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt,
            "technicien vers client"u8.ToArray());
        var clientVersTech = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt,
            "client vers technicien"u8.ToArray());
        return technicien ? (techVersClient, clientVersTech) : (clientVersTech, techVersClient);
    }
}
