using System.Net.Sockets;
using System.Text.Json;
using ElneRel.Protocole;

namespace ElneRel.Relais;

/// <summary>
/// Le poste du support : son dossier de données et ses réglages (<c>support.json</c>).
/// </summary>
public static class ModeSupport
{
    /// <summary>Dossier des données de ce poste (traces, réglages, préférences).</summary>
    public static string DossierDonnees { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ElneRel");

    /// <summary>Réglages du support : adresse du relais et empreinte de sa clé.</summary>
    public static string FichierReglages => Path.Combine(DossierDonnees, "support.json");

    /// <summary>Les réglages posés à côté de l'exécutable (poste technicien), null sans eux.</summary>
    public static string? ReglagesAcoteDeLExecutable()
    {
        var dossier = Path.GetDirectoryName(Environment.ProcessPath);
        var fichier = dossier is null ? null : Path.Combine(dossier, "support.json");
        return fichier is not null && File.Exists(fichier) ? fichier : null;
    }

    /// <summary>Les réglages du support : l'adresse du relais, l'empreinte de sa clé et le port
    /// local de l'annuaire (celui de la console, 5099 par défaut).</summary>
    public sealed record ReglagesSupport(string Adresse = "", string? Cle = null, int Annuaire = 5099)
    {
        private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

        /// <summary>Les réglages à côté de l'exécutable, sinon ceux du dossier de données ;
        /// null sans réglages lisibles.</summary>
        public static ReglagesSupport? Lire()
        {
            try { return JsonSerializer.Deserialize<ReglagesSupport>(File.ReadAllText(ReglagesAcoteDeLExecutable() ?? FichierReglages), Options); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
        }
    }

    /// <summary>Le tunnel vers l'annuaire : joignable sur 127.0.0.1 au port des réglages,
    /// sinon une erreur qui le dit.</summary>
    public static async Task<IDisposable?> AssurerTunnelAsync(ReglagesSupport reglages)
    {
        try
        {
            using var socket = await ConsoleClient.ConnecterAsync("127.0.0.1", reglages.Annuaire, CancellationToken.None, 1);
            return null;
        }
        catch (SocketException e)
        {
            throw new InvalidOperationException($"annuaire injoignable sur 127.0.0.1:{reglages.Annuaire} ({e.Message}) : ouvrir le tunnel vers le relais", e);
        }
    }

    /// <summary>Le tunnel ouvert pour la commande, fermé avec elle ; rien s'il était déjà là.</summary>
    public static IDisposable TunnelTemporaire(IDisposable? tunnel) => tunnel ?? new Rien();

    private sealed class Rien : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>Les ID des PC connectés, lus dans l'annuaire local.</summary>
    public static async Task<List<string>> ClientsConnectesAsync(ReglagesSupport reglages, CancellationToken jeton)
    {
        using var socket = await ConsoleClient.ConnecterAsync("127.0.0.1", reglages.Annuaire, jeton);
        await using var flux = new NetworkStream(socket, ownsSocket: false);
        await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "annuaire" }, jeton);
        var reponse = await ConsoleProtocole.LireReponseAsync(flux, jeton);
        if (!reponse.Ok) throw new InvalidOperationException(reponse.Erreur ?? "annuaire refuse");
        return (reponse.Fiches ?? []).Where(f => f.Connecte).Select(f => f.Pc).ToList();
    }
}
