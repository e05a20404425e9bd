using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ElneRel.Relais;

/// <summary>
/// Mise en enveloppe TLS d'une liaison et annonce du service relaye.
/// La verification du serveur se fait par epinglage d'empreinte transmis hors bande (--empreinte).
/// </summary>
public static partial class Tunnel
{
    public static X509Certificate2? ObtenirCertificat(string chemin, string motDePasse, Action<string> trace)
    {
        if (File.Exists(chemin))
        {
            var c = X509CertificateLoader.LoadPkcs12FromFile(chemin, motDePasse, X509KeyStorageFlags.Exportable);
            trace($"certificat charge : {chemin}");
            return c;
        }

        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=elnerel-relais", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllBytes(chemin, cert.Export(X509ContentType.Pfx, motDePasse));
        trace($"certificat cree : {chemin}");
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx, motDePasse), motDePasse, X509KeyStorageFlags.Exportable);
    }

    public static string Empreinte(X509Certificate certificat)
        => Convert.ToHexString(SHA256.HashData(certificat.Export(X509ContentType.Cert)));

    /// <summary>Certificat du serveur, retenu a la premiere verification reussie.</summary>
    public static X509Certificate2? CertificatServeur { get; private set; }

    /// <summary>Retient le certificat, sauf si un certificat est deja en place.</summary>
    internal static void NoterCertificatServeur(X509Certificate2 certificat)
    {
        if (CertificatServeur is null)
        {
            CertificatServeur = certificat;
        }
    }

    /// <summary>Serveur cote concentrateur : la liaison est chiffree des l'ouverture.
    /// Sans certificat fourni, le flux brut est renvoye.</summary>
    public static async Task<Stream> AccepterAsync(Socket socket, X509Certificate2? certificat, CancellationToken jeton)
    {
        var brut = new NetworkStream(socket, ownsSocket: false);
        if (certificat is null)
        {
            return brut;
        }
        var ssl = new SslStream(brut, false);
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = certificat,
            ClientCertificateRequired = false,
            EnabledSslProtocols = SslProtocols.Tls13 | SslProtocols.Tls12,
        }, jeton).ConfigureAwait(false);
        return ssl;
    }

    /// <summary>Levee quand le serveur ne connait pas l'annonce signee.</summary>
    public sealed class ServeurAncienException()
        : IOException("le serveur ne connait pas l'annonce signee (version ancienne)");

    /// <summary>Levee quand une cle attendue a ete fournie mais que le serveur en
    /// presente une autre. Type a part : un certificat change est une migration (on
    /// demande a memoriser la nouvelle cle), jamais un aleas de connexion a vaincre a force de relances.</summary>
    public sealed class EmpreinteRefuseeException(string message, string empreinte, Exception interne)
        : AuthenticationException(message, interne)
    {
        public string Empreinte { get; } = empreinte;
    }

    /// <summary>Client cote concentrateur : SNI sur le domaine du serveur,
    /// empreinte du certificat comparee a celle attendue (--empreinte), trace de ce qui est presente.</summary>
    public static async Task<Stream> ConnecterAsync(Socket socket, string? hote, bool tls, string? empreinteAttendue, Action<string> trace, CancellationToken jeton, bool canalObligatoire = false)
    {
        var brut = new NetworkStream(socket, ownsSocket: false);
        if (!tls)
        {
            return brut;
        }
        var ssl = new SslStream(brut, false);

        // Etat d'authentification propre a cette demarche : ils ne quittent pas la
        // methode, pour que deux demarches ne se lisent pas l'une l'autre.
        string? intercepteur = null;
        (string description, string cle)? refus = null;
        // Hote auquel on parle vraiment : SNI et trace. En Ip, c'est l'adresse.
        hote = Contexte.NomOuAdresse(hote, (socket.RemoteEndPoint as IPEndPoint)?.Address.ToString());
        var port = (socket.RemoteEndPoint as IPEndPoint)?.Port ?? 0;
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = hote,
                EnabledSslProtocols = SslProtocols.Tls13 | SslProtocols.Tls12,
                RemoteCertificateValidationCallback = (_, certificat, _, _) =>
                {
                    if (certificat is null)
                    {
                        trace("le concentrateur n'a presente aucun certificat");
                        return false;
                    }
                    var empreinte = Tunnel.Empreinte(certificat);
                    if (string.IsNullOrWhiteSpace(empreinteAttendue))
                    {
                        trace("aucune empreinte attendue n'a ete fournie. Empreinte presentee :");
                        trace("   " + empreinte);
                        trace("relancer avec --empreinte suivie de cette valeur si elle est bien celle du concentrateur");
                        return false;
                    }
                    var correspond = CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(empreinte),
                        Encoding.ASCII.GetBytes(empreinteAttendue.Replace(":", "").Trim().ToUpperInvariant()));
                    if (!correspond && canalObligatoire)
                    {
                        // Canal obligatoire : l'interception est decrite et nommee,
                        // puis la liaison est refusee.
                        intercepteur = DecrireRefus(certificat, hote, port);
                        Intercepteur = NomIntercepteur(certificat);
                        trace($"empreinte refusee. Presentee {empreinte}, attendue {empreinteAttendue}");
                        trace(intercepteur);
                        return false;
                    }
                    if (!correspond)
                    {
                        refus = (DecrireRefus(certificat, hote, port), empreinte);
                        trace($"empreinte refusee. Presentee {empreinte}, attendue {empreinteAttendue}");
                        trace(refus.Value.description);
                        ViaCanal = true;
                    }
                    else
                    {
                        OublierRefus();
                        // Certificat connu : garde comme certificat du serveur.
                        CertificatServeur ??= new X509Certificate2(certificat);
                    }
                    return correspond;
                },
            }, jeton).ConfigureAwait(false);
        }
        catch (AuthenticationException e) when (refus is { } r)
        {
            // La levée porte l'empreinte presentee, pour que l'appelant la memorise d'un clic.
            throw new EmpreinteRefuseeException(r.description, r.cle, e);
        }
        return ssl;
    }

    // Levée par Tunnel.ConnecterAsync.
    public static bool ViaCanal { get; set; }
    // Levée par Tunnel.ConnecterAsync.
    public static string? Intercepteur { get; private set; }

    /// <summary>Voie utilisee pour atteindre le serveur.</summary>
    public enum Voies
    {
        /// <summary>Domaine, par DNS.</summary>
        Domaine,
        /// <summary>Adresse IP du serveur, fournie par l'operateur.</summary>
        Ip,
        /// <summary>WebSocket sous TLS, certificat epingle sur l'empreinte.</summary>
        WebSocket,
        /// <summary>Repli WebSocket sur l'hote de secours.</summary>
        WebSocketSecours,
        /// <summary>WebSocket vers l'adresse IP du serveur.</summary>
        WebSocketIp,
    }

    /// <summary>La voie en cours.</summary>
    public static Voies Voie { get; set; } = Voies.Domaine;

    /// <summary>True pour un transport WebSocket (voies principale et de secours). False
    /// pour le TCP nu (Domaine / Ip conventionnels).</summary>
    public static bool ViaWebSocket => Voie switch
    {
        Voies.WebSocket or Voies.WebSocketSecours or Voies.WebSocketIp => true,
        _ => false,
    };

    private static int _echecsVoie;

    private static int _interceptionDite;

    /// <summary>Premier chemin tente quand l'operateur a fourni une IP.</summary>
    public static string? IpServeur { get; set; }

    /// <summary>A appeler quand l'annonce aboutit : la voie marche.</summary>
    public static void VoieReussie()
        => Interlocked.Exchange(ref _echecsVoie, 0);

    /// <summary>Comptabilise un echec et passe a la voie suivante apres trois echecs de suite.</summary>
    public static bool VoieEchouee()
    {
        if (Interlocked.Increment(ref _echecsVoie) < 3)
        {
            return false;
        }
        Interlocked.Exchange(ref _echecsVoie, 0);
        Voie = Suivante(Voie, IpServeur is not null);
        return true;
    }

    /// <summary>Ouvre le chemin entier d'une voie : le transport (direct ou WebSocket) puis le TLS.
    /// Renvoie aussi la socket (null en WebSocket) et l'adresse vue.</summary>
    public static async Task<(Socket? Socket, Stream Flux, string? VueAdresse)> OuvrirVoieAsync(
        Voies voie, string? hote, int port, bool tls, string? empreinte, Action<string> trace, CancellationToken jeton)
    {
        // Les voies WebSocket et Ip ne sont prises qu'avec une empreinte epinglee.
        var wsEpingle = tls && !string.IsNullOrWhiteSpace(empreinte);

        // WebSocket vers l'hote normal.
        if (wsEpingle && voie == Voies.WebSocket)
        {
            var flux = await EntreeWebSocket.ConnecterAsync(hote!, empreinte!, trace, jeton).ConfigureAwait(false);
            return (null, flux, null);
        }

        // WebSocket vers l'hote de secours, meme empreinte.
        if (wsEpingle && voie == Voies.WebSocketSecours)
        {
            var flux = await EntreeWebSocket.ConnecterAsync(HoteSecours, empreinte!, trace, jeton).ConfigureAwait(false);
            return (null, flux, null);
        }

        // WebSocket vers l'adresse IP du serveur.
        if (wsEpingle && voie == Voies.WebSocketIp && IpServeur is { } ipWsNette)
        {
            var flux = await EntreeWebSocket.ConnecterAsync(HoteIp(ipWsNette), empreinte!, trace, jeton).ConfigureAwait(false);
            return (null, flux, ipWsNette);
        }

        var socket = Contexte.ConnexionTcp();
        try
        {
            if (wsEpingle && voie == Voies.Ip && IpServeur is { } ip)
            {
                await socket.ConnectAsync(IPAddress.Parse(ip), port, jeton).ConfigureAwait(false);
                var flux = await ConnecterAsync(socket, ip, tls, empreinte, trace, jeton, canalObligatoire: true).ConfigureAwait(false);
                return (socket, flux, ip);
            }
            // Sinon, laisser la connexion resoudre le nom du domaine.
            await socket.ConnectAsync(hote!, port, jeton).ConfigureAwait(false);
            var vue = (socket.RemoteEndPoint as IPEndPoint)?.Address;
            var vuLa = vue is null ? null : (vue.IsIPv4MappedToIPv6 ? vue.MapToIPv4() : vue).ToString();
            var flux2 = await ConnecterAsync(socket, hote, tls, empreinte, trace, jeton).ConfigureAwait(false);
            return (socket, flux2, vuLa);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Voie necessaire apres un refus, sachant si l'adresse du serveur est connue.</summary>
    internal static Voies Suivante(Voies voie, bool ipConnue) => voie switch
    {
        // Le domaine refuse : l'adresse si elle est connue, sinon le WebSocket.
        Voies.Domaine => ipConnue ? Voies.Ip : Voies.WebSocket,
        // TCP en ligne droite vers l'adresse refusee : la voie passe alors par WebSocket.
        Voies.Ip => Voies.WebSocket,
        Voies.WebSocket => Voies.WebSocketSecours, // hote de secours en WebSocket, meme empreinte de certificat
        // Hote de secours refuse : WebSocket a l'IP si elle est connue.
        Voies.WebSocketSecours => ipConnue ? Voies.WebSocketIp : Voies.Domaine,
        // L'adresse refusee aussi : on retombe sur le nom du serveur.
        _ => Voies.Domaine,
    };
    /// <summary>IPv6 entre crochets pour composer une URL ; IPv4 inchangee.</summary>
    internal static string HoteIp(string ip) => ip.Contains(':') ? $"[{ip}]" : ip;

    /// <summary>Décrit un refus de connexion : un antivirus ou un pare-feu qui inspecte le
    /// HTTPS presente son propre certificat. Pour un certificat autosigné (Sujet = Issuer),
    /// le sujet est cité ; sinon, l'émetteur donne le nom de l'intercepteur.</summary>
    internal static string DecrireRefus(X509Certificate certificat, string? hote, int port)
    {
        using X509Certificate2 cert = new(certificat);
        var sujet = Nom(cert, emetteur: false);
        var emetteur = Nom(cert, emetteur: true);
        var cible = port > 0 ? $"{hote}:{port}" : hote;
        var exe = Path.GetFileName(Environment.ProcessPath) ?? "ElneRel";
        var detail = $"émetteur \"{cert.Issuer}\", série {cert.SerialNumber}, valable du {cert.NotBefore:dd/MM/yyyy} au {cert.NotAfter:dd/MM/yyyy}";

        return cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData)
            ? $"Certificat \"{sujet}\" présenté par {cible}, mais pas celui du serveur (autre clé ; {detail}) : " +
              $"un pare-feu qui inspecte le SSL (FortiGate, Sophos, Palo Alto...) recopie le nom du serveur, ou le serveur a changé ; " +
              $"exclure {cible} / {exe} de l'inspection SSL"
            : $"Connexion interceptée par \"{emetteur}\" (antivirus ou pare-feu ; {detail}) : " +
              $"ajouter {cible} / {exe} aux exclusions de l'analyse HTTPS";
    }

    /// <summary>Nom de l'intercepteur, pour le bandeau.</summary>
    internal static string NomIntercepteur(X509Certificate certificat)
    {
        using X509Certificate2 cert = new(certificat);
        var emetteur = Nom(cert, emetteur: true);
        return cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData)
            ? $"pare-feu qui recopie \"{emetteur}\" (série {cert.SerialNumber})"
            : emetteur;
    }

    private static string Nom(X509Certificate2 c, bool emetteur)
    {
        var n = c.GetNameInfo(X509NameType.SimpleName, emetteur);
        return n.Length > 0 ? n : emetteur ? c.Issuer : c.Subject;
    }

    private static readonly Lock VerrouRefus = new();
    private static string? _empreinteRefusee;
    private static int _refusDeSuite;
    private static long _pauseJusqua;

    /// <summary>Durée du refus et nouvelle pause. Calculé sous verrou.</summary>
    internal static (TimeSpan duree, bool changement) PauseApresRefus(string empreinte, long maintenantMs)
    {
        lock (VerrouRefus)
        {
            if (maintenantMs < _pauseJusqua && empreinte == _empreinteRefusee)
            {
                return (TimeSpan.FromMilliseconds(_pauseJusqua - maintenantMs), false);
            }
            _refusDeSuite = empreinte == _empreinteRefusee ? _refusDeSuite + 1 : 1;
            _empreinteRefusee = empreinte;
            var secondes = _refusDeSuite switch { 1 => 30, 2 => 60, 3 => 120, _ => 300 };
            _pauseJusqua = maintenantMs + secondes * 1000L;
            return (TimeSpan.FromSeconds(secondes), true);
        }
    }

    internal static void OublierRefus()
    {
        lock (VerrouRefus)
        {
            _empreinteRefusee = null;
            _refusDeSuite = 0;
            _pauseJusqua = 0;
        }
    }

    public const string Prefixe = "ELNEREL1";

    public const string PrefixeSigne = "ELNEREL2";

    public const string HoteSecours = "secours.relais.example";

    /// <summary>Scellement HMAC-SHA256 du corps par la cle partagee, en hexadecimal.</summary>
    private static string Sceller(string corps, string cle)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(cle), Encoding.UTF8.GetBytes(corps)));

    /// <summary>Etiquette placee devant le defi et l'annonce dans les octets signes.</summary>
    public static readonly byte[] EtiquetteAnnonce = "ElneRel-Annonce-2"u8.ToArray();

    /// <summary>Annonce lue sur une liaison.</summary>
    public sealed record Annonce(string Site, string Service, bool Udp, string? Id = null, string? Inscription = null, bool Ponctuel = false, string? Cle = null, bool ReglesLimite = false, string? Marque = null)
    {
        public bool Signee => Cle is not null;
    }

    public static async Task AnnoncerAsync(Stream flux, string site, string service, bool udp, string? cle, CancellationToken jeton, string? id = null, string? inscription = null, bool ponctuel = false)
    {
        var type = udp ? "udp" : "tcp";
        var corps = $"{Prefixe} {site} {service} {type}";
        var scellement = cle is null ? "-" : Sceller(corps, cle);
        var segment = id is null ? "" : $" {id} {inscription ?? "-"}{(ponctuel ? " ponctuel" : "")}";
        var octets = Encoding.UTF8.GetBytes($"{corps} {scellement}{segment}\n");
        await flux.WriteAsync(octets, jeton).ConfigureAwait(false);
        await flux.FlushAsync(jeton).ConfigureAwait(false);
    }

    /// <summary>Annonce signee : envoie l'annonce avec la cle publique, signe le defi du
    /// serveur et renvoie l'appartenance acquittee (ou <c>null</c>).</summary>
    public static async Task<string?> AnnoncerSigneAsync(Stream flux, string site, string service, bool udp, ECDsa cle, string? inscription, bool ponctuel, CancellationToken jeton, string? capacites = null, string? marque = null)
    {
        var ligne = $"{PrefixeSigne} {site} {service} {(udp ? "udp" : "tcp")} {Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo())} {inscription ?? "-"} {(ponctuel ? "ponctuel" : "-")}"
            + (capacites is null ? "" : " " + capacites)
            + (capacites is null || marque is null ? "" : " " + marque);
        await flux.WriteAsync(Encoding.UTF8.GetBytes(ligne + "\n"), jeton).ConfigureAwait(false);
        await flux.FlushAsync(jeton).ConfigureAwait(false);

        var defi = await LireLigneAsync(flux, jeton).ConfigureAwait(false);
        if (defi is null)
        {
            throw new ServeurAncienException();
        }
        if (!defi.StartsWith("DEFI ", StringComparison.Ordinal))
        {
            throw new IOException("annonce refusee par le serveur : " + defi);
        }
        var nonce = Convert.FromBase64String(defi[5..]);
        byte[] donnees = [.. EtiquetteAnnonce, .. nonce, .. Encoding.UTF8.GetBytes(ligne)];
        var signature = cle.SignData(donnees, HashAlgorithmName.SHA256);
        await flux.WriteAsync(Encoding.ASCII.GetBytes(Convert.ToBase64String(signature) + "\n"), jeton).ConfigureAwait(false);
        await flux.FlushAsync(jeton).ConfigureAwait(false);

        var reponse = await LireLigneAsync(flux, jeton).ConfigureAwait(false);
        if (reponse is null || (reponse != "OK" && !reponse.StartsWith("OK ", StringComparison.Ordinal)))
        {
            throw new IOException("annonce refusee par le serveur : " + (reponse?.Replace("REFUS ", "") ?? "liaison fermee"));
        }
        return reponse.Length > 3 ? reponse[3..] : null;
    }

    /// <summary>Compose le verdict de migration, suivi de l'appartenance s'il y en a une.</summary>
    public static string VerdictMigration(MigrationsCles.Statut statut, string? appartenance)
        => "MIGRATION:" + statut.ToString().ToLowerInvariant() + (string.IsNullOrEmpty(appartenance) ? "" : " " + appartenance);

    /// <summary>Lit un verdict de migration : statut et appartenance. Hors verdict,
    /// le statut est <c>null</c> et la ligne est rendue telle quelle.</summary>
    public static (string? Statut, string? Appartenance) LireVerdict(string? verdict)
    {
        if (verdict is null || !verdict.StartsWith("MIGRATION:", StringComparison.Ordinal))
        {
            return (null, verdict);
        }
        var espace = verdict.IndexOf(' ');
        return espace < 0
            ? (verdict[10..], null)
            : (verdict[10..espace], verdict[(espace + 1)..]);
    }

    /// <summary>Acquitte l'annonce : <c>OK</c> ou <c>OK &lt;appartenance&gt;</c>.</summary>
    public static async Task RepondreAnnonceAsync(Stream flux, string? refus, CancellationToken jeton, string? appartenance = null)
    {
        string ligne = refus is not null ? "REFUS " + refus.ReplaceLineEndings(" ")
            : appartenance is null ? "OK" : "OK " + appartenance.ReplaceLineEndings(" ");
        await flux.WriteAsync(Encoding.UTF8.GetBytes(ligne + "\n"), jeton).ConfigureAwait(false);
        await flux.FlushAsync(jeton).ConfigureAwait(false);
    }

    // Longueur maximale d'une ligne d'annonce : le lecteur s'arrête à ce plafond.
    public const int LigneMax = 2048;

    internal static async Task<string?> LireLigneAsync(Stream flux, CancellationToken jeton)
    {
        var tampon = new byte[LigneMax];
        var lus = 0;
        while (true)
        {
            if (lus == tampon.Length)
            {
                return null;
            }
            // Octet par octet : l'annonce est la première sur la
            // liaison, le reste doit rester dans le flux pour le pont.
            if (await flux.ReadAsync(tampon.AsMemory(lus, 1), jeton).ConfigureAwait(false) == 0)
            {
                return null;
            }
            if (tampon[lus] == (byte)'\n')
            {
                break;
            }
            lus++;
        }
        return Encoding.UTF8.GetString(tampon, 0, lus).Trim();
    }

    /// <summary>Suite d'une annonce signee : envoie le defi, lit la signature et la verifie avec la cle
    /// publique annoncee. <c>null</c> si la cle ou la signature ne tient pas.</summary>
    private static async Task<Annonce?> LireAnnonceSigneeAsync(Stream flux, string ligne, string[] champs, CancellationToken jeton)
    {
        // Site, service, udp, cle, inscription et ponctuel obligatoires ; capacites et marque facultatives.
        if (champs.Length < 7)
        {
            return null;
        }
        byte[] spki;
        using var cle = ECDsa.Create();
        try
        {
            spki = Convert.FromBase64String(champs[4]);
            ClePc.ImporterCanonique(cle, spki);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
        var nonce = RandomNumberGenerator.GetBytes(32);
        await flux.WriteAsync(Encoding.ASCII.GetBytes("DEFI " + Convert.ToBase64String(nonce) + "\n"), jeton).ConfigureAwait(false);
        await flux.FlushAsync(jeton).ConfigureAwait(false);
        var signature = await LireLigneAsync(flux, jeton).ConfigureAwait(false);
        if (signature is null)
        {
            return null;
        }
        byte[] donnees = [.. EtiquetteAnnonce, .. nonce, .. Encoding.UTF8.GetBytes(ligne)];
        try
        {
            if (!cle.VerifyData(donnees, Convert.FromBase64String(signature), HashAlgorithmName.SHA256))
            {
                return null;
            }
        }
        catch (FormatException)
        {
            return null;
        }
        var capacites = champs.Length > 7 ? champs[7].Split(',') : [];
        return new Annonce(
            champs[1], champs[2], champs[3] == "udp",
            AssistancePonctuelle.IdDe(spki),
            Inscriptions.Normaliser(champs[5]),
            champs[6] == "ponctuel",
            champs[4],
            capacites.Contains(SessionLimitee.Capacite),
            champs.Length > 8 ? champs[8] : null);
    }

    /// <summary>Lit l'annonce et vérifie son scellement. Sans cle attendue, le scellement
    /// n'est pas vérifié.</summary>
    public static async Task<Annonce?> LireAnnonceAsync(Stream flux, string? cle, CancellationToken jeton)
    {
        var ligne = await LireLigneAsync(flux, jeton).ConfigureAwait(false);
        if (ligne is null)
        {
            return null;
        }
        var champs = ligne.Split(' ');
        if (champs[0] == PrefixeSigne)
        {
            return await LireAnnonceSigneeAsync(flux, ligne, champs, jeton).ConfigureAwait(false);
        }
        // Site, service et udp obligatoires ; id et inscription facultatifs.
        if (champs.Length < 5 || champs[0] != Prefixe)
        {
            return null;
        }
        var corps = string.Join(' ', champs[..4]);
        if (cle is not null && !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Sceller(corps, cle)),
                Encoding.ASCII.GetBytes(champs[4])))
        {
            return null;
        }
        return new Annonce(
            champs[1], champs[2], champs[3] == "udp",
            champs.Length > 5 ? AssistancePonctuelle.Normaliser(champs[5]) : null,
            champs.Length > 6 ? Inscriptions.Normaliser(champs[6]) : null,
            champs.Length > 7 && champs[7] == "ponctuel");
    }
}
