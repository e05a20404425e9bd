using System.Net.Sockets;
using ElneRel.Protocole;

namespace ElneRel.Relais;

/// <summary>Le côté technicien d'une liaison de console : ouverte vers un PC à travers le
/// concentrateur (par la connexion du technicien quand elle est configurée, sinon directement),
/// chiffrée de bout en bout ; puis des requêtes et leurs réponses, avec ou sans flux de données.
/// Les demandes au serveur seul (annuaire, historique, administration) ont leurs méthodes statiques.</summary>
public sealed class LiaisonConsole : ILiaisonFichiers
{
    private Socket _socket;
    private Stream _flux;

    /// <summary>De quoi rouvrir la liaison (hôte, port, PC, usage) quand le PC demande les outils
    /// d'administration ; null pour une liaison qui ne se rouvre pas.</summary>
    private (string Hote, int Port, string Client, string? Usage)? _ouverture;

    /// <summary>Les échanges de cette liaison ne vont pas dans la trace.</summary>
    private readonly bool _silencieux;

    private LiaisonConsole(Socket socket, Stream flux, bool silencieux)
    {
        _socket = socket;
        _flux = flux;
        _silencieux = silencieux;
    }

    /// <summary>Vrai quand l'autre bout a refermé la liaison entre deux échanges : rien à lire et
    /// la fin du flux est arrivée. Elle est alors à rouvrir.</summary>
    public bool Cassee => _socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0;

    /// <summary>Tait la trace pour l'échange en cours (le silence ne dépasse pas la méthode asynchrone qui l'appelle).</summary>
    private void Taire()
    {
        if (_silencieux) TraceSupport.Taire();
    }

    /// <summary>Demandée quand le PC réclame les outils d'administration : le PC et la raison ;
    /// vrai si le technicien les ouvre.</summary>
    public static Func<string, string, Task<bool>>? DemanderElevation { get; set; }

    /// <summary>Ouvre une liaison chiffrée vers <paramref name="client"/>.</summary>
    /// <param name="nConsoles">Les essais de connexion quand le concentrateur referme aussitôt.</param>
    /// <param name="silencieux">Sans trace : les échanges de cette liaison n'y sont pas écrits.</param>
    /// <param name="usage">L'usage dont les octets sont comptés (session limitée), ou aucun.</param>
    public static async Task<LiaisonConsole> OuvrirAsync(string hote, int port, CancellationToken jeton,
        int nConsoles = 12, bool silencieux = false, string? client = null, string? usage = null)
    {
        if (silencieux) TraceSupport.Taire();
        var (socket, brut) = await ConnecterAsync(hote, port, client is not null, nConsoles, jeton).ConfigureAwait(false);
        try
        {
            if (client is not null)
                await RelierAsync(brut, client, jeton).ConfigureAwait(false);
            var flux = await ChiffrementBout.NegocierAsync(brut, jeton, client).ConfigureAwait(false);
            return new LiaisonConsole(socket, usage is null ? flux : ActiviteTechnicien.Compter(flux, usage), silencieux)
            {
                _ouverture = client is null ? null : (hote, port, client, usage),
            };
        }
        catch
        {
            await brut.DisposeAsync().ConfigureAwait(false);
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Comme <see cref="OuvrirAsync"/> vers un PC de l'annuaire, le délai de l'appelant
    /// couvrant l'attente de l'accord de la personne (voir <c>AttenteConnexion</c>).</summary>
    public static Task<LiaisonConsole> ConnecterPourMoiAttendantAccordAsync(string hote, int port, string client, CancellationToken jeton)
        => OuvrirAsync(hote, port, jeton, 1, false, client);

    /// <summary>Demande au concentrateur de relier ce flux au PC <paramref name="client"/> ;
    /// son refus (PC inconnu, hors ligne, sans accès) devient une exception.</summary>
    public static async Task RelierAsync(Stream flux, string client, CancellationToken jeton)
    {
        await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "relier", Texte = client }, jeton).ConfigureAwait(false);
        var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
        if (!reponse.Ok)
            throw new InvalidOperationException(reponse.Erreur ?? $"{client} : liaison refusee par le concentrateur");
    }

