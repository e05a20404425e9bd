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

    /// <summary>La session retenue sur ce poste : le login du technicien, son jeton, et si c'est
    /// une session limitée au support par ID et code (connexion sans code d'authentification).</summary>
    private sealed record Session(string Technicien, string Jeton, bool Limitee = false);

    /// <summary>Le fichier de la session retenue, à côté des réglages.</summary>
    private static string FichierSession => Path.Combine(DossierDonnees, "session-technicien.json");

    /// <summary>La clé de la machine du technicien, déposée à la connexion.</summary>
    private static string FichierCleMachine => Path.Combine(DossierDonnees, "cle-machine.pem");

    /// <summary>Vrai quand ce poste a des réglages de serveur.</summary>
    public static bool Configuree => ReglagesSupport.Lire() is { Adresse.Length: > 0 };

    /// <summary>Le port du concentrateur, d'après les réglages.</summary>
    public static int Port => ReglagesSupport.Lire() is { Adresse.Length: > 0 } r
        ? Contexte.SeparerHotePort(r.Adresse, PortParDefaut).Port : PortParDefaut;

    /// <summary>Le login du technicien de la session retenue ; null sans session.</summary>
    public static string? Technicien => LireSession()?.Technicien;

    /// <summary>Vrai quand la session retenue est limitée au support par ID et code.</summary>
    public static bool SessionLimiteeActive => LireSession()?.Limitee == true;

    /// <summary>L'empreinte de la session retenue (SHA-256 de son jeton) ; vide sans session.</summary>
    public static string EmpreinteSession => LireSession() is { } s
        ? Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s.Jeton))) : "";

    /// <summary>Pourquoi la dernière session a pris fin (refusée par le serveur : expirée).</summary>
    public static RegleReprise.FinSession FinSession { get; private set; }

    private static Session? LireSession()
    {
        try { return JsonSerializer.Deserialize<Session>(File.ReadAllText(FichierSession)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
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
