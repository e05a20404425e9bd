namespace ElneRel.Relais;

/// <summary>
/// Ouvre une connexion sous un delai initial. Chaque fois qu'un accord de chiffrement en cours
/// est annonce pour ce client, le delai est reporte a ce qui reste de l'accord plus la marge.
/// <paramref name="ouvrir"/> recoit le jeton du delai ; <paramref name="accordCommence"/> est
/// appele une seule fois, a la premiere annonce.
/// </summary>
public static class AttenteConnexion
{
    public static async Task<T> OuvrirAsync<T>(
        string client,
        TimeSpan delaiInitial,
        TimeSpan marge,
        Func<CancellationToken, Task<T>> ouvrir,
        CancellationToken annuler,
        Action? accordCommence = null)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(annuler);
        delai.CancelAfter(delaiInitial);
        var commence = 0;
        Action<string, TimeSpan> observer = (c, reste) =>
        {
            if (c != client)
            {
                return;
            }

            try
            {
                // L'annonce peut arriver alors que la source du delai est deja liberee.
                delai.CancelAfter(reste + marge);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (Interlocked.Exchange(ref commence, 1) == 0)
            {
                accordCommence?.Invoke();
            }
        };
        ChiffrementBout.AttenteAccord += observer;
        try
        {
            return await ouvrir(delai.Token).ConfigureAwait(false);
        }
        finally
        {
            ChiffrementBout.AttenteAccord -= observer;
        }
    }
}
