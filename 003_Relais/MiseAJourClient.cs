using System.Net.Http;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>La veille des mises à jour de l'exécutable ElneRel-Client : le manifeste <c>version.json</c> du
/// dossier de téléchargement dit la version publiée.</summary>
public static class MiseAJourClient
{
    public static readonly TimeSpan Periode = TimeSpan.FromHours(6);

    /// <summary>Vrai quand ce processus est l'exécutable ElneRel-Client, le seul qui se met à jour ici.</summary>
    public static bool ExecutableClient { get; set; }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static string Telechargement => Environment.GetEnvironmentVariable("ELNEREL_TELECHARGEMENT") is { Length: > 0 } autre
        ? autre.TrimEnd('/') + '/' : "https://downloads.example/remote/telechargement/";

    /// <summary>Vérifie toutes les six heures, tant que le jeton tient.</summary>
    public static async Task SurveillerAsync(Action<string> info, CancellationToken jeton)
    {
        if (!ExecutableClient) return;
        try
        {
            while (!jeton.IsCancellationRequested)
            {
                await VerifierMaintenantAsync(info).ConfigureAwait(false);
                await Task.Delay(Periode, jeton).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Lit le manifeste et dit s'il y a une version plus récente que celle-ci.</summary>
    public static async Task VerifierMaintenantAsync(Action<string> info)
    {
        try
        {
            using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var manifeste = await Http.GetStringAsync(new Uri(Telechargement + "version.json"), delai.Token).ConfigureAwait(false);
            using var document = JsonDocument.Parse(manifeste);
            var publiee = document.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
            info(publiee is null || publiee == Identite.Numero
                ? $"ElneRel-Client est a jour ({Identite.Numero})"
                : $"mise a jour {publiee} disponible (version installee {Identite.Numero})");
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException
                                       or InvalidOperationException)
        {
            info($"verification des mises a jour impossible : {e.Message}");
        }
    }

    /// <summary>La vérification demandée par l'interface de la personne, par le tube du service.</summary>
    public static async Task<string?> PourLaPersonneAsync(CancellationToken jeton)
    {
        string? dernier = null;
        await VerifierMaintenantAsync(m => dernier = m).WaitAsync(jeton).ConfigureAwait(false);
        return dernier;
    }
}
