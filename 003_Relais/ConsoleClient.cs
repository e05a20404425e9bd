using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ElneRel.Protocole;
using ElneRel.Remote;

namespace ElneRel.Relais;

/// <summary>Le côté technicien de la console : ouvre la session vers le concentrateur,
/// envoie une requête par sous-commande, écrit la réponse.</summary>
public static class ConsoleClient
{
    public static async Task<int> ExecuterAsync(string[] args, CancellationToken jeton)
    {
        var a = new Arguments(args);
        var op = args[0].ToLowerInvariant();
        var json = a.Drapeau("json");
        TraceSupport.Activer("cli");
        TraceSupport.Site(a.Texte("client") ?? a.Texte("hote") ?? "127.0.0.1");

        Socket? socket = null;
        try
        {
            // --client passe par la connexion du technicien quand elle est configurée ;
            // sinon, connexion directe au concentrateur.
            var hote = a.Texte("hote") ?? "127.0.0.1";
            var port = a.Entier("port", 5099);
            Stream brut;
            if (a.Texte("client") is not null && ConnexionTechnicien.Configuree)
                (socket, brut) = await ConnexionTechnicien.OuvrirAsync(jeton);
            else
            {
                socket = await ConnecterAsync(hote, port, jeton);
                brut = new NetworkStream(socket, ownsSocket: false);
            }

            if (a.Texte("client") is { } client)
                await LiaisonConsole.RelierAsync(brut, client, jeton);
            if (a.Texte("client") is { } pc
                && a.Texte("code") is { } code)
                AssistancePonctuelle.Retenir(pc, code);
            Stream flux = await ChiffrementBout.NegocierAsync(brut, jeton, a.Texte("client"));

            try { return op switch
            {
                "exec" => await ExecAsync(flux, a, json, jeton),
                "ls" => await LsAsync(flux, a, json, jeton),
                "stat" => await StatAsync(flux, a, json, jeton),
                "get" => await GetAsync(flux, a, json, jeton),
                "put" => await PutAsync(flux, a, json, jeton),
                "rm" => await SimpleAsync(flux, new Requete { Op = "rm", Chemin = a.Positionnel(0), Recursif = a.Drapeau("recursif") }, json, "supprime", jeton),
                "mv" => await SimpleAsync(flux, new Requete { Op = "mv", Chemin = a.Positionnel(0), Vers = a.Positionnel(1) }, json, "deplace", jeton),
                "ps" => await PsAsync(flux, json, jeton),
                "lancer" => await LancerAsync(flux, a, json, jeton),
                "kill" => await SimpleAsync(flux, new Requete { Op = "kill", Pid = int.TryParse(a.Positionnel(0), out var p) ? p : 0 }, json, "arrete", jeton),
                "info" => await InfoAsync(flux, json, jeton),
                "ecran" => await EcranAsync(flux, a, json, jeton),
                "ping" => await SimpleAsync(flux, new Requete { Op = "ping" }, json, "console joignable", jeton),
                "clic" => await ClicAsync(flux, a, jeton),
                "molette" => await MoletteAsync(flux, a, jeton),
                "defiler" => await DefilerAsync(flux, a, jeton),
                "taper" => await TaperAsync(flux, a, jeton),
                "touches" => await TouchesAsync(flux, a, jeton),
                "fenetres" => await FenetresAsync(flux, a, json, jeton),
                "onglets" => await OngletsCliAsync(flux, a, json, jeton),
                "controles" => await ControlesCliAsync(flux, a, json, jeton),
                "journal" => await JournalAsync(flux, a, jeton),
                "session-fin" => await SimpleAsync(flux, new Requete { Op = "session-fin", Session = a.Texte("session") }, json, "session fermee", jeton),
                _ => Usage($"sous-commande inconnue : {op}"),
            }; } finally { if (flux is not null) await flux.DisposeAsync(); }
        }
        catch (SocketException se)
        {
            await Console.Error.WriteLineAsync($"ERREUR : connexion au concentrateur impossible ({se.Message}). Verifier --hote/--port et que le concentrateur ouvre bien ce port de console.");
            return 3;
        }
        catch (Exception e)
        {
            await Console.Error.WriteLineAsync($"ERREUR : {e.Message}");
            return 3;
        }
        finally { socket?.Dispose(); }
    }


