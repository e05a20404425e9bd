using System.Globalization;
using System.Security.Cryptography;

namespace ElneRel.Relais;

/// <summary>Les fichiers de ce PC : ls, stat, get, put, rm, mv, mkdir.</summary>
public sealed partial class ConsoleServeur
{
    /// <summary>Suffixe du fichier en cours de réception : renommé en place une fois complet.</summary>
    public const string SuffixePartiel = ".elnerel-partiel";

    /// <summary>
    /// Position d'où part l'envoi d'un get : la reprise demandée si elle tombe dans le fichier,
    /// sinon le début. Le technicien la compare à ce qu'il a déjà reçu.
    /// </summary>
    public static long Depuis(long decalage, long taille) => decalage > 0 && decalage <= taille ? decalage : 0;

    /// <summary>Le chemin demandé ; absent, le dossier de l'utilisateur.</summary>
    private static string Chemin(Requete r)
        => string.IsNullOrEmpty(r.Chemin)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : Environment.ExpandEnvironmentVariables(r.Chemin);

    /// <summary>Une date de modification telle que le technicien la lit.</summary>
    private static string Lisible(DateTime local) => local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static Reponse Ls(Requete r)
    {
        var dossier = new DirectoryInfo(Chemin(r));
        if (!dossier.Exists) return Reponse.Echec($"dossier introuvable : {dossier.FullName}");
        var entrees = new List<EntreeFichier>();
        foreach (var e in dossier.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 }))
        {
            var estDossier = e is DirectoryInfo;
            entrees.Add(new EntreeFichier
            {
                Nom = e.Name,
                Type = estDossier ? "dossier" : "fichier",
                Taille = e is FileInfo f ? f.Length : 0,
                Modifie = Lisible(e.LastWriteTime),
                ModifieUtc = e.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture),
            });
        }
        return new Reponse
        {
            Ok = true,
            Entrees = [.. entrees.OrderBy(e => e.Type == "dossier" ? 0 : 1).ThenBy(e => e.Nom, StringComparer.OrdinalIgnoreCase)],
        };
    }

    /// <summary>Taille, date et empreinte SHA-256 d'un fichier ; un dossier n'a pas d'empreinte.</summary>
    private static async Task<Reponse> StatAsync(Requete r, CancellationToken jeton)
    {
        var chemin = Chemin(r);
        if (Directory.Exists(chemin))
            return new Reponse { Ok = true, Modifie = Lisible(Directory.GetLastWriteTime(chemin)) };
        var fichier = new FileInfo(chemin);
        if (!fichier.Exists) return Reponse.Echec($"fichier introuvable : {chemin}");
        await using var lecture = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new Reponse
        {
            Ok = true,
            Taille = fichier.Length,
            Modifie = Lisible(fichier.LastWriteTime),
            Sha256 = Convert.ToHexString(await SHA256.HashDataAsync(lecture, jeton).ConfigureAwait(false)),
        };
    }

    /// <summary>
    /// Envoie un fichier : l'en-tête (Taille = taille entière), puis les blocs à partir de
    /// <see cref="Depuis"/> et la trame de fin.
    /// </summary>
    private static async Task GetAsync(Stream flux, Requete r, CancellationToken jeton)
    {
        var chemin = Chemin(r);
        FileStream lecture;
        try
        {
            lecture = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                ConsoleProtocole.TailleBloc, FileOptions.Asynchronous | FileOptions.SequentialScan);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(e.Message), jeton).ConfigureAwait(false);
            return;
        }
        await using (lecture.ConfigureAwait(false))
        {
            var taille = lecture.Length;
            lecture.Seek(Depuis(r.Decalage, taille), SeekOrigin.Begin);
            await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse
            {
                Ok = true,
                Taille = taille,
                Modifie = Lisible(File.GetLastWriteTime(chemin)),
            }, jeton).ConfigureAwait(false);
            await ConsoleProtocole.EnvoyerFluxAsync(flux, lecture, jeton).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reçoit un fichier : « prêt », les blocs jusqu'à la fin, puis la taille et l'empreinte reçues.
    /// Le fichier s'écrit à côté (<see cref="SuffixePartiel"/>) et ne remplace la cible qu'entier.
    /// Avec <see cref="Requete.Reprise"/>, le partiel d'un envoi coupé est gardé et continué : « prêt »
    /// dit dans sa Taille ce que le PC en tient déjà (<see cref="Depuis"/>), l'envoi reprend de là.
    /// Le partiel coupé prend la date de sa source : celui d'une autre source (autre date) repart de 0.
    /// </summary>
    private static async Task PutAsync(Stream flux, Requete r, CancellationToken jeton)
    {
        var chemin = Chemin(r);
        var partiel = chemin + SuffixePartiel;
        long depuis = 0;
        var date = DateTime.TryParse(r.ModifieUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
            ? d.ToUniversalTime() : (DateTime?)null;
        FileStream ecriture;
        try
        {
            if (Directory.Exists(chemin)) throw new IOException($"un dossier porte deja ce nom : {chemin}");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(chemin))!);
            depuis = r.Reprise && File.Exists(partiel) && File.GetLastWriteTimeUtc(partiel) == date ? Depuis(new FileInfo(partiel).Length, r.Taille) : 0;
            ecriture = new FileStream(partiel, depuis > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
                ConsoleProtocole.TailleBloc, FileOptions.Asynchronous);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(e.Message), jeton).ConfigureAwait(false);
            return;
        }
        long taille;
        string sha;
        await using (ecriture.ConfigureAwait(false))
        {
            await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true, Pret = true, Taille = depuis }, jeton).ConfigureAwait(false);
            try
            {
                (taille, sha) = await ConsoleProtocole.RecevoirFluxAsync(flux, ecriture, jeton).ConfigureAwait(false);
            }
            catch
            {
                await ecriture.DisposeAsync().ConfigureAwait(false);
                if (!r.Reprise) File.Delete(partiel);
                else if (date is { } source) File.SetLastWriteTimeUtc(partiel, source);
                throw;
            }
        }
        if (depuis > 0)
        {
            // Taille et empreinte du fichier entier, octets d'avant la coupure compris.
            var entier = File.OpenRead(partiel);
            await using (entier.ConfigureAwait(false))
                (taille, sha) = (entier.Length, Convert.ToHexString(await SHA256.HashDataAsync(entier, jeton).ConfigureAwait(false)));
        }
        if (r.Taille > 0 && taille != r.Taille)
        {
            File.Delete(partiel);
            await ConsoleProtocole.EcrireReponseAsync(flux,
                Reponse.Echec($"fichier incomplet : {taille} octets recus sur {r.Taille}"), jeton).ConfigureAwait(false);
            return;
        }
        try
        {
            File.Move(partiel, chemin, overwrite: true);
            if (date is { } source) File.SetLastWriteTimeUtc(chemin, source);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            File.Delete(partiel);
            await ConsoleProtocole.EcrireReponseAsync(flux, Reponse.Echec(e.Message), jeton).ConfigureAwait(false);
            return;
        }
        await ConsoleProtocole.EcrireReponseAsync(flux, new Reponse { Ok = true, Taille = taille, Sha256 = sha }, jeton)
            .ConfigureAwait(false);
    }

    /// <summary>Supprime un fichier, ou un dossier (vide, ou avec son contenu si <see cref="Requete.Recursif"/>).</summary>
    private static Reponse Rm(Requete r)
    {
        var chemin = Chemin(r);
        if (string.IsNullOrEmpty(r.Chemin)) return Reponse.Echec("rm attend un chemin");
        if (File.Exists(chemin)) File.Delete(chemin);
        else if (Directory.Exists(chemin)) Directory.Delete(chemin, r.Recursif);
        else return Reponse.Echec($"introuvable : {chemin}");
        return new Reponse { Ok = true };
    }

    /// <summary>Déplace ou renomme un fichier ou un dossier ; la destination ne doit pas exister.</summary>
    private static Reponse Mv(Requete r)
    {
        if (string.IsNullOrEmpty(r.Chemin) || string.IsNullOrEmpty(r.Vers)) return Reponse.Echec("mv attend une source et une destination");
        var source = Chemin(r);
        var vers = Environment.ExpandEnvironmentVariables(r.Vers);
        if (File.Exists(source)) File.Move(source, vers);
        else if (Directory.Exists(source)) Directory.Move(source, vers);
        else return Reponse.Echec($"introuvable : {source}");
        return new Reponse { Ok = true };
    }

    /// <summary>Crée un dossier et ses parents ; déjà là, c'est réussi.</summary>
    private static Reponse Mkdir(Requete r)
    {
        if (string.IsNullOrEmpty(r.Chemin)) return Reponse.Echec("mkdir attend un chemin");
        Directory.CreateDirectory(Chemin(r));
        return new Reponse { Ok = true };
    }
}
