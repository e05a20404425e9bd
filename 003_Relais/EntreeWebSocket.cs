using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElneRel.Relais;

// Entrée liaison par une porte web uniquement : le tunnel rejoint le boîtier à l'intérieur d'un websocket
// wss:// sur le port 443. AccepterAsync côté boîtier, ConnecterAsync côté client. Les octets transportés
// sont ceux du canal intérieur — un relais d'entreprise voit du https ordinaire.
public static class EntreeWebSocket
{
    public const string Chemin = "/remote/canal";

    // Ouvre le canal intérieur par wss://<hote>/remote/canal (port 443). Le certificat du boîtier n'est pas
    // une autorité publique → la chaîne est ignorée : la sécurité repose sur le canal intérieur, dont le
    // serveur est vérifié par sa clé, pas sur la chaîne https.
    // Si la liaison est refusée, diagnostic par une requête https sur le même hôte (décodage de la page) ;
    // à défaut, le message d'origine est repris.
    public static async Task<Stream> ConnecterAsync(string hote, string? empreinteAttendue,
        Action<string> trace, CancellationToken jeton)
    {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        // Le proxy système est utilisé, avec les identifiants Windows du poste.
        ws.Options.Proxy = WebRequest.DefaultWebProxy;
        ws.Options.UseDefaultCredentials = true;
        ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
            delai.CancelAfter(TimeSpan.FromSeconds(20));
            await ws.ConnectAsync(new Uri($"wss://{hote}{Chemin}"), delai.Token).ConfigureAwait(false);
        }
        catch (WebSocketException original)
        {
            ws.Dispose();
            var diagnostic = await DiagnostiquerAsync(hote, jeton).ConfigureAwait(false);
            throw new IOException(diagnostic ??
                $"wss://{hote}{Chemin} : {original.Message}", original);
        }
        catch
        {
            ws.Dispose();
            throw;
        }
        var flux = WebSocketStream.Create(ws, WebSocketMessageType.Binary, ownsWebSocket: true);
        // L'identité du serveur (clé de signature) doit correspondre à l'empreinte attendue.
        try
        {
            var (canal, cert) = await CanalInterieur.OuvrirAsync(flux, empreinteAttendue, jeton).ConfigureAwait(false);
            Tunnel.NoterCertificatServeur(cert);
            trace($"liaison par wss://{hote}{Chemin} (port 443) : canal interieur ElneRel, " +
                "serveur verifie par sa cle");
            return canal;
        }
        catch
        {
            await flux.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    // La liaison websocket refusée, une requête https simple sur la même porte peut ramener la page d'un
    // filtre web d'entreprise ; elle est décodée par FiltreWeb. Toute erreur réseau → pas de diagnostic.
    private static async Task<string?> DiagnostiquerAsync(string hote, CancellationToken jeton)
    {
        try
        {
            using var gestion = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
                UseDefaultCredentials = true
            };
            using var http = new HttpClient(gestion) { Timeout = TimeSpan.FromSeconds(10) };
            using var reponse = await http.GetAsync($"https://{hote}{Chemin}", jeton).ConfigureAwait(false);
            var page = await reponse.Content.ReadAsStringAsync(jeton).ConfigureAwait(false);
            return FiltreWeb(page.Length > 65536 ? page[..65536] : page, hote);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            return null;
        }
    }

    // Décode une page de filtrage web d'entreprise (texte) en message clair pour la liaison : éditeur
    // reconnu, catégorie si présente. Null si la page n'est pas celle d'un filtre.
    internal static string? FiltreWeb(string page, string hote)
    {
        var texte = Regex.Replace(WebUtility.HtmlDecode(
                Regex.Replace(page, @"<(script|style)[^>]*>.*?</\1>|<[^>]+>", " ",
                    RegexOptions.Singleline | RegexOptions.IgnoreCase)),
            @"\s+", " ").Trim();
        (string Marque, string Editeur)[] marques =
        [
            ("FortiGuard", "FortiGuard (FortiGate)"), ("Fortinet", "FortiGuard (FortiGate)"),
            ("FortiGate", "FortiGuard (FortiGate)"), ("Sophos", "Sophos"), ("Palo Alto", "Palo Alto"),
            ("PAN-OS", "Palo Alto"), ("Zscaler", "Zscaler"), ("Umbrella", "Cisco Umbrella"),
            ("OpenDNS", "Cisco Umbrella"), ("Barracuda", "Barracuda"), ("WatchGuard", "WatchGuard"),
            ("Stormshield", "Stormshield"), ("Check Point", "Check Point"), ("SonicWall", "SonicWall")
        ];
        var editeur = marques.FirstOrDefault(m => texte.Contains(m.Marque, StringComparison.OrdinalIgnoreCase)).Editeur;
        if (editeur == null && !Regex.IsMatch(texte, @"Web Filter|Web Page Blocked|Access Denied|blocked|bloqu|interdit",
                RegexOptions.IgnoreCase))
            return null;
        // Extraction prudente de la catégorie. On ne prend PAS de "-" comme délimiteur : les catégories
        // Sophos en contiennent légitimement ("News - Information Technology").
        var categorie = Regex.Match(texte,
            @"(?:Category|Catégorie|Categorie)\s*:?\s*(.{3,60}?)\s*(?=\b(?:URL|User|Group|Client|Server|Policy|" +
                @"Reason|To have|Utilisateur|Groupe|Raison)\b|$|\.)",
            RegexOptions.IgnoreCase);
        var precision = (editeur ?? "filtre web") +
            (categorie.Success ? $", catégorie \"{categorie.Groups[1].Value.Trim()}\"" : "");
        string cause = $"site bloqué par le filtre web de l'entreprise ({precision}) : demander à l'administrateur du pare-feu " +
            $"d'autoriser {hote}";
        return editeur != null
            ? cause + $", ou de le faire reclasser chez {editeur}"
            : cause;
    }