    /// <summary>Se connecte en réessayant brièvement quand la connexion acceptée se referme
    /// aussitôt (lisible sans aucune donnée), jusqu'à <paramref name="essais"/> fois.</summary>
    public static async Task<Socket> ConnecterAsync(string hote, int port, CancellationToken jeton, int essais = 12)
    {
        for (var essai = 1; ; essai++)
        {
            var socket = Contexte.Entretenir(new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true });
            await socket.ConnectAsync(hote, port, jeton);
            if (!socket.Poll(250_000, SelectMode.SelectRead) || socket.Available != 0 || essai >= essais) return socket;
            socket.Dispose();
            await Task.Delay(250, jeton);
        }
    }

    private static async Task<int> ExecAsync(Stream flux, Arguments a, bool json, CancellationToken jeton)
    {
        var commande = a.Positionnel(0);
        if (commande is null) return Usage("exec attend une commande : elnerel-relais exec --port 5099 \"Get-Process\"");
        var session = a.Texte("session");
        var requete = new Requete
        {
            Op = session is null ? "exec" : "session-exec",
            Session = session,
            Shell = a.Texte("shell") ?? "powershell",
            Commande = commande,
            Dossier = a.Texte("dossier"),
            DelaiMs = a.Entier("delai", 0) * 1000,
        };
        await ConsoleProtocole.EcrireRequeteAsync(flux, requete, jeton);
        var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton);

        if (json) { Console.WriteLine(ConsoleProtocole.EnClair(reponse)); return reponse.Ok ? reponse.Code : 1; }
        if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
        if (!string.IsNullOrEmpty(reponse.SortieStandard))
        {
            await Console.Out.WriteAsync(reponse.SortieStandard);
            if (!reponse.SortieStandard.EndsWith('\n')) Console.Out.WriteLine();
        }
        if (!string.IsNullOrEmpty(reponse.SortieErreur)) await Console.Error.WriteAsync(reponse.SortieErreur);
        if (reponse.Tronque) await Console.Error.WriteLineAsync("(sortie tronquee : trop volumineuse ou incomplete)");
        // Le code du processus distant devient celui de la commande.
        return reponse.Code;
    }

    private static async Task<int> LsAsync(Stream flux, Arguments a, bool json, CancellationToken jeton)
    {
        var reponse = await EchangerAsync(flux, new Requete { Op = "ls", Chemin = a.Positionnel(0) }, jeton);
        if (json) { Console.WriteLine(ConsoleProtocole.EnClair(reponse)); return reponse.Ok ? 0 : 1; }
        if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
        foreach (var e in reponse.Entrees ?? [])
        {
            var taille = e.Type == "dossier" ? "<dossier>" : $"{e.Taille,14:n0}";
            Console.WriteLine($"{e.Modifie}  {taille}  {e.Nom}");
        }
        return 0;
    }

    private static async Task<int> StatAsync(Stream flux, Arguments a, bool json, CancellationToken jeton)
    {
        var reponse = await EchangerAsync(flux, new Requete { Op = "stat", Chemin = a.Positionnel(0) }, jeton);
        if (json) { Console.WriteLine(ConsoleProtocole.EnClair(reponse)); return reponse.Ok ? 0 : 1; }
        if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
        Console.WriteLine($"taille   : {reponse.Taille:n0} octets");
        Console.WriteLine($"modifie  : {reponse.Modifie}");
        if (reponse.Sha256 is not null) Console.WriteLine($"sha-256  : {reponse.Sha256}");
        return 0;
    }

    private static async Task<int> GetAsync(Stream flux, Arguments a, bool json, CancellationToken jeton)
    {
        var chemin = a.Positionnel(0);
        if (chemin is null) return Usage("get attend un chemin distant");
        await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "get", Chemin = chemin }, jeton);
        var entete = await ConsoleProtocole.LireReponseAsync(flux, jeton);
        if (!entete.Ok)
        {
            if (json) Console.WriteLine(ConsoleProtocole.EnClair(entete));
            else await Console.Error.WriteLineAsync("ERREUR : " + entete.Erreur);
            return 1;
        }

        var sortie = a.Texte("sortie");
        long taille;
        string sha;
        if (sortie is null)
        {
            await using var std = Console.OpenStandardOutput();
            (taille, sha) = await ConsoleProtocole.RecevoirFluxAsync(flux, std, jeton);
        }
        else
        {
            await using var fichier = File.Create(sortie);
            using var ligne = LigneAvancement.Si(!json, entete.Taille);
            Stream ecriture = ligne is null ? fichier : new FluxCompte(fichier, ligne.Ajouter);
            (taille, sha) = await ConsoleProtocole.RecevoirFluxAsync(flux, ecriture, jeton);
        }
        if (json) await Console.Error.WriteLineAsync(ConsoleProtocole.EnClair(entete with { Taille = taille, Sha256 = sha }));
        else if (sortie is not null) await Console.Error.WriteLineAsync($"recu {taille:n0} octets -> {sortie}  (sha-256 {sha})");
        return 0;
    }

    private static async Task<int> PutAsync(Stream flux, Arguments a, bool json, CancellationToken jeton)
    {
        var chemin = a.Positionnel(0);
        var source = a.Texte("source");
        if (chemin is null || source is null) return Usage("put attend --source local et un chemin distant");
        if (!File.Exists(source)) { await Console.Error.WriteLineAsync("ERREUR : fichier local introuvable : " + source); return 1; }
        var taille = new FileInfo(source).Length;
        await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "put", Chemin = chemin, Taille = taille }, jeton);
        var pret = await ConsoleProtocole.LireReponseAsync(flux, jeton);
        if (!pret.Ok || !pret.Pret) { await Console.Error.WriteLineAsync("ERREUR : " + (pret.Erreur ?? "la console a refuse l'envoi")); return 1; }

        await using (var fichier = File.OpenRead(source))
        {
            using var ligne = LigneAvancement.Si(!json, taille);
            Stream lecture = ligne is null ? fichier : new FluxCompte(fichier, ligne.Ajouter);
            await ConsoleProtocole.EnvoyerFluxAsync(flux, lecture, jeton);
        }
        var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton);
        if (json) { Console.WriteLine(ConsoleProtocole.EnClair(reponse)); return reponse.Ok ? 0 : 1; }
        if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
        Console.WriteLine($"envoye {reponse.Taille:n0} octets -> {chemin}  (sha-256 {reponse.Sha256})");
        return 0;
    }

    private static async Task<int> PsAsync(Stream flux, bool json, CancellationToken jeton)
    {
        var reponse = await EchangerAsync(flux, new Requete { Op = "ps" }, jeton);
        if (json) { Console.WriteLine(ConsoleProtocole.EnClair(reponse)); return reponse.Ok ? 0 : 1; }
        if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
        Console.WriteLine($"{"PID",8}  {"MEMOIRE",12}  NOM");
        foreach (var p in reponse.Processus ?? [])
            Console.WriteLine($"{p.Pid,8}  {p.MemoireKo,10:n0} Ko  {p.Nom}");
        return 0;
    }

    private static async Task<int> LancerAsync(Stream flux, Arguments a, bool json, CancellationToken jeton)
    {
        var reponse = await EchangerAsync(
            flux,
            new Requete { Op = "lancer", Chemin = a.Positionnel(0), Arguments = a.Texte("arguments") },
            jeton);
        if (json) { Console.WriteLine(ConsoleProtocole.EnClair(reponse)); return reponse.Ok ? 0 : 1; }
        if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
        Console.WriteLine($"lance, pid {reponse.Pid}");
        return 0;
    }

    private static async Task<int> InfoAsync(Stream flux, bool json, CancellationToken jeton)
    {
        var reponse = await EchangerAsync(flux, new Requete { Op = "info" }, jeton);
        if (json) { Console.WriteLine(ConsoleProtocole.EnClair(reponse)); return reponse.Ok ? 0 : 1; }
        if (!reponse.Ok || reponse.Systeme is null) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
        Console.Write(InfoEnTexte(reponse));
        return 0;
    }

    /// <summary>Le diagnostic tel que le technicien le lit, pure pour pouvoir l'essayer
    /// sans toute une machine.</summary>
    public static string InfoEnTexte(Reponse reponse)
    {
        var s = reponse.Systeme ?? throw new InvalidDataException("le PC n'a pas rendu ses informations");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"machine     : {s.Machine}  (utilisateur {s.Domaine}\\{s.Utilisateur})");
        sb.AppendLine($"systeme     : {s.Os}");
        sb.AppendLine($"noyau       : {s.Noyau}");
        sb.AppendLine($"cadre .NET  : {s.Cadre}");
        sb.AppendLine($"runtimes    : {(s.RuntimesNet.Count > 0 ? string.Join(", ", s.RuntimesNet) : "aucun partage")}");
        if (reponse.Version is { } version) sb.AppendLine($"ElneRel    : {version}{(reponse.Executable is null ? "" : "  (" + reponse.Executable + ")")}");
        sb.AppendLine("disques     :");
        foreach (var d in s.Disques)
            sb.AppendLine($"   {d.Nom,-6} {d.Format,-6} {d.LibreMo:n0} Mo libres / {d.TotalMo:n0} Mo");
        sb.AppendLine("reseau      :");
        foreach (var r in s.Reseaux)
            sb.AppendLine($"   {r.Nom} ({r.Etat}) : {string.Join(", ", r.Adresses)}");
        return sb.ToString();
    }

    private static async Task<int> EcranAsync(Stream flux, Arguments a, bool json, CancellationToken jeton, string? fenetreImposee = null)
    {
        // « ecran » écrit toujours sur le disque (défaut ecran.png) ; « sortie » reste l'ancien nom.
        var fichier = Path.GetFullPath(a.Texte("fichier") ?? a.Texte("sortie") ?? "ecran.png");
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        var fenetre = fenetreImposee ?? a.Texte("fenetre");
        var premierPlan = a.Drapeau("premier-plan");
        var captureFenetre = fenetre is not null || premierPlan;
        var qualite = a.Texte("qualite") is { } texteQualite && int.TryParse(texteQualite, out var qualiteDemandee) ? qualiteDemandee : (int?)null;
        var gris = a.Drapeau("gris");
        // « zone x,y,largeur,hauteur » : ne garde que cette région de l'image entière
        var zone = a.Texte("zone");
        if (zone is not null && RetoucheImage.Zone(zone) is null)
            return Usage("--zone attend x,y,largeur,hauteur (pixels de l'image entiere)");
        await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete
        {
            Op = "ecran",
            Fenetre = fenetre,
            PremierPlan = premierPlan,
            Avant = a.Drapeau("avant"),
            LargeurMax = a.Entier("largeur", 0),
        }, jeton);
        var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton);
        if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
        var zoneDe = reponse.Zone?.Split(',').Select(int.Parse).ToArray();
        using var recu = new MemoryStream();
        var (taille, _) = await ConsoleProtocole.RecevoirFluxAsync(flux, recu, jeton);
        if (captureFenetre && zoneDe is not { Length: 6 })
        {
            await Console.Error.WriteLineAsync("ERREUR : ce PC a une version de ElneRel-Client sans capture d'une fenetre : le mettre a jour (mettre-a-jour)");
            return 1;
        }

        var donnees = recu.ToArray();
        // Le PNG porte ses dimensions à l'octet 16 (IHDR) : pas besoin d'un décodeur d'images.
        var dim = ConsoleClient.DimensionsPng(donnees);
        if (dim is null) { await Console.Error.WriteLineAsync("ERREUR : image illisible"); return 1; }
        (int largeur, int hauteur) = dim.Value;
        // Mémorisé sur le disque : les coordonnées de clic s'y réfèrent, et chaque commande
        // a son propre processus.
        var capture = zoneDe is { Length: 6 }
            ? new DerniereCapture(largeur, hauteur, zoneDe[0], zoneDe[1], zoneDe[2], zoneDe[3], zoneDe[4], zoneDe[5], reponse.SortieStandard)
            : new DerniereCapture(largeur, hauteur, 0, 0, reponse.Largeur, reponse.Hauteur, reponse.Largeur, reponse.Hauteur);
        if (zone is not null || gris || qualite is not null)
        {
            if (!OperatingSystem.IsWindows()) return Usage("--zone, --gris et --qualite : sous Windows seulement");
            try
            {
                (var apres, largeur, hauteur, var region) = RetoucheImage.Retoucher(
                    donnees, RetoucheImage.Zone(zone), gris, qualite);
                donnees = apres;
                taille = apres.Length;
                capture = Rognee(capture, region.X, region.Y, largeur, hauteur);
            }
            catch (ArgumentException e)
            {
                return Usage(e.Message);
            }
        }
        await File.WriteAllBytesAsync(fichier, donnees, jeton);

        var client = a.Texte("client");
        if (client is not null)
        {
            RetenirCapture(client, capture);
            if (!json) Console.WriteLine(zoneDe is { Length: 6 }
                ? $"fenetre {reponse.SortieStandard}{reponse.Contenu} : image {largeur}x{hauteur}, a ({zoneDe[0]}, {zoneDe[1]}) de l'ecran ; coordonnees de clic et molette : pixels de cette image (implicite), ou --fenetre \"titre\" (explicite)"
                : $"ecran entier : image {largeur}x{hauteur} ; coordonnees de clic et molette : pixels de cette image");
        }

        if (json)
            Console.WriteLine(ConsoleProtocole.EnClair(reponse with { Taille = taille }));
        else
            Console.WriteLine($"capture {taille:n0} octets -> {fichier}");

        if (a.Drapeau("ouvrir"))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fichier) { UseShellExecute = true });

        return 0;
    }

    /// <summary>Dimensions d'un PNG lues dans son seul IHDR, pas de décodeur d'image ;
    /// <c>null</c> pour tout ce qui n'en est pas un (ou le porte mal).</summary>
    public static (int Largeur, int Hauteur)? DimensionsPng(byte[] octets) =>
        octets.Length >= 24 && octets[1] == 0x50 && octets[2] == 0x4E && octets[3] == 0x47  // P N G
            ? (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(octets.AsSpan(16)),
               System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(octets.AsSpan(20)))
            : null;

    public static (int Largeur, int Hauteur)? DimensionsPng(string fichier)
    {
        var entete = new byte[24];
        using var flux = File.OpenRead(fichier);
        return flux.Read(entete, 0, 24) >= 24 && entete[1] == 0x50 && entete[2] == 0x4E && entete[3] == 0x47  // P N G
            ? (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(entete.AsSpan(16)),
               System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(entete.AsSpan(20)))
            : null;
    }

    /// <summary>Le journal du client sur le PC ; avec <c>--suivre</c>, relu toutes les deux
    /// secondes à partir de la position déjà atteinte.</summary>
    private static async Task<int> JournalAsync(Stream flux, Arguments a, CancellationToken jeton)
    {
        long position = 0;
        do
        {
            var reponse = await EchangerAsync(flux,
                new Requete { Op = "journal", Taille = position }, jeton);
            if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
            await Console.Out.WriteAsync(reponse.SortieStandard);
            position = reponse.Taille;
            if (!a.Drapeau("suivre")) return 0;
            try { await Task.Delay(2000, jeton); }
            catch (OperationCanceledException) { return 0; }
        }
        while (!jeton.IsCancellationRequested);
        return 0;
    }

    /// <summary>La requête de défilement de <c>defiler</c>.</summary>
    public static Requete Defilement(double x, double y, int fois, bool horizontal, bool page, string? fenetre) => new()
    {
        Op = "entree", Action = "defiler", X = x, Y = y, Delta = fois,
        Texte = horizontal ? "h" : "v", Bouton = page ? "page" : "ligne", Fenetre = fenetre,
    };

    /// <summary>La capture ramenée à une portion de son image : la zone d'écran suit,
    /// à l'échelle de l'image d'avant.</summary>
    public static DerniereCapture Rognee(DerniereCapture c, int x, int y, int l, int h)
    {
        var (mx, my) = (c.ZoneLargeur / (double)c.ImageLargeur, c.ZoneHauteur / (double)c.ImageHauteur);
        return c with
        {
            ImageLargeur = l, ImageHauteur = h,
            ZoneX = c.ZoneX + (int)Math.Round(x * mx), ZoneY = c.ZoneY + (int)Math.Round(y * my),
            ZoneLargeur = (int)Math.Round(l * mx), ZoneHauteur = (int)Math.Round(h * my),
        };
    }

    /// <summary>Le fichier où la dernière capture d'un client est retenue.</summary>
    private static string FichierCapture(string client)
    {
        var nom = string.Concat(client.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
        return Path.Combine(ModeSupport.DossierDonnees, "ecrans", nom + ".json");
    }

    public static void RetenirCapture(string client, DerniereCapture capture)
    {
        var fichier = FichierCapture(client);
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        File.WriteAllText(fichier, JsonSerializer.Serialize(capture));
    }

    public static DerniereCapture? LireCapture(string client)
    {
        try { return JsonSerializer.Deserialize<DerniereCapture>(File.ReadAllText(FichierCapture(client))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Un geste de clavier : un texte à taper, ou un accord de codes VK.</summary>
    /// <param name="Texte">Null pour une touche ou un accord.</param>
    /// <param name="Touches">Les codes VK, enfoncés dans l'ordre puis relâchés dans l'ordre
    /// inverse ; vide pour un texte.</param>
    public sealed record Geste(string? Texte, IReadOnlyList<int> Touches);

    /// <summary>Le même drapé que <c>EchangerAsync</c> pour les sous-commandes qui n'attendent
    /// qu'un <c>Ok</c> : une ligne de succès en clair, ou le <c>Reponse</c> brut.</summary>
    private static async Task<int> SimpleAsync(Stream flux, Requete requete, bool json, string succes, CancellationToken jeton)
    {
        var reponse = await EchangerAsync(flux, requete, jeton);
        if (json) { Console.WriteLine(ConsoleProtocole.EnClair(reponse)); return reponse.Ok ? 0 : 1; }
        if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
        Console.WriteLine(succes);
        return 0;
    }

    /// <summary>Une requête, une réponse ; en lecture seule, une requête refusée ne part pas.</summary>
    private static async Task<Reponse> EchangerAsync(Stream flux, Requete requete, CancellationToken jeton)
    {
        var (autorisee, refus) = LectureSeule.Appliquer(requete, LectureSeule.Active);
        if (refus is not null) return Reponse.Echec(refus);
        await ConsoleProtocole.EcrireRequeteAsync(flux, autorisee, jeton);
        return await ConsoleProtocole.LireReponseAsync(flux, jeton);
    }

    private static int Usage(string message)
    {
        Console.Error.WriteLine("ERREUR : " + message);
        Console.Error.WriteLine("lancer sans argument pour l'aide complete");
        return 2;
    }

    /// <summary>Le repère d'une fenêtre visée par un titre partiel : sa place sur le bureau,
    /// et l'image de la dernière capture si c'était la même fenêtre à la même taille.</summary>
    public static async Task<DerniereCapture?> ReferentielFenetreAsync(Func<Requete, Task<Reponse>> echanger, string fenetre, DerniereCapture? derniere)
    {
        var reponse = await echanger(new Requete { Op = "fenetres" });
        if (!reponse.Ok)
            throw new InvalidOperationException(reponse.Erreur?.StartsWith("operation inconnue", StringComparison.Ordinal) == true ? "ce PC a une version de ElneRel-Client sans la liste des fenetres : le mettre a jour" : reponse.Erreur ?? "fenetres refusees");
        var liste = JsonSerializer.Deserialize<List<FenetresBureau.Fenetre>>(reponse.SortieStandard ?? "[]", JsonFenetres.Default.ListFenetre) ?? [];
        var visee = liste.FirstOrDefault(x => x.Titre.Contains(fenetre, StringComparison.OrdinalIgnoreCase) && !x.Reduite)
                    ?? liste.FirstOrDefault(x => x.Titre.Contains(fenetre, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"aucune fenetre visible dont le titre contient « {fenetre} » (voir fenetres)");
        if (visee.Reduite)
            throw new InvalidOperationException($"la fenetre {visee.Titre} est reduite : ecran --fenetre ... --avant pour la restaurer");
        var memeFenetre = derniere?.Fenetre is { } f && f.StartsWith(visee.Titre, StringComparison.Ordinal) && derniere.ZoneLargeur == visee.Largeur && derniere.ZoneHauteur == visee.Hauteur;
        return new DerniereCapture(memeFenetre ? derniere!.ImageLargeur : visee.Largeur, memeFenetre ? derniere!.ImageHauteur : visee.Hauteur,
            visee.X, visee.Y, visee.Largeur, visee.Hauteur, reponse.Largeur, reponse.Hauteur, visee.Titre);
    }

    private static async Task<(DerniereCapture? Capture, string? Erreur)> ReferentielAsync(Stream flux, Arguments a, CancellationToken jeton)
    {
        var derniere = LireCapture(a.Texte("client") ?? "");
        if (a.Texte("fenetre") is not { } fenetre) return (derniere, derniere is null ? SansCapture : null);
        try { return (await ReferentielFenetreAsync(r => EchangerAsync(flux, r, jeton), fenetre, derniere), null); }
        catch (InvalidOperationException e) { return (null, e.Message); }
    }

    /// <summary>Les séparateurs d'une fenêtre visée par son titre, lus sur le PC.</summary>
    internal static async Task<(List<OngletsFenetre.Onglet>? Onglets, string? Erreur)> OngletsAsync(Func<Requete, Task<Reponse>> echanger, string fenetre)
    {
        var reponse = await echanger(new Requete { Op = "onglets", Fenetre = fenetre });
        return reponse.Ok
            ? (JsonSerializer.Deserialize<List<OngletsFenetre.Onglet>>(reponse.SortieStandard ?? "[]", JsonOnglets.Default.ListOnglet) ?? [], null)
            : (null, reponse.Erreur?.StartsWith("operation inconnue", StringComparison.Ordinal) == true ? "ce PC a une version de ElneRel-Client sans lecture des separateurs : le mettre a jour" : reponse.Erreur);
    }

    /// <summary>Le premier séparateur au texte exact, sinon le premier qui le contient.</summary>
    internal static OngletsFenetre.Onglet? Onglet(IEnumerable<OngletsFenetre.Onglet> onglets, string nom)
        => onglets.FirstOrDefault(o => o.Texte.Equals(nom, StringComparison.OrdinalIgnoreCase))
           ?? onglets.FirstOrDefault(o => o.Texte.Contains(nom, StringComparison.OrdinalIgnoreCase));

    /// <summary>L'arbre des contrôles d'une fenêtre, lu sur le PC.</summary>
    internal static async Task<(List<ControlesFenetres.Controle>? Controles, string? Erreur)> ControlesAsync(Func<Requete, Task<Reponse>> echanger, string fenetre, bool tout)
    {
        var reponse = await echanger(new Requete { Op = "controles", Fenetre = fenetre, Recursif = tout });
        return reponse.Ok
            ? (JsonSerializer.Deserialize<List<ControlesFenetres.Controle>>(reponse.SortieStandard ?? "[]", JsonControles.Default.ListControle) ?? [], null)
            : (null, reponse.Erreur?.StartsWith("operation inconnue", StringComparison.Ordinal) == true ? "ce PC a une version de ElneRel-Client sans lecture des controles : le mettre a jour" : reponse.Erreur);
    }

    internal static string ArbreEnTexte(IEnumerable<ControlesFenetres.Controle> controles) =>
        string.Join('\n', controles.Select(c =>
        {
            var indent = new string(' ', 2 * c.Profondeur);
            var texte = c.Texte.Length > 0 ? $" « {c.Texte.Replace('\r', ' ').Replace('\n', ' ')} »" : "";
            return $"{indent}{c.Classe}{texte}  {c.X},{c.Y} {c.Largeur}x{c.Hauteur}{(c.Visible ? "" : " invisible")}{(c.Actif ? "" : " inactif")}";
        }));

    private static async Task<int> ControlesCliAsync(Stream flux, Arguments a, bool json, CancellationToken jeton)
    {
        if (a.Texte("fenetre") is not { } fenetre) return Usage("controles attend --fenetre \"titre\"");
        var (controles, erreur) = await ControlesAsync(r => EchangerAsync(flux, r, jeton), fenetre, a.Drapeau("tout"));
        if (controles is null) { await Console.Error.WriteLineAsync("ERREUR : " + erreur); return 1; }
        Console.WriteLine(json ? JsonSerializer.Serialize(controles, JsonControles.Default.ListControle)
            : controles.Count == 0 ? "aucun controle" : ArbreEnTexte(controles));
        return 0;
    }

    private static async Task<int> OngletsCliAsync(Stream flux, Arguments a, bool json, CancellationToken jeton)
    {
        if (a.Texte("fenetre") is not { } fenetre) return Usage("onglets attend --fenetre \"titre\"");
        var (onglets, erreur) = await OngletsAsync(r => EchangerAsync(flux, r, jeton), fenetre);
        if (onglets is null) { await Console.Error.WriteLineAsync("ERREUR : " + erreur); return 1; }
        if (json) { Console.WriteLine(JsonSerializer.Serialize(onglets, JsonOnglets.Default.ListOnglet)); return 0; }
        Console.WriteLine(onglets.Count == 0 ? "aucun separateur dans cette fenetre" : $"{onglets.Count} separateurs (pixels de la fenetre) :");
        foreach (var o in onglets)
            Console.WriteLine($"  {o.Texte,-28} {o.X,5},{o.Y,-5} {o.Largeur,4}x{o.Hauteur,-4} {(o.Actif ? "actif" : ""),-6} {o.Classe} {o.Controle}");
        return 0;
    }

    private static async Task<int> ClicAsync(Stream flux, Arguments a, CancellationToken jeton)
    {
        // Par le nom du séparateur : sa position est relue sur le PC au moment du clic.
        if (a.Texte("onglet") is { } nomOnglet)
        {
            if (a.Texte("fenetre") is not { } fenetreOnglet) return Usage("clic --onglet attend aussi --fenetre \"titre\"");
            var (onglets, erreurOnglets) = await OngletsAsync(r => EchangerAsync(flux, r, jeton), fenetreOnglet);
            if (onglets is null) { await Console.Error.WriteLineAsync("ERREUR : " + erreurOnglets); return 1; }
            var cible = Onglet(onglets, nomOnglet);
            if (cible is null) { await Console.Error.WriteLineAsync($"ERREUR : pas de separateur « {nomOnglet} » ; separateurs : {string.Join(", ", onglets.Select(b => b.Texte))}"); return 1; }
            var referentiel = await ReferentielFenetreAsync(r => EchangerAsync(flux, r, jeton), fenetreOnglet, null);
            return await CliquerAsync(flux, a, referentiel!, cible.X + cible.Largeur / 2, cible.Y + cible.Hauteur / 2, $" (separateur {cible.Texte})", jeton);
        }
        if (!int.TryParse(a.Positionnel(0), out var p0) || !int.TryParse(a.Positionnel(1), out var p1))
            return Usage("clic attend X Y (pixels de la derniere capture, ou de --fenetre \"titre\") : clic 120 340 [--double] [--droit]");
        var (referentielClic, erreurClic) = await ReferentielAsync(flux, a, jeton);
        if (referentielClic is not { } c) return Usage(erreurClic ?? SansCapture);
        return await CliquerAsync(flux, a, c, p0, p1, "", jeton);
    }

    private static async Task<int> CliquerAsync(Stream flux, Arguments a, DerniereCapture capture, int x, int y, string quoi, CancellationToken jeton)
    {
        var (fx, fy) = capture.VersBureau(x, y);
        var bouton = a.Drapeau("droit") ? "droit" : a.Drapeau("milieu") ? "milieu" : "gauche";
        var fois = a.Drapeau("double") ? 2 : 1;
        for (var i = 0; i < fois; i++)
            foreach (var action in new[] { "bas", "haut" })
            {
                var reponse = await EchangerAsync(flux, new Requete { Op = "entree", Action = action, Bouton = bouton, X = fx, Y = fy, Fenetre = capture.Fenetre }, jeton);
                if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
            }
        Console.WriteLine($"clic {bouton}{(fois == 2 ? " double" : "")} en ({x}, {y}){quoi}{(capture.Fenetre is { } fb ? " de la fenetre " + fb : " de l'ecran")}");
        if (a.Drapeau("capture"))
        {
            await Task.Delay(Math.Clamp(a.Entier("attente", 300), 0, 10000), jeton);
            return await EcranAsync(flux, a, false, jeton, capture.Fenetre);
        }
        return 0;
    }

    /// <summary>La molette, comme <c>clic</c> : les coordonnées de la dernière capture, ou
    /// dans une fenêtre visée par <c>--fenetre</c> ; N crans positifs vont vers le haut,
    /// négatifs vers le bas.</summary>
    private static async Task<int> MoletteAsync(Stream flux, Arguments a, CancellationToken jeton)
    {
        if (!int.TryParse(a.Positionnel(0), out var x) || !int.TryParse(a.Positionnel(1), out var y)
            || !int.TryParse(a.Positionnel(2), out var crans) || crans == 0)
            return Usage("molette attend X Y N (N crans : positif vers le haut, negatif vers le bas ; --horizontal : positif vers la droite) : molette 400 300 -5 [--horizontal] [--fenetre \"titre\"]");
        var (referentiel, erreur) = await ReferentielAsync(flux, a, jeton);
        if (referentiel is not { } c) return Usage(erreur ?? SansCapture);
        var (fx, fy) = c.VersBureau(x, y);
        var horizontale = a.Drapeau("horizontal");
        var reponse = await EchangerAsync(flux, new Requete { Op = "entree", Action = horizontale ? "molette-h" : "molette", X = fx, Y = fy, Delta = crans * 120, Fenetre = c.Fenetre }, jeton);
        if (!reponse.Ok)
        {
            await Console.Error.WriteLineAsync(reponse.Erreur?.Contains("inconnue", StringComparison.Ordinal) == true && horizontale
                ? "ERREUR : ce PC a une version de ElneRel-Client sans molette horizontale : le mettre a jour"
                : "ERREUR : " + reponse.Erreur);
            return 1;
        }
        Console.WriteLine($"molette {(horizontale ? "horizontale " : "")}{crans:+0;-0} cran{(Math.Abs(crans) > 1 ? "s" : "")} en ({x}, {y}){(c.Fenetre is { } fb ? " de la fenetre " + fb : " de l'ecran")}");
        return 0;
    }

    /// <summary>Le défilement sous le point, visé comme clic et molette ; le PC rend ce
    /// qui a défilé.</summary>
    private static async Task<int> DefilerAsync(Stream flux, Arguments a, CancellationToken jeton)
    {
        if (!int.TryParse(a.Positionnel(0), out var x) || !int.TryParse(a.Positionnel(1), out var y)
            || !int.TryParse(a.Positionnel(2), out var fois) || fois == 0)
            return Usage("defiler attend X Y N (N lignes : positif vers le bas, ou la droite avec --horizontal ; --page : par pages) : defiler 400 300 5 [--horizontal] [--page] [--fenetre \"titre\"]");
        var (referentiel, erreur) = await ReferentielAsync(flux, a, jeton);
        if (referentiel is not { } c) return Usage(erreur ?? SansCapture);
        var (fx, fy) = c.VersBureau(x, y);
        var reponse = await EchangerAsync(flux, Defilement(fx, fy, fois, a.Drapeau("horizontal"), a.Drapeau("page"), c.Fenetre), jeton);
        if (!reponse.Ok)
        {
            await Console.Error.WriteLineAsync(reponse.Erreur?.Contains("inconnue", StringComparison.Ordinal) == true
                ? "ERREUR : ce PC a une version de ElneRel-Client sans defilement : le mettre a jour"
                : "ERREUR : " + reponse.Erreur);
            return 1;
        }
        Console.WriteLine($"defile {fois:+0;-0} {(a.Drapeau("page") ? "page" : "ligne")}{(Math.Abs(fois) > 1 ? "s" : "")}{(a.Drapeau("horizontal") ? " a l'horizontale" : "")} : {reponse.SortieStandard} en ({x}, {y}){(c.Fenetre is { } fb ? " de la fenetre " + fb : " de l'ecran")}");
        return 0;
    }

    private static async Task<int> TaperAsync(Stream flux, Arguments a, CancellationToken jeton)
    {
        var texte = a.Positionnel(0);
        if (texte is null || texte.Length == 0) return Usage("taper attend un texte : taper \"bonjour\"");
        return await SimpleAsync(flux, new Requete { Op = "entree", Action = "texte", Texte = texte },
            false, $"texte tape ({texte.Length} caractere{(texte.Length > 1 ? "s" : "")})", jeton);
    }

    /// <summary>Une touche ou un accord, en notation SendKeys : <c>^s</c> Ctrl+S,
    /// <c>%{F4}</c> Alt+F4, <c>+{TAB}</c> Shift+Tab ; ou en noms : <c>ctrl+shift+esc</c>.</summary>
    private static async Task<int> TouchesAsync(Stream flux, Arguments a, CancellationToken jeton)
    {
        var sequence = a.Positionnel(0);
        if (sequence is null || sequence.Length == 0) return Usage("touches attend une sequence : touches \"{ESC}\", touches \"^s\", touches \"ctrl+shift+esc\"");
        List<Geste> gestes;
        try
        {
            gestes = Gestes(sequence);
        }
        catch (ArgumentException e)
        {
            return Usage(e.Message);
        }
        foreach (var geste in gestes)
            foreach (var requete in Requetes(geste))
            {
                var reponse = await EchangerAsync(flux, requete, jeton);
                if (!reponse.Ok) { await Console.Error.WriteLineAsync("ERREUR : " + reponse.Erreur); return 1; }
            }
        Console.WriteLine($"touches envoyees : {sequence}");
        return 0;
    }

    /// <summary>La liste des fenêtres du bureau du PC, de haut en bas de l'empilement.
    /// Un PC plus ancien que la commande rend « operation inconnue » : un message nommé dessus.</summary>
    private static async Task<int> FenetresAsync(Stream flux, Arguments a, bool json, CancellationToken jeton)
    {
        var reponse = await EchangerAsync(flux, new Requete { Op = "fenetres", Texte = a.Texte("processus"), Recursif = a.Drapeau("tout") }, jeton);
        if (!reponse.Ok)
        {
            var ancien = reponse.Erreur?.StartsWith("operation inconnue", StringComparison.Ordinal) == true;
            await Console.Error.WriteLineAsync(ancien
                ? "ERREUR : ce PC a une version de ElneRel-Client sans la liste des fenetres : le mettre a jour (mettre-a-jour)"
                : "ERREUR : " + reponse.Erreur);
            return 1;
        }
        if (json) { Console.WriteLine(reponse.SortieStandard); return 0; }
        var liste = JsonSerializer.Deserialize<List<FenetresBureau.Fenetre>>(reponse.SortieStandard ?? "[]", JsonFenetres.Default.ListFenetre) ?? [];
        Console.WriteLine($"ecran {reponse.Largeur}x{reponse.Hauteur} ; {liste.Count} fenetre{(liste.Count > 1 ? "s" : "")}, la plus haute d'abord");
        foreach (var f in liste)
            Console.WriteLine($"  {f.Pid,6} {f.Processus,-14} {f.X,6},{f.Y,-6} {f.Largeur,5}x{f.Hauteur,-5} {(f.PremierPlan ? "premier plan" : f.Reduite ? "reduite" : f.Visible ? "visible" : "invisible"),-12} {f.Classe,-24} {f.Titre}");
        return 0;
    }

    /// <summary>Les requêtes d'un geste : le texte d'un coup, ou les touches enfoncées dans
    /// l'ordre puis relâchées dans l'ordre inverse.</summary>
    public static IEnumerable<Requete> Requetes(Geste g)
    {
        if (g.Texte is not null)
        {
            yield return new Requete { Op = "entree", Action = "texte", Texte = g.Texte };
        }
        else
        {
            foreach (var vk in g.Touches)
                yield return new Requete { Op = "entree", Action = "touche-bas", Touche = vk };
            for (var i = g.Touches.Count - 1; i >= 0; i--)
                yield return new Requete { Op = "entree", Action = "touche-haut", Touche = g.Touches[i] };
        }
    }

    public static readonly string[] SousCommandes =
        ["exec", "ls", "get", "put", "rm", "mv", "stat", "ps", "kill", "lancer", "info", "ecran", "ping", "journal", "session-fin", "clic", "molette", "defiler", "taper", "touches", "fenetres", "onglets", "controles"];

    /// <summary>Message commun quand un geste par coordonnées n'a pas de capture de référence.</summary>
    private const string SansCapture = "prendre d'abord une capture (ecran) : les coordonnees se rapportent a cette image ; ou --fenetre \"titre\" : coordonnees dans cette fenetre";

    /// <summary>Les <c>Geste</c> d'une séquence : en noms de touches (<c>ctrl+shift+esc</c>)
    /// quand elle ne ressemble pas à du SendKeys, sinon en notation SendKeys.</summary>
    public static List<Geste> Gestes(string sequence)
    {
        if (sequence.Length == 0) throw new ArgumentException("touches : sequence vide");
        if (!sequence.Contains('{') && !sequence.Contains('~') && sequence[0] is not ('%' or '^')
            && sequence.Length > 1)
        {
            try { return [new Geste(null, ServeurMcp.CodesTouches(sequence))]; }
            catch (ArgumentException) { }
        }
        return SendKeys(sequence);
    }

    /// <summary>Les noms de touches entre accolades de SendKeys, en codes VK.</summary>
    private static readonly Dictionary<string, int> NomsSendKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ENTER"] = 0x0D, ["ESC"] = 0x1B, ["ESCAPE"] = 0x1B, ["TAB"] = 0x09, ["BS"] = 0x08,
        ["BKSP"] = 0x08, ["BACKSPACE"] = 0x08, ["DEL"] = 0x2E, ["DELETE"] = 0x2E, ["INS"] = 0x2D,
        ["INSERT"] = 0x2D, ["UP"] = 0x26, ["DOWN"] = 0x28, ["LEFT"] = 0x25, ["RIGHT"] = 0x27,
        ["HOME"] = 0x24, ["END"] = 0x23, ["PGUP"] = 0x21, ["PGDN"] = 0x22, ["SPACE"] = 0x20,
        ["BREAK"] = 0x03, ["CAPSLOCK"] = 0x14, ["NUMLOCK"] = 0x90, ["SCROLLLOCK"] = 0x91,
        ["PRTSC"] = 0x2C, ["HELP"] = 0x2F, ["WIN"] = 0x5B, ["APPS"] = 0x5D,
        ["ADD"] = 0x6B, ["SUBTRACT"] = 0x6D, ["MULTIPLY"] = 0x6A, ["DIVIDE"] = 0x6F,
    };

    /// <summary>La notation SendKeys : <c>+^%</c> pour Shift, Ctrl et Alt devant une touche,
    /// <c>~</c> pour Entrée, <c>{NOM}</c> ou <c>{NOM n}</c> pour une touche nommée, et
    /// <c>(…)</c> pour appliquer les modificateurs à chaque caractère du groupe.</summary>
    private static List<Geste> SendKeys(string s)
    {
        var gestes = new List<Geste>();
        var texte = new StringBuilder();
        var modificateurs = new List<int>();  // VK des préfixes en attente de leur touche
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            switch (c)
            {
                case '^': modificateurs.Add(0x11); Vider(); break;  // Ctrl
                case '%': modificateurs.Add(0x12); Vider(); break;  // Alt
                case '+': modificateurs.Add(0x10); Vider(); break;  // Shift
                case '~': Touche(0x0D); break;                      // Enter
                case '(' when modificateurs.Count > 0:              // groupe sous modificateurs : chaque lettre est son Geste
                {
                    var fin = s.IndexOf(')', i + 1);
                    if (fin < 0) throw new ArgumentException("touches : parenthese non fermee");
                    // Copier avant le Clear : ces modificateurs repartiront devant chaque geste de la parenthèse.
                    var pour_chaque = modificateurs.ToList();
                    modificateurs.Clear();
                    foreach (var x in s[(i + 1)..fin])
                    {
                        modificateurs.AddRange(pour_chaque);
                        Serie(x);
                    }
                    modificateurs.Clear();
                    i = fin;
                    break;
                }
                case '{':
                {
                    // « {}} » désigne l'accolade fermante elle-même.
                    var fin = s.IndexOf('}', i + 2 < s.Length && s[i + 1] == '}' ? i + 2 : i + 1);
                    if (fin < 0) throw new ArgumentException("touches : accolade non fermee");
                    var nom = s[(i + 1)..fin];
                    i = fin;
                    var fois = 1;
                    // « {NOM n} » : la touche répétée n fois.
                    var espace = nom.LastIndexOf(' ');
                    if (espace > 0 && int.TryParse(nom[(espace + 1)..], out var n) && n is > 0 and <= 100)
                    {
                        nom = nom[..espace];
                        fois = n;
                    }
                    if (NomsSendKeys.TryGetValue(nom, out var vk))
                        Touche(vk, fois);
                    else if (nom.Length >= 2 && nom[0] is 'F' or 'f' && int.TryParse(nom[1..], out var f) && f is >= 1 and <= 24)
                        Touche(0x6F + f, fois);  // F1 = 0x70
                    else if (nom.Length == 1)
                        for (var k = 0; k < fois; k++) Serie(nom[0]);
                    else
                        throw new ArgumentException($"touches : touche inconnue {{{nom}}}");
                    break;
                }
                default:
                    Serie(c);
                    break;
            }
        }
        if (modificateurs.Count > 0) throw new ArgumentException("touches : modificateur sans touche a la fin");
        Vider();
        return gestes;

        // Un caractère : du texte sans modificateur, sinon un accord sur sa touche.
        void Serie(char c)
        {
            if (modificateurs.Count == 0)
            {
                texte.Append(c);
                return;
            }
            if (!char.IsAsciiLetterOrDigit(c)) throw new ArgumentException($"touches : modificateur devant « {c} » (seulement lettres, chiffres et {{TOUCHE}})");
            Touche(char.ToUpperInvariant(c));
        }

        void Touche(int vk, int fois = 1)
        {
            Vider();
            for (var k = 0; k < fois; k++)
            {
                gestes.Add(new Geste(null, [.. modificateurs, vk]));
            }
            modificateurs.Clear();
        }

        void Vider()
        {
            if (texte.Length > 0)
            {
                gestes.Add(new Geste(texte.ToString(), []));
                texte.Clear();
            }
        }
    }

    /// <summary>Arguments de ligne de commande : <c>--nom valeur</c> ou <c>--drapeau</c>, le reste positionnel.</summary>
    private sealed class Arguments
    {
        private readonly Dictionary<string, string> _options = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _drapeaux = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _positionnels = [];

        public Arguments(string[] args)
        {
            for (var i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("--", StringComparison.Ordinal))
                {
                    var nom = args[i][2..];
                    if (SansValeur.Contains(nom)) { _drapeaux.Add(nom); continue; }
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                        _options[nom] = args[++i];
                    else
                        _drapeaux.Add(nom);
                }
                else
                    _positionnels.Add(args[i]);
            }
        }

        public string? Texte(string nom) => _options.TryGetValue(nom, out var v) ? v : null;
        public int Entier(string nom, int defaut) => int.TryParse(Texte(nom), out var v) ? v : defaut;
        public bool Drapeau(string nom) => _drapeaux.Contains(nom);
        public string? Positionnel(int index) => index < _positionnels.Count ? _positionnels[index] : null;

        // Options sans valeur : elles ne prennent jamais l'argument suivant.
        private static readonly HashSet<string> SansValeur = new(StringComparer.OrdinalIgnoreCase)
            { "json", "recursif", "ouvrir", "suivre", "double", "droit", "milieu", "premier-plan", "tout", "avant", "horizontal", "page", "capture", "gris" };
    }

    /// <summary>La dernière capture et son repère : la taille de l'image, sa zone sur le bureau,
    /// le bureau entier, et la fenêtre capturée s'il y en a une.</summary>
    public sealed record DerniereCapture(int ImageLargeur, int ImageHauteur, int ZoneX, int ZoneY, int ZoneLargeur, int ZoneHauteur, int BureauLargeur, int BureauHauteur, string? Fenetre = null)
    {
        /// <summary>Le point visé en fractions du bureau, depuis des pixels de l'image.</summary>
        public (double FX, double FY) VersBureau(int x, int y)
            => ((ZoneX + (x + 0.5) * ZoneLargeur / ImageLargeur) / BureauLargeur
                , (ZoneY + (y + 0.5) * ZoneHauteur / ImageHauteur) / BureauHauteur);
    }
}
