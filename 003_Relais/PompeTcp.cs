using System.Net.Sockets;

namespace ElneRel.Relais;

/// <summary>
/// Recopier deux flux l'un vers l'autre jusqu'à ce qu'un sens s'arrête.
/// </summary>
/// <remarks>
/// Dès qu'un sens finit, l'autre est coupé : un relais qui attendrait l'autre moitié
/// resterait bloqué.
/// </remarks>
public static class PompeTcp
{
    /// <summary>
    /// Recopier dans les deux sens jusqu'à ce que l'un des deux finisse.
    /// </summary>
    /// <remarks>
    /// L'autre est <b>coupé</b>, pas attendu, pour ne pas rester bloqué sur un réseau muet.
    /// </remarks>
    public static async Task RelayerAsync(Stream a, Stream b, Action<string>? trace = null,
        CancellationToken jeton = default, Action<int>? compteurAller = null, Action<int>? compteurRetour = null)
    {
        using var arret = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        var sens1 = CopierAsync(a, b, arret.Token, compteurAller);
        var sens2 = CopierAsync(b, a, arret.Token, compteurRetour);
        var fini = await Task.WhenAny(sens1, sens2).ConfigureAwait(false);
        arret.Cancel(); // l'autre sens n'attend plus rien
        try { await Task.WhenAll(sens1, sens2).ConfigureAwait(false); }
        catch (Exception e) when (EstFinNormale(e)) { }
        trace?.Invoke("session terminee (" +
                      (fini == sens1 ? "cote client" : "cote equipement") + " en premier)");
    }

    private static async Task CopierAsync(Stream source, Stream destination, CancellationToken jeton,
        Action<int>? compteur = null)
    {
        var tampon = new byte[8192];
        while (!jeton.IsCancellationRequested)
        {
            var lus = await source.ReadAsync(tampon, jeton).ConfigureAwait(false);
            if (lus == 0)
            {
                return; // la source a fini
            }
            await destination.WriteAsync(tampon.AsMemory(0, lus), jeton).ConfigureAwait(false);
            await destination.FlushAsync(jeton).ConfigureAwait(false);
            compteur?.Invoke(lus);
        }
    }

    /// <summary>
    /// Les exceptions qui marquent simplement une session qui s'arrête.
    /// </summary>
    public static bool EstFinNormale(Exception e) => e
        is OperationCanceledException or SocketException or IOException or ObjectDisposedException;

    /// <summary>
    /// Lire exactement la taille de <paramref name="destination"/>, <c>false</c> si l'autre côté a fini trop tôt.
    /// </summary>
    public static async Task<bool> LireExactementAsync(Stream flux, Memory<byte> destination, CancellationToken jeton)
    {
        var lus = 0;
        while (lus < destination.Length)
        {
            var reste = await flux.ReadAsync(destination[lus..], jeton).ConfigureAwait(false);
            if (reste == 0)
            {
                return false;
            }
            lus += reste;
        }
        return true;
    }

    /// <summary>
    /// Couper proprement un socket maintenant que la session est finie.
    /// </summary>
    /// <remarks>
    /// <code>Shutdown</code> envoie un <b>FIN ordonné</b> avant la libération.
    /// </remarks>
    public static void Fermer(Socket? socket)
    {
        if (socket == null)
        {
            return;
        }
        try
        {
            if (socket.Connected)
            {
                socket.Shutdown(SocketShutdown.Both);
            }
        }
        catch (SocketException) { }
        socket.Dispose();
    }
}