    // Côté boîtier : lit la demande http, répond à la montée websocket (RFC 6455) et rend le flux binaire
    // avec l'adresse du client. Derrière un relais interne, l'adresse vient de X-Forwarded-For.
    public static async Task<(Stream, string)> AccepterAsync(Socket socket, CancellationToken jeton)
    {
        var reseau = new NetworkStream(socket, ownsSocket: false);
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(TimeSpan.FromSeconds(10));
        var entetes = await LireEntetesAsync(reseau, delai.Token).ConfigureAwait(false);
        var lignes = entetes.Split("\r\n");
        var demande = lignes[0].Split(' ');
        var champs = lignes.Skip(1)
            .Select(l => l.Split(':', 2))
            .Where(c => c.Length == 2)
            .GroupBy(c => c[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        if (demande.Length < 2 || demande[0] != "GET" || demande[1] != Chemin ||
            !champs.TryGetValue("Upgrade", out var montee) ||
            !montee.Equals("websocket", StringComparison.OrdinalIgnoreCase) ||
            !champs.TryGetValue("Sec-WebSocket-Key", out var cle))
        {
            await reseau.WriteAsync(
                "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), jeton)
                .ConfigureAwait(false);
            throw new IOException("demande websocket invalide : " + lignes[0]);
        }
        var accepte = Convert.ToBase64String(SHA1.HashData(
            Encoding.ASCII.GetBytes(cle + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await reseau.WriteAsync(Encoding.ASCII.GetBytes(
            "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " +
            accepte + "\r\n\r\n"), jeton).ConfigureAwait(false);
        var ws = WebSocket.CreateFromStream(reseau, new WebSocketCreationOptions
        {
            IsServer = true,
            KeepAliveInterval = TimeSpan.FromSeconds(15)
        });
        var adresse = ReserveSessions.AdresseDe(socket);
        if (IPAddress.TryParse(adresse, out var ip) && Interne(ip) &&
            champs.TryGetValue("X-Forwarded-For", out var relayee))
        {
            var premiere = relayee.Split(',')[0].Trim();
            if (premiere.Length > 0 && IPAddress.TryParse(premiere, out _))
                adresse = premiere;
        }
        return (WebSocketStream.Create(ws, WebSocketMessageType.Binary, ownsWebSocket: true), adresse);
    }

    // Boucle locale ou réseau privé IPv4 (10/8, 172.16/12, 192.168/16).
    internal static bool Interne(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip))
            return true;
        if (ip.AddressFamily != AddressFamily.InterNetwork)
            return false;
        var octets = ip.GetAddressBytes();
        return octets[0] == 10
            || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
            || (octets[0] == 192 && octets[1] == 168);
    }

    // Lit octet par octet jusqu'à la ligne vide qui termine les en-têtes (8 Kio au plus).
    private static async Task<string> LireEntetesAsync(Stream flux, CancellationToken jeton)
    {
        var tampon = new byte[8192];
        var lus = 0;
        while (lus < tampon.Length)
        {
            if (await flux.ReadAsync(tampon.AsMemory(lus, 1), jeton).ConfigureAwait(false) == 0)
                throw new IOException("liaison fermee pendant la demande websocket");
            lus++;
            if (lus >= 4 && tampon[lus - 4] == '\r' && tampon[lus - 3] == '\n' &&
                tampon[lus - 2] == '\r' && tampon[lus - 1] == '\n')
                return Encoding.ASCII.GetString(tampon, 0, lus - 4);
        }
        throw new IOException("demande websocket trop longue");
    }
}
