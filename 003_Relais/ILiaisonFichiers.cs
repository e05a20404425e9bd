namespace ElneRel.Relais;

/// <summary>
/// Une liaison de console vers le PC, le temps d'un échange de fichiers : une requête et sa
/// réponse, un envoi (put) ou une réception (get). <see cref="LiaisonConsole"/> l'implémente.
/// </summary>
public interface ILiaisonFichiers : IAsyncDisposable
{
    /// <summary>Une requête, une réponse.</summary>
    Task<Reponse> EchangerAsync(Requete requete, CancellationToken jeton);

    /// <summary>Envoie <paramref name="source"/> en blocs après la réponse « prêt » ; rend la réponse finale.</summary>
    Task<Reponse> EnvoyerAsync(Requete requete, Stream source, CancellationToken jeton);

    /// <summary>
    /// Reçoit les blocs qui suivent la réponse dans <paramref name="destination"/>. Avant le premier
    /// bloc, <paramref name="entete"/> reçoit l'en-tête et la position d'où part l'envoi
    /// (<see cref="ConsoleServeur.Depuis"/> de <see cref="Requete.Decalage"/> et de la taille annoncée).
    /// </summary>
    Task<Reponse> RecevoirAsync(Requete requete, Stream destination, CancellationToken jeton,
        Action<(Reponse Entete, long Depuis)>? entete = null);
}