    /// <summary>Une requête au serveur ; sa sortie, ou son refus en exception.</summary>
    public static async Task<string> AdministrerAsync(string hote, int port, Requete requete, CancellationToken jeton)
    {
        var reponse = await DemanderAsync(hote, port, requete, jeton).ConfigureAwait(false);
        return reponse.SortieStandard ?? "";
    }

    /// <summary>Les fiches des PC que ce compte voit.</summary>
    public static async Task<List<FicheClient>> AnnuaireAsync(string hote, int port, CancellationToken jeton)
        => (await DemanderAsync(hote, port, new Requete { Op = "annuaire" }, jeton).ConfigureAwait(false)).Fiches ?? [];

    /// <summary>Les dernières lignes de l'historique des interventions.</summary>
    public static Task<string> HistoriqueAsync(string hote, int port, CancellationToken jeton)
        => AdministrerAsync(hote, port, new Requete { Op = "historique" }, jeton);

    /// <summary>Le compte de la session, décrit par le serveur.</summary>
    public static Task<string> MoiAsync(string hote, int port, CancellationToken jeton)
        => AdministrerAsync(hote, port, new Requete { Op = "moi" }, jeton);

    /// <summary>Nomme, range et annote un PC pour toute l'entreprise, ou l'oublie.</summary>
    public static Task<string> ModifierFicheAsync(string hote, int port, string client, string? nom, string? dossier, string? notes,
        bool oublier, CancellationToken jeton)
        => AdministrerAsync(hote, port, new Requete
        {
            Op = oublier ? "oublier" : "fiche", Texte = client, Commande = nom, Dossier = dossier, Arguments = notes,
        }, jeton);

    /// <summary>Nomme et range un PC dans le carnet personnel du technicien seulement
    /// (nom et dossier vides : l'entrée est retirée).</summary>
    public static Task<string> NommerPourMoiAsync(string hote, int port, string client, string? nom, string? dossier, CancellationToken jeton)
        => AdministrerAsync(hote, port, new Requete { Op = "pc-perso", Texte = client, Commande = nom, Dossier = dossier }, jeton);

    /// <summary>Une requête au serveur sur une liaison à elle ; un refus devient une exception.</summary>
    private static async Task<Reponse> DemanderAsync(string hote, int port, Requete requete, CancellationToken jeton)
    {
        var (socket, flux) = await ConnecterAsync(hote, port, true, 3, jeton).ConfigureAwait(false);
        using (socket)
        await using (flux)
        {
            await ConsoleProtocole.EcrireRequeteAsync(flux, requete, jeton).ConfigureAwait(false);
            var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
            if (!reponse.Ok)
                throw new InvalidOperationException(reponse.Erreur ?? $"{requete.Op} refuse par le serveur");
            return reponse;
        }
    }

    /// <summary>Le flux vers le concentrateur : la connexion du technicien quand elle est configurée
    /// et demandée, sinon le port donné.</summary>
    private static async Task<(Socket Socket, Stream Flux)> ConnecterAsync(string hote, int port, bool parTechnicien, int essais, CancellationToken jeton)
    {
        if (parTechnicien && ConnexionTechnicien.Configuree)
            return await ConnexionTechnicien.OuvrirAsync(jeton).ConfigureAwait(false);
        var socket = await ConsoleClient.ConnecterAsync(hote, port, jeton, Math.Max(1, essais)).ConfigureAwait(false);
        return (socket, new NetworkStream(socket, ownsSocket: false));
    }

    /// <summary>Une requête, sa réponse. En session limitée, le refus qui demande le code
    /// d'authentification fait demander les outils d'administration (<see cref="DemanderElevation"/>) ;
    /// ouverts, la liaison est rouverte (le relais y atteste l'octroi) et la requête rejouée une fois.</summary>
    public async Task<Reponse> EchangerAsync(Requete requete, CancellationToken jeton)
    {
        Taire();
        await ConsoleProtocole.EcrireRequeteAsync(_flux, requete, jeton).ConfigureAwait(false);
        var reponse = await ConsoleProtocole.LireReponseAsync(_flux, jeton).ConfigureAwait(false);
        if (reponse.Ok || !SessionLimitee.DemandeCode(reponse.Erreur) || _ouverture is not { } o
            || DemanderElevation is not { } demander || !await demander(o.Client, reponse.Erreur!).ConfigureAwait(false))
            return reponse;
        var neuve = await OuvrirAsync(o.Hote, o.Port, jeton, 3, _silencieux, o.Client, o.Usage).ConfigureAwait(false);
        await _flux.DisposeAsync().ConfigureAwait(false);
        _socket.Dispose();
        (_socket, _flux) = (neuve._socket, neuve._flux);
        Taire();
        await ConsoleProtocole.EcrireRequeteAsync(_flux, requete, jeton).ConfigureAwait(false);
        return await ConsoleProtocole.LireReponseAsync(_flux, jeton).ConfigureAwait(false);
    }

