using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace ElneRel.Relais;

/// <summary>
/// Établissement de la session P2P entre le technicien et le relais.
///   1. chaque extrémité ouvre un port UDP (IPv6 double pile de préférence) et questionne
///      des serveurs STUN pour connaître son adresse vue d'Internet ;
///   2. le technicien transmet ses candidats sur le canal chiffré ordinaire (opération « p2p »),
///      le relais répond avec les siens ;
///   3. chaque extrémité arrose les candidats reçus de messages BON (UDP brut) toutes les
///      50 ms ; la première à recevoir un BON ou une ARRIVÉE confirme par ARRIVÉE.
/// Secours : le relais UDP du serveur, inscrit avec le billet de la session.
/// </summary>
public static class EtablissementP2P
{
    /// <summary>Liaison P2P du technicien de la session ouverte par CE processus, par port ou client.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, LienP2P> Liens = new();

    /// <summary>
    /// Serveurs STUN : deux serveurs distincts permettent de repérer un NAT qui attribue
    /// des ports successifs (ports prédits à partir de l'écart observé).
    /// </summary>
    private static readonly string[] ServeursStun = ["stun.l.google.com:19302", "stun.cloudflare.com:3478"];

    /// <summary>
    /// Diagnostic (ELNEREL_P2P_RELAIS_SEUL=1) : aucun candidat direct, tout passe par le relais UDP.
    /// </summary>
    private static readonly bool RelaisSeul = Environment.GetEnvironmentVariable("ELNEREL_P2P_RELAIS_SEUL") == "1";

    /// <summary>
    /// Horodatage des dernières liaisons qui se sont soldées par le relais UDP, par ensemble
    /// d'adresses distantes : pendant une heure, le relais est sollicité sans attente.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> DirectEnEchec = new();

    /// <summary>Empreinte d'un ensemble d'adresses distantes.</summary>
    internal static string CleDistants(IEnumerable<IPEndPoint> distants) =>
        string.Join(",", distants.Select(d => d.Address.ToString()).Distinct().Order(StringComparer.Ordinal));

    internal static bool DirectEchoueRecemment(string cle) =>
        DirectEnEchec.TryGetValue(cle, out long depuis) && Environment.TickCount64 - depuis < 3_600_000;

    internal static void NoterVoie(string cle, bool parRelais)
    {
        if (parRelais) DirectEnEchec[cle] = Environment.TickCount64;
        else DirectEnEchec.TryRemove(cle, out _);
    }

    private const int PortsPredits = 6;

