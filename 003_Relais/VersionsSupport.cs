/*
 * Reports and updates client versions by comparing SHA-256 hashes with the reference client kept
 * next to this executable. The listing hashes the local tools and the reference, opens a tunnel,
 * and queries each connected client with "info". An update checks the client first with "info",
 * uploads the reference beside the client's executable as ".maj", and asks the client to swap it
 * in. It then polls "info" until the client reports the reference hash. InfoAsync is shared by
 * both paths, and a null from it always means "no usable answer".
 */
using System.Diagnostics;
using System.Security.Cryptography;
using ElneRel.Protocole;
using static ElneRel.Relais.ModeSupport;

namespace ElneRel.Relais;

/// <summary>
/// Versions et mise a jour des clients pour le support.
/// </summary>
public static class VersionsSupport
{
    /// <summary>
    /// When the process path is unknown, GetDirectoryName yields null and the current directory "."
    /// is used instead.
    /// </summary>
    private static string Dossier => Path.GetDirectoryName(Environment.ProcessPath) ?? ".";
    /// <summary>Client de reference, dans A-INSTALAR-NO-CLIENTE a cote de l'executable.</summary>
    public static string ClientDeReference => Path.Combine(Dossier, "A-INSTALAR-NO-CLIENTE", "ElneRel-Client.exe");

    public static string? Empreinte(string fichier)
    {
        // A missing file gives null, which callers treat as "no hash"; a null path also lands here
        // because File.Exists returns false.
        if (!File.Exists(fichier)) return null;
        using var flux = File.OpenRead(fichier);
        // Hashes the whole file as a stream and returns uppercase hex, so every comparison below
        // ignores case.
        return Convert.ToHexString(SHA256.HashData(flux));
    }

    /// <summary>
    /// Keeps the first 12 hex characters so the columns stay narrow; "-" stands for an absent hash.
    /// </summary>
    private static string Court(string? empreinte) => empreinte is null ? "-" : empreinte[..12];

    /// <summary>Version produit lisible : le + qui la separe de son suffixe devient " du ".
    /// </summary>
    private static string Lisible(string? version) => (version ?? "?").Replace("+", " du ");

