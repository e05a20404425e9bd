using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace ElneRel.Relais;

/// <summary>
/// Téléchargement d'un binaire publié par le serveur, par la liaison des agents (marque <c>T</c>) :
/// utile quand seul ce port passe. La demande est une ligne « nom [debut] » ; la réponse
/// « OK &lt;taille&gt; » suivie du fichier à partir de <c>debut</c>, ou « REFUS &lt;raison&gt; ».
/// </summary>
public static class TelechargementRelais
{
    /// <summary>Sert un fichier du dossier des téléchargements, au débit donné (octets par seconde) au plus.</summary>
    public static async Task ServirAsync(Stream flux, string? dossier, Action<string> trace, CancellationToken jeton, int octetsParSeconde)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(TimeSpan.FromSeconds(15));
        var demande = await Tunnel.LireLigneAsync(flux, delai.Token).ConfigureAwait(false);
        var champs = demande?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
        long debut = 0;
        string? refus = null;
        string? chemin = null;
        if (dossier == null)
            refus = "pas de telechargement sur ce serveur";
        else if (champs.Length is not (1 or 2) || champs[0] != Path.GetFileName(champs[0]) || champs[0].StartsWith('.')
                 || champs.Length == 2 && (!long.TryParse(champs[1], NumberStyles.None, CultureInfo.InvariantCulture, out debut)))
            refus = "demande invalide";
        else if (!File.Exists(chemin = Path.Combine(dossier, champs[0])))
            refus = "fichier inconnu : " + champs[0];
        if (refus != null)
        {
            trace($"telechargement refuse ({demande}) : {refus}");
            await flux.WriteAsync(Encoding.UTF8.GetBytes("REFUS " + refus + "\n"), jeton).ConfigureAwait(false);
            await flux.FlushAsync(jeton).ConfigureAwait(false);
            return;
        }

        await using var fichier = new FileStream(chemin!, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        debut = Math.Min(debut, fichier.Length);
        fichier.Position = debut;
        await flux.WriteAsync(Encoding.ASCII.GetBytes($"OK {fichier.Length.ToString(CultureInfo.InvariantCulture)}\n"), jeton).ConfigureAwait(false);
        var tampon = new byte[81920];
        var chrono = Stopwatch.StartNew();
        long envoyes = 0;
        int lus;
        while ((lus = await fichier.ReadAsync(tampon, jeton).ConfigureAwait(false)) > 0)
        {
            await flux.WriteAsync(tampon.AsMemory(0, lus), jeton).ConfigureAwait(false);
            envoyes += lus;
            // Au-delà du débit permis, on attend que le temps rattrape ce qui est parti.
            var avance = TimeSpan.FromSeconds((double)envoyes / octetsParSeconde) - chrono.Elapsed;
            if (avance > TimeSpan.Zero)
                await Task.Delay(avance, jeton).ConfigureAwait(false);
        }
        await flux.FlushAsync(jeton).ConfigureAwait(false);
        trace($"telechargement de {champs[0]} : {envoyes} octets envoyes");
    }
}