    /// <summary>Un envoi (<c>put</c>) : la requête, l'accord du PC, les données, puis le bilan du PC.
    /// En reprise, l'accord dit ce que le PC tient déjà du fichier : les données partent de là.</summary>
    public async Task<Reponse> EnvoyerAsync(Requete requete, Stream source, CancellationToken jeton)
    {
        Taire();
        // Dans cette même méthode : la trace retient la requête jusqu'au bilan.
        await ConsoleProtocole.EcrireRequeteAsync(_flux, requete, jeton).ConfigureAwait(false);
        var pret = await ConsoleProtocole.LireReponseAsync(_flux, jeton).ConfigureAwait(false);
        if (!pret.Ok || !pret.Pret) return pret.Ok ? Reponse.Echec("la console a refuse l'envoi") : pret;
        if (pret.Taille > 0) source.Seek(pret.Taille, SeekOrigin.Begin);
        await ConsoleProtocole.EnvoyerFluxAsync(_flux, source, jeton).ConfigureAwait(false);
        return await ConsoleProtocole.LireReponseAsync(_flux, jeton).ConfigureAwait(false);
    }

    /// <summary>La requête seule, sans attendre de réponse (flux d'images, annonces).</summary>
    public async Task EnvoyerSeulAsync(Requete requete, CancellationToken jeton)
    {
        Taire();
        await ConsoleProtocole.EcrireRequeteAsync(_flux, requete, jeton).ConfigureAwait(false);
    }

    /// <summary>Une réception (<c>get</c>, <c>ecran</c>, <c>son</c>) : la requête, l'en-tête du PC,
    /// rendu à <paramref name="entete"/> avec la position d'où partent les données, puis les données
    /// recopiées dans <paramref name="destination"/>. Le bilan porte la taille et l'empreinte reçues.</summary>
    public async Task<Reponse> RecevoirAsync(Requete requete, Stream destination, CancellationToken jeton, Action<(Reponse Entete, long Depuis)>? entete = null)
    {
        Taire();
        await ConsoleProtocole.EcrireRequeteAsync(_flux, requete, jeton).ConfigureAwait(false);
        var reponse = await ConsoleProtocole.LireReponseAsync(_flux, jeton).ConfigureAwait(false);
        if (!reponse.Ok) return reponse;
        entete?.Invoke((reponse, ConsoleServeur.Depuis(requete.Decalage, reponse.Taille)));
        return await DonneesAsync(reponse, destination, jeton).ConfigureAwait(false);
    }

    /// <summary>La réponse suivante du PC et, si elle réussit, ses données (un <c>Pong</c> n'en a pas).</summary>
    public async Task<Reponse> RecevoirSeulAsync(Stream destination, CancellationToken jeton)
    {
        Taire();
        var reponse = await ConsoleProtocole.LireReponseAsync(_flux, jeton).ConfigureAwait(false);
        return !reponse.Ok || reponse.Pong ? reponse : await DonneesAsync(reponse, destination, jeton).ConfigureAwait(false);
    }

    /// <summary>Les données qui suivent l'en-tête ; une empreinte annoncée par le PC doit être la leur.</summary>
    private async Task<Reponse> DonneesAsync(Reponse entete, Stream destination, CancellationToken jeton)
    {
        var (taille, sha) = await ConsoleProtocole.RecevoirFluxAsync(_flux, destination, jeton).ConfigureAwait(false);
        return entete.Sha256 is { } attendue && !attendue.Equals(sha, StringComparison.OrdinalIgnoreCase)
            ? Reponse.Echec("empreinte SHA-256 differente de celle du PC : fichier recu faux, il n'est pas garde")
            : entete with { Taille = taille, Sha256 = sha };
    }

    public async ValueTask DisposeAsync()
    {
        await _flux.DisposeAsync().ConfigureAwait(false);
        _socket.Dispose();
    }
}
