using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// Protocole entre la console technicien et le relais.
///
/// Format de trame : type (1 octet) + longueur (int32 big-endian) +
/// contenu. Les messages de console sont en JSON (UTF-8) dans des trames de
/// type 0x4A ; les trames de type 0x44 portent les blocs des transferts de
/// fichiers ; 0x46 marque la fin d'un flux.
///
/// Garde-fou d'allocation : la longueur ne peut jamais servir à
/// allouer plus que ce qui a été explicitement autorisé à
/// ce point de la connexion (65 536 octets avant
/// authentification).
/// </summary>
public static class ConsoleProtocole
{
    public const byte TypeJson = 0x4A;
    public const byte TypeDonnees = 0x44;
    public const byte TypeFin = 0x46;
    public const int TailleBloc = 64 * 1024;

    /// <summary>
    /// Plafond commun à toutes les liaisons : aucune trame ne peut déclarer
    /// une longueur supérieure.
    /// </summary>
    public const int TailleMaxMessage = 64 * 1024 * 1024;

    /// <summary>
    /// Plafond tant que le destinataire n'a pas décliné son identité. Un pair
    /// muet ne peut plus imposer une allocation de 64 Mio en envoyant cinq
    /// octets d'en-tête.
    /// </summary>
    public const int TailleMaxAvantAuthentification = 64 * 1024;

    /// <summary>Le message, avec son type (texte ou tampon d'un fichier).</summary>
    public sealed record Message(byte Type, byte[] Contenu);

    public static async Task EcrireAsync(Stream flux, byte type, ReadOnlyMemory<byte> contenu, CancellationToken jeton)
    {
        byte[] entete = new byte[5];
        entete[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(entete.AsSpan(1), contenu.Length);
        await flux.WriteAsync(entete, jeton).ConfigureAwait(false);
        if (contenu.Length > 0)
            await flux.WriteAsync(contenu, jeton).ConfigureAwait(false);
        await flux.FlushAsync(jeton).ConfigureAwait(false);
    }

    /// <summary>
    /// Lit une trame. Retourne <c>null</c> si le correspondant a coupé
    /// normalement. Jette <see cref="InvalidOperationException"/> pour une
    /// longueur hors bornes (message déclaré trop grand, ou d'une longueur
    /// négative).
    /// </summary>
    public static async Task<Message?> LireAsync(Stream flux, CancellationToken jeton, int max = TailleMaxMessage)
    {
        byte[] entete = new byte[5];
        if (!await PompeTcp.LireExactementAsync(flux, entete, jeton).ConfigureAwait(false)) return null;
        int longueur = BinaryPrimitives.ReadInt32BigEndian(entete.AsSpan(1));
        if (longueur < 0 || longueur > Math.Min(max, TailleMaxMessage))
            throw new InvalidOperationException($"longueur de message hors bornes : {longueur}");
        byte[] contenu = new byte[longueur];
        if (longueur > 0 && !await PompeTcp.LireExactementAsync(flux, contenu, jeton).ConfigureAwait(false))
            return null;
        return new Message(entete[0], contenu);
    }

    public static Task EcrireRequeteAsync(Stream flux, Requete requete, CancellationToken jeton)
    {
        if (TraceSupport.Actif && TraceSupport.AccesCoupe)
            throw new InvalidOperationException(
                "acces des agents IA et des scripts coupe par le technicien (bouton dans l'onglet Agents IA de ElneRel-Technicien)");
        TraceSupport.Requete(requete);
        return EcrireAsync(flux, TypeJson,
            JsonSerializer.SerializeToUtf8Bytes(requete, JsonConsole.Default.Requete), jeton);
    }

    public static Task EcrireReponseAsync(Stream flux, Reponse reponse, CancellationToken jeton)
        => EcrireAsync(flux, TypeJson,
            JsonSerializer.SerializeToUtf8Bytes(reponse, JsonConsole.Default.Reponse), jeton);

    /// <summary>Reçoit une requête, ou <c>null</c> si la console a coupé.</summary>
    public static async Task<Requete?> LireRequeteAsync(Stream flux, CancellationToken jeton, int max = TailleMaxMessage)
    {
        Message? message = await LireAsync(flux, jeton, max).ConfigureAwait(false);
        if (message is null || message.Type != TypeJson)
            return null;
        return JsonSerializer.Deserialize(message.Contenu, JsonConsole.Default.Requete);
    }

    public static async Task<Reponse> LireReponseAsync(Stream flux, CancellationToken jeton)
    {
        try
        {
            Message? message = await LireAsync(flux, jeton).ConfigureAwait(false);
            if (message is null)
                throw new InvalidOperationException("la console a ferme la liaison sans repondre");
            if (message.Type != TypeJson)
                throw new InvalidOperationException("reponse inattendue de la console (type non JSON)");
            Reponse? reponse = JsonSerializer.Deserialize(message.Contenu, JsonConsole.Default.Reponse);
            if (reponse is null)
                throw new InvalidOperationException("reponse vide de la console");
            TraceSupport.Reponse(reponse);
            return reponse;
        }
        catch (Exception exception)
        {
            TraceSupport.Echec(exception);
            throw;
        }
    }

    private static readonly JsonSerializerOptions OptionsLisibles = new()
    {
        WriteIndented = true,
        TypeInfoResolver = JsonConsole.Default,
    };

    /// <summary>La réponse en texte lisible, pour les journaux de trace.</summary>
    public static string EnClair(Reponse reponse)
        => JsonSerializer.Serialize(reponse, OptionsLisibles);

    /// <summary>Envoie un fichier déjà ouvert en blocs, suivis de la trame de fin.</summary>
    public static async Task EnvoyerFluxAsync(Stream sortie, Stream source, CancellationToken jeton)
    {
        byte[] tampon = new byte[TailleBloc];
        int lus;
        while ((lus = await source.ReadAsync(tampon, jeton).ConfigureAwait(false)) > 0)
            await EcrireAsync(sortie, TypeDonnees, tampon.AsMemory(0, lus), jeton).ConfigureAwait(false);
        await EcrireAsync(sortie, TypeFin, ReadOnlyMemory<byte>.Empty, jeton).ConfigureAwait(false);
    }

    /// <summary>
    /// Recopie les blocs d'un flux jusqu'à la trame de fin, en calculant
    /// l'empreinte au passage. Retourne la taille et l'empreinte SHA-256.
    /// </summary>
    public static async Task<(long Taille, string Sha256)> RecevoirFluxAsync(Stream entree, Stream destination, CancellationToken jeton)
    {
        using IncrementalHash hachage = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        for (;;)
        {
            Message? message = await LireAsync(entree, jeton).ConfigureAwait(false)
                ?? throw new InvalidOperationException("flux de donnees interrompu avant la fin");
            if (message.Type == TypeFin)
                break;
            if (message.Type != TypeDonnees)
                throw new InvalidOperationException("message inattendu dans un flux de donnees");
            await destination.WriteAsync(message.Contenu, jeton).ConfigureAwait(false);
            hachage.AppendData(message.Contenu);
            total += message.Contenu.Length;
        }
        return (total, Convert.ToHexString(hachage.GetHashAndReset()));
    }
}
