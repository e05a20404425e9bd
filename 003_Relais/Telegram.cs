using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElneRel.Relais;

/// <summary>
/// Avis du relais dans Telegram, par l'API Bot (<c>sendMessage</c>). Réglages par l'environnement :
/// <see cref="VariableUrl"/> (adresse de base de l'API), <see cref="VariableJeton"/> (jeton du robot),
/// <see cref="VariableDiscussion"/> (discussion de VALTAVIO), <see cref="VariableCritique"/> (discussion des
/// alertes critiques, celle de VALTAVIO à défaut) et <see cref="VariableSujets"/> (sujets d'un groupe :
/// <c>general=2,pc-alerte=5</c>). Sans jeton, rien n'est envoyé.
/// </summary>
public static class Telegram
{
    public const string VariableUrl = "ELNEREL_TELEGRAM_URL";
    public const string VariableJeton = "ELNEREL_TELEGRAM_JETON";
    public const string VariableDiscussion = "ELNEREL_TELEGRAM_DISCUSSION";
    public const string VariableCritique = "ELNEREL_TELEGRAM_CRITIQUE";
    public const string VariableSujets = "ELNEREL_TELEGRAM_SUJETS";

    /// <summary>Un même soupçon (même clé) n'est redit qu'après ce délai.</summary>
    public static readonly TimeSpan Silence = TimeSpan.FromHours(1);

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly ConcurrentDictionary<string, DateTime> Soupcons = new(StringComparer.Ordinal);

    // Identifiant numérique (négatif pour un groupe) ou @nom public d'un canal.
    private static readonly Regex FormeDiscussion = new(@"^(-?\d{1,20}|@[A-Za-z][A-Za-z0-9_]{4,31})$", RegexOptions.CultureInvariant);

    private static string? Reglage(string variable) => Environment.GetEnvironmentVariable(variable) is { Length: > 0 } v ? v.Trim() : null;

    /// <summary>La discussion de VALTAVIO, ou null si aucune n'est réglée.</summary>
    public static string? Discussion3Ctec => Reglage(VariableDiscussion);

    /// <summary>Vrai si le texte a la forme d'une discussion Telegram.</summary>
    public static bool DiscussionValide(string discussion) => FormeDiscussion.IsMatch(discussion);

    /// <summary>Un avis à VALTAVIO, dans le sujet nommé s'il est réglé. N'attend pas l'envoi.</summary>
    public static void Avertir(string texte, string? sujet = null) => Lancer(Discussion3Ctec, texte, sujet, true);

    /// <summary>Une alerte critique, dans la discussion des alertes critiques.</summary>
    public static void AvertirCritique(string texte) => Lancer(Reglage(VariableCritique) ?? Discussion3Ctec, texte, null, true);

    /// <summary>Un soupçon, dit une fois par clé et par <see cref="Silence"/> ; sans <paramref name="aviser"/>, sans sonnerie.</summary>
    public static void Soupcon(string cle, string texte, bool aviser = true) => Soupcon([cle], texte, aviser);

    /// <summary>Même chose sous plusieurs clés : déjà dit sous l'une d'elles, il se tait.</summary>
    public static void Soupcon(string[] cles, string texte, bool aviser = true)
    {
        var maintenant = DateTime.UtcNow;
        lock (Soupcons)
        {
            if (cles.Any(c => Soupcons.TryGetValue(c, out var dit) && maintenant - dit < Silence)) return;
            foreach (var c in cles) Soupcons[c] = maintenant;
            if (Soupcons.Count > 10000)
                foreach (var vieux in Soupcons.Where(s => maintenant - s.Value >= Silence).Select(s => s.Key).ToList())
                    Soupcons.TryRemove(vieux, out _);
        }
        Lancer(Discussion3Ctec, "🚨 " + texte, null, aviser);
    }

    /// <summary>Envoie le texte à la discussion ; null si c'est fait, sinon le motif de l'échec.</summary>
    public static Task<string?> EnvoyerAsync(string discussion, string texte, CancellationToken jeton)
        => EnvoyerAsync(discussion, texte, null, true, jeton);

    private static void Lancer(string? discussion, string texte, string? sujet, bool sonner)
    {
        if (discussion is null || Reglage(VariableJeton) is null) return;
        _ = Task.Run(async () =>
        {
            if (await EnvoyerAsync(discussion, texte, sujet, sonner, CancellationToken.None) is { } echec)
                Console.Error.WriteLine("avis Telegram non envoye : " + echec);
        });
    }

    private static async Task<string?> EnvoyerAsync(string discussion, string texte, string? sujet, bool sonner, CancellationToken jeton)
    {
        if (Reglage(VariableJeton) is not { } robot) return "Telegram n'est pas regle sur ce serveur";
        var message = new Dictionary<string, object> { ["chat_id"] = discussion, ["text"] = texte, ["disable_notification"] = !sonner };
        if (Sujet(sujet) is { } fil) message["message_thread_id"] = fil;
        var url = (Reglage(VariableUrl) ?? "https://api.telegram.org").TrimEnd('/') + "/bot" + robot + "/sendMessage";
        try
        {
            using var contenu = new StringContent(JsonSerializer.Serialize(message), Encoding.UTF8, "application/json");
            using var reponse = await Client.PostAsync(url, contenu, jeton).ConfigureAwait(false);
            using var corps = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync(jeton).ConfigureAwait(false));
            if (corps.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True) return null;
            return corps.RootElement.TryGetProperty("description", out var description) ? description.GetString() : $"Telegram a repondu {(int)reponse.StatusCode}";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return "Telegram injoignable : " + e.Message;
        }
    }

    /// <summary>Le numéro du sujet réglé sous ce nom, ou null.</summary>
    private static long? Sujet(string? nom)
    {
        if (nom is null || Reglage(VariableSujets) is not { } sujets) return null;
        foreach (var paire in sujets.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (paire.Split('=', 2) is [var cle, var valeur] && cle.Trim() == nom && long.TryParse(valeur, out var fil))
                return fil;
        return null;
    }
}