    /// <summary>Ouvre le port UDP et rassemble les candidats (adresses vues par STUN, ports prédits, adresses locales).</summary>
    public static async Task<(UdpClient Udp, List<IPEndPoint> Candidats)> PreparerAsync()
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetworkV6);
            udp.Client.DualMode = true;
            udp.Client.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
        }
        catch (SocketException)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        }
        // SIO_UDP_CONNRESET désactivé : un ICMP « port injoignable » ne doit pas casser la réception.
        if (OperatingSystem.IsWindows()) udp.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null);
        int port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var candidats = new List<IPEndPoint>();
        var vues = new List<IPEndPoint>();
        foreach (string serveur in ServeursStun)
        {
            IPEndPoint? vue = await StunAsync(udp, serveur);
            if (vue is not null) vues.Add(vue);
        }
        candidats.AddRange(vues.Distinct());
        if (vues.Count == 2)
        {
            IPEndPoint premiere = vues[0], seconde = vues[1];
            if (premiere.Address.Equals(seconde.Address) && premiere.Port != seconde.Port)
            {
                int ecart = seconde.Port - premiere.Port;
                for (int i = 1; i <= PortsPredits; i++)
                {
                    int predit = seconde.Port + i * ecart;
                    if (predit > 0 && predit < 65536) candidats.Add(new IPEndPoint(seconde.Address, predit));
                }
            }
        }
        bool ipv6 = udp.Client.AddressFamily == AddressFamily.InterNetworkV6;
        foreach (NetworkInterface carte in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (carte.OperationalStatus != OperationalStatus.Up || carte.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (UnicastIPAddressInformation adresse in carte.GetIPProperties().UnicastAddresses)
            {
                if (adresse.Address.AddressFamily == AddressFamily.InterNetwork
                    || ipv6 && adresse.Address.AddressFamily == AddressFamily.InterNetworkV6 && IPv6Publique(adresse.Address))
                    candidats.Add(new IPEndPoint(adresse.Address, port));
            }
        }
        return (udp, candidats);
    }

    /// <summary>Adresse IPv6 unicast globale (2000::/3), hors Teredo.</summary>
    private static bool IPv6Publique(IPAddress adresse) =>
        (adresse.GetAddressBytes()[0] & 0xE0) == 0x20 && !adresse.IsIPv6Teredo;

    public static string Ecrire(IEnumerable<IPEndPoint> candidats) => string.Join(";", candidats);

    public static List<IPEndPoint> Lire(string? texte) => (texte ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(t => IPEndPoint.TryParse(t, out IPEndPoint? d) ? d : null).OfType<IPEndPoint>().ToList();

    /// <summary>Requête STUN « Binding » : adresse vue d'Internet (XOR-MAPPED-ADDRESS, IPv4), ou null.</summary>
    private static async Task<IPEndPoint?> StunAsync(UdpClient udp, string serveur)
    {
        byte[] transaction = RandomNumberGenerator.GetBytes(12);
        byte[] requete = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(requete, 1);
        BinaryPrimitives.WriteUInt32BigEndian(requete.AsSpan(4), 0x2112A442);
        transaction.CopyTo(requete, 8);
        try
        {
            string[] morceaux = serveur.Split(':');
            var cible = new IPEndPoint(
                (await Dns.GetHostAddressesAsync(morceaux[0])).First(a => a.AddressFamily == AddressFamily.InterNetwork),
                int.Parse(morceaux[1]));
            await udp.SendAsync(requete, cible);
            using var delai = new CancellationTokenSource(1500);
            while (true)
            {
                byte[] reponse = (await udp.ReceiveAsync(delai.Token)).Buffer;
                if (reponse.Length < 20 || !reponse.AsSpan(8, 12).SequenceEqual(transaction)) continue;
                int k = 20;
                while (k + 4 <= reponse.Length)
                {
                    ushort type = BinaryPrimitives.ReadUInt16BigEndian(reponse.AsSpan(k));
                    int longueur = BinaryPrimitives.ReadUInt16BigEndian(reponse.AsSpan(k + 2));
                    if (type == 0x0020 && longueur >= 8 && reponse[k + 5] == 1)
                    {
                        int portVu = BinaryPrimitives.ReadUInt16BigEndian(reponse.AsSpan(k + 6)) ^ 0x2112;
                        byte[] adresse = new byte[4];
                        for (int o = 0; o < 4; o++) adresse[o] = (byte)(reponse[k + 8 + o] ^ requete[4 + o]);
                        return new IPEndPoint(new IPAddress(adresse), portVu);
                    }
                    k += 4 + (longueur + 3) / 4 * 4;
                }
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>Liaison P2P vivante enregistrée sous la clé.</summary>
    public static LienP2P? Lien(string cle) => Liens.TryGetValue(cle, out LienP2P? lien) && lien.Vivant ? lien : null;

    public static async Task<bool> EtablirAsync(string hote, int port, CancellationToken jeton, string? client = null)
    {
        string cle = Cle(port, client);
        if (Lien(cle) is not null) return true;
        uint session = BinaryPrimitives.ReadUInt32BigEndian(RandomNumberGenerator.GetBytes(4)) | 1;
        (UdpClient udp, List<IPEndPoint> candidats) = await PreparerAsync();
        try
        {
            Relais? relais = await ConnexionTechnicien.RelaisAsync(client, session, jeton);
            LiaisonConsole liaison = await LiaisonConsole.OuvrirAsync(hote, port, jeton, 12, false, client, null);
            try
            {
                Reponse reponse = await liaison.EchangerAsync(new Requete
                {
                    Op = "p2p", Texte = Ecrire(candidats),
                    Arguments = session.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Relais = relais?.Ecrire(),
                }, jeton);
                if (!reponse.Ok)
                {
                    udp.Dispose();
                    Signaler(client, "serveur");
                    return false;
                }
                LienP2P? lien = await PercerAsync(udp, session, Lire(reponse.SortieStandard), technicien: true,
                    delai: TimeSpan.FromSeconds(6), relais: relais);
                if (lien is null)
                {
                    Signaler(client, "serveur");
                    return false;
                }
                Liens[cle] = lien;
                Signaler(client, relais is not null && await EstLeRelaisAsync(lien.Distant, relais) ? "relais-udp" : "direct");
                return true;
            }
            finally { await liaison.DisposeAsync(); }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            udp.Dispose();
            Signaler(client, "serveur");
            return false;
        }
    }

    private static void Signaler(string? client, string mode)
    {
        if (client is not null) _ = ConnexionTechnicien.SignalerLiaisonAsync(mode, CancellationToken.None);
    }

    public static string Cle(int port, string? client) =>
        client ?? port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Côté relais : accepte la demande « p2p » du technicien, répond avec ses candidats et
    /// perce en arrière-plan ; chaque canal entrant de la liaison est servi comme un flux.
    /// </summary>
    public static async Task<Reponse> AccepterAsync(Requete r, Func<Stream, Task> servir, Action<string> informer,
        (string Session, CancellationToken Jeton)? limite = null)
    {
        if (!uint.TryParse(r.Arguments, out uint session)) return Reponse.Echec("session p2p invalide");
        if (limite is { } verif && verif.Jeton.IsCancellationRequested)
            return Reponse.Echec("session limitée terminée (8 h sans activité) : se reconnecter");
        (UdpClient udp, List<IPEndPoint> candidats) = await PreparerAsync();
        List<IPEndPoint> distants = Lire(r.Texte);
        _ = Task.Run(async () =>
        {
            LienP2P? lien = await PercerAsync(udp, session, distants, technicien: false,
                delai: TimeSpan.FromSeconds(8), relais: Relais.Lire(r.Relais));
            if (lien is null) return;
            using IDisposable? garde = limite is { } l ? GardienLimite.Courant?.LienDirect(l.Session) : null;
            using CancellationTokenRegistration coupure = limite is { } f
                ? f.Jeton.Register(() => { _ = lien.DisposeAsync().AsTask(); })
                : default;
            informer($"liaison directe (P2P) avec le technicien ({lien.Distant})");
            try
            {
                await foreach (FluxP2P canal in lien.CanauxEntrantsAsync(CancellationToken.None))
                    _ = Task.Run(() => servir(canal));
            }
            catch (Exception) { }
            informer("liaison directe terminee");
        });
        return new Reponse { Ok = true, SortieStandard = Ecrire(candidats) };
    }

    /// <param name="delai">Attente maximale pour la paire technicien↔relais.</param>
    /// <returns>Lien établi, ou null (le port UDP est alors libéré).</returns>
    public static async Task<LienP2P?> PercerAsync(
        UdpClient udp, uint session, List<IPEndPoint> distants, bool technicien, TimeSpan delai, Relais? relais = null)
    {
        byte[] bonjour = new byte[17];
        bonjour[0] = 5; // BON
        BinaryPrimitives.WriteUInt32BigEndian(bonjour.AsSpan(1), session);
        // Inscription au relais UDP du serveur (opcode 8) : session et billet de la commande chiffrée.
        IPEndPoint? parRelais = null;
        byte[] inscription = [];
        if (relais is not null)
        {
            try
            {
                IPAddress relaiIp = (await Dns.GetHostAddressesAsync(relais.Hote)).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                parRelais = new IPEndPoint(udp.Client.AddressFamily == AddressFamily.InterNetworkV6 ? relaiIp.MapToIPv6() : relaiIp, relais.Port);
                inscription = [8, .. bonjour.AsSpan(1, 4), .. relais.Billet];
            }
            catch (Exception ex) when (ex is SocketException or InvalidOperationException) { }
        }
        if (RelaisSeul && parRelais is not null) distants = [];
        // Voie récemment retombée sur le relais : pas d'attente avant de le solliciter.
        string cleVoie = CleDistants(distants);
        long attenteRelais = DirectEchoueRecemment(cleVoie) ? 0 : 1200;
        using var fin = new CancellationTokenSource(delai);
        long debut = Environment.TickCount64;
        var arrosage = Task.Run(async () =>
        {
            long prochaineInscription = 0;
            while (!fin.IsCancellationRequested)
            {
                foreach (IPEndPoint d in distants)
                {
                    try { await udp.SendAsync(bonjour, d); } catch (SocketException) { }
                }
                if (parRelais is not null && (RelaisSeul || Environment.TickCount64 - debut > attenteRelais))
                {
                    try
                    {
                        if (Environment.TickCount64 >= prochaineInscription)
                        {
                            await udp.SendAsync(inscription, parRelais);
                            prochaineInscription = Environment.TickCount64 + 500;
                        }
                        await udp.SendAsync(bonjour, parRelais);
                    }
                    catch (SocketException) { }
                }
                try { await Task.Delay(TimeSpan.FromMilliseconds(50), fin.Token); } catch (OperationCanceledException) { }
            }
        });
        try
        {
            while (true)
            {
                UdpReceiveResult recu = await udp.ReceiveAsync(fin.Token);
                byte[] message = recu.Buffer;
                // BON (5) ou ARRIVÉE (6) de la même session : le chemin passe.
                if (message.Length >= 17 && message[0] is 5 or 6
                    && BinaryPrimitives.ReadUInt32BigEndian(message.AsSpan(1)) == session)
                {
                    fin.Cancel();
                    await arrosage;
                    bonjour[0] = 6; // ARRIVÉE
                    for (int i = 0; i < 3; i++)
                        await udp.SendAsync(bonjour, recu.RemoteEndPoint);
                    NoterVoie(cleVoie, parRelais is not null && recu.RemoteEndPoint.Equals(parRelais));
                    return new LienP2P(udp, session, recu.RemoteEndPoint, technicien);
                }
            }
        }
        catch (OperationCanceledException)
        {
            await arrosage;
            udp.Dispose();
            return null;
        }
    }

    /// <summary>Relais UDP du serveur : adresse et billet de la session.</summary>
    public sealed record Relais(string Hote, int Port, byte[] Billet)
    {
        /// <summary>Forme texte « hôte:port|billet en base 64 ».</summary>
        public string Ecrire() => $"{Hote}:{Port}|{Convert.ToBase64String(Billet)}";

        public static Relais? Lire(string? texte)
        {
            string[]? morceaux = texte?.Split('|');
            if (morceaux is not { Length: 2 }) return null;
            string adresse = morceaux[0], billet = morceaux[1];
            int deuxPoints = adresse.LastIndexOf(':');
            if (deuxPoints < 1 || !int.TryParse(adresse.Substring(deuxPoints + 1), out int port)) return null;
            try { return new Relais(adresse.Substring(0, deuxPoints), port, Convert.FromBase64String(billet)); }
            catch (FormatException) { return null; }
        }
    }

    private static async Task<bool> EstLeRelaisAsync(IPEndPoint distant, Relais relais)
    {
        IPAddress adresse = distant.Address.IsIPv4MappedToIPv6 ? distant.Address.MapToIPv4() : distant.Address;
        try { return distant.Port == relais.Port && (await Dns.GetHostAddressesAsync(relais.Hote)).Contains(adresse); }
        catch (SocketException) { return false; }
    }
}
