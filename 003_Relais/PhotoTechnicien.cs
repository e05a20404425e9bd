using System.Net.Sockets;

namespace ElneRel.Relais;

/// <summary>
/// La photo du technicien, gardée en cache dans le dossier de données et demandée au technicien sinon.
/// </summary>
public static class PhotoTechnicien
{
    private static string Fichier => Path.Combine(ModeSupport.DossierDonnees, "avatar.png");

    /// <summary>
    /// La photo qui porte cette empreinte, ou <c>null</c>.
    /// </summary>
    /// <remarks>
    /// Celle du cache si elle correspond ; sinon elle est demandée au technicien et gardée en
    /// cache si son empreinte correspond.
    /// </remarks>
    public static async Task<byte[]?> LireAsync(string? empreinte, CancellationToken jeton)
    {
        try
        {
            if (System.IO.File.Exists(Fichier))
            {
                var en_cache = System.IO.File.ReadAllBytes(Fichier);
                if (Avatars.EmpreinteDe(en_cache) == empreinte)
                {
                    return en_cache;
                }
            }
            var (socket, flux) = await ConnexionTechnicien.OuvrirAsync(jeton).ConfigureAwait(false);
            using (socket)
            await using (flux)
            {
                await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "avatar" }, jeton)
                    .ConfigureAwait(false);
                var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
                if (!reponse.Ok || reponse.Contenu == null)
                {
                    // Pas de photo côté technicien.
                    return null;
                }
                var octets = Convert.FromBase64String(reponse.Contenu);
                if (Avatars.EmpreinteDe(octets) != empreinte)
                {
                    return null;
                }
                System.IO.File.WriteAllBytes(Fichier, octets);
                return octets;
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or SocketException
            or FormatException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Envoyer une nouvelle photo au technicien (ou aucune) et rendre l'empreinte qu'il renvoie.
    /// </summary>
    /// <remarks>
    /// Le cache local est supprimé une fois la photo acceptée.
    /// </remarks>
    public static async Task<string> ChangerAsync(byte[]? png, CancellationToken jeton = default)
    {
        var (socket, flux) = await ConnexionTechnicien.OuvrirAsync(jeton).ConfigureAwait(false);
        using (socket)
        await using (flux)
        {
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete
            {
                Op = "mon-avatar",
                Texte = png == null ? null : Convert.ToBase64String(png),
            }, jeton).ConfigureAwait(false);
            var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton).ConfigureAwait(false);
            if (!reponse.Ok)
            {
                throw new InvalidOperationException(reponse.Erreur ?? "photo refusee");
            }
            // Le cache local n'est plus à jour.
            try
            {
                System.IO.File.Delete(Fichier);
            }
            catch (IOException) { }
            return reponse.Sha256!;
        }
    }
}