    /// <summary>Reponse a "info" d'un client, null si le client ne repond pas dans les 8 s.</summary>
    private static async Task<Reponse?> InfoAsync(int port, CancellationToken jeton, string? client = null)
    {
        // Any failure, including the 8-second timeout, becomes null, so a client that is
        // restarting looks the same as one that never answered.
        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
            // The linked source cancels on either the caller's token or the 8-second delay,
            // whichever comes first.
            delai.CancelAfter(TimeSpan.FromSeconds(8));
            TraceSupport.Taire();
            await using var liaison = await LiaisonConsole.OuvrirAsync("127.0.0.1", port, delai.Token,
                nConsoles: 3, silencieux: true, client: client);
            var r = await liaison.EchangerAsync(new Requete { Op = "info" }, delai.Token);
            // A reply whose Ok is false is also reported as null.
            return r.Ok ? r : null;
        }
        catch (Exception) { return null; }   // client qui redemarre ou injoignable
    }

    /// <summary>Lit les versions du poste du support et de chaque client connecte au
    /// VPS, sans rien envoyer.</summary>
    public static async Task<int> VersionsAsync(ReglagesSupport reglages, CancellationToken jeton)
    {
        // Hashed once before the loop so each client is compared against the same value.
        string? reference = Empreinte(ClientDeReference);

        Console.WriteLine("Ce poste :");
        Console.WriteLine($"  {"ElneRel-Technicien-cli.exe",-30} {Identite.Libelle,-26} {Court(Empreinte(Environment.ProcessPath))}");
        string siblingTech = Path.Combine(Dossier, "ElneRel-Technicien.exe");
        if (File.Exists(siblingTech))
        {
            var vTech = FileVersionInfo.GetVersionInfo(siblingTech);
            Console.WriteLine($"  {"ElneRel-Technicien.exe",-30} {Lisible(vTech.ProductVersion),-25} {Court(Empreinte(siblingTech))}");
        }
        // Binaire de reference
        if (File.Exists(ClientDeReference))
        {
            var v = FileVersionInfo.GetVersionInfo(ClientDeReference);
            Console.WriteLine($"  {"ElneRel-Client (reference)",-30} {Lisible(v.ProductVersion),-25} {Court(reference)}");
        }
        Console.WriteLine();
        Console.WriteLine("Clients :");

        using IDisposable tunnel = TunnelTemporaire(await AssurerTunnelAsync(reglages));
        var clients = await ClientsConnectesAsync(reglages, jeton);
        if (clients.Count == 0)
            Console.WriteLine("  aucun client connecte");
        foreach (string client in clients)
        {
            // Clients are reached through the port given by reglages.Annuaire, which goes through
            // the tunnel opened just above.
            Reponse? info = await InfoAsync(reglages.Annuaire, jeton, client);
            if (info is null)
            {
                Console.WriteLine($"  {client,-16} ne repond pas");
                continue;
            }
            // The comparison runs only when both this machine and the client run Windows. An empty
            // label means no reference was found, "a jour" means the hashes match, and otherwise
            // the label gives the update command with the client's machine name.
            string etat = info.Sha256 is null ? "?"
                : OperatingSystem.IsWindows() && info.Systeme?.Os.Contains("Windows") == true
                    ? (reference is null ? "" : info.Sha256.Equals(reference, StringComparison.OrdinalIgnoreCase)
                        ? "a jour" : "A METTRE A JOUR (mettre-a-jour --site " + info.Systeme?.Machine + ")")
                    : "(Linux : comparer a A-INSTALAR-NO-CLIENTE\\linux)";
            Console.WriteLine($"  {client,-16} {info.Version ?? "?",-30} {Court(info.Sha256)}  {etat}");
            // The client's executable path goes on a second, indented line.
            Console.WriteLine($"  {"",-16} {info.Executable}");
        }
        return 0;
    }

    /// <summary>Met a jour un client : envoie le binaire de reference, demande la mise a jour
    /// puis attend que le client revienne avec la nouvelle version.</summary>
    public static async Task<int> MettreAJourAsync(string nom, int port, bool forcer, CancellationToken jeton, string? client = null)
    {
        string? reference = Empreinte(ClientDeReference);
        if (reference is null)
        {
            Console.Error.WriteLine($"ERREUR : version de reference introuvable : {ClientDeReference}");
            // Exit code 2 means there is nothing to send.
            return 2;
        }
        Reponse? info = await InfoAsync(port, jeton, client);
        // Without an executable path there is nowhere to place the ".maj" file, so this counts as
        // no answer (exit 3).
        if (info?.Executable is null)
        {
            Console.Error.WriteLine($"ERREUR : {nom} ne repond pas.");
            return 3;
        }
        string libelle = info.Systeme?.Machine ?? nom;
        // With forcer set the check is skipped, and even an up-to-date client is sent the file
        // again.
        if (!forcer && reference.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"{libelle} : deja a jour ({info.Version}, {Court(reference)}).");
            return 0;
        }
        Console.WriteLine($"{libelle} : {info.Version} ({Court(info.Sha256)}) -> {Court(reference)}");

        // Le binaire arrive d'abord a cote (.maj), puis la mise a jour le remplace.
        string maj = info.Executable + ".maj";
        {
            await using var e = await LiaisonConsole.OuvrirAsync("127.0.0.1", port, jeton, nConsoles: 12, silencieux: true, client: client);
            await using (var fichier = File.OpenRead(ClientDeReference))
            {
                // The client returns the hash of what it received; a mismatch with the reference
                // means a damaged upload, which is rejected.
                var r = await e.EnvoyerAsync(new Requete { Op = "put", Chemin = maj, Taille = fichier.Length }, fichier, jeton);
                if (!r.Ok || !reference.Equals(r.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine($"ERREUR : envoi refuse ou abime : {r.Erreur}");
                    return 1;
                }
            }
            // Sent on the same link only after a verified upload, so the swap never uses a partial
            // file.
            var maj2 = await e.EchangerAsync(new Requete { Op = "mise-a-jour", Chemin = maj }, jeton);
            if (!maj2.Ok)
            {
                Console.Error.WriteLine($"ERREUR : mise a jour refusee : {maj2.Erreur}");
                return 1;
            }
        }
        Console.WriteLine($"{libelle} : envoye, redemarrage...");

        // Attendre le retour du client avec la nouvelle version.
        var debut = Stopwatch.StartNew();
        // Polls every 2 s for up to 90 s, and a null from InfoAsync during the restart just leads
        // to another try. For example, if the client answers on the third poll with no timeouts,
        // roughly 6 s have passed and "a jour en 6 s" is printed.
        while (debut.Elapsed < TimeSpan.FromSeconds(90))
        {
            await Task.Delay(2000, jeton);
            Reponse? apres = await InfoAsync(port, jeton, client);
            if (apres?.Sha256 is { } nouveau && nouveau.Equals(reference, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"{libelle} : a jour en {debut.Elapsed.TotalSeconds:0} s ({apres.Version}, {Court(nouveau)}).");
                return 0;
            }
        }
        // Same exit code 3 as a client that did not answer at the start.
        Console.Error.WriteLine($"ERREUR : {libelle} n'est pas revenu avec la nouvelle version apres 90 s.");
        return 3;
    }
}
