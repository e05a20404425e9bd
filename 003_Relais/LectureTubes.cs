using System.Text;

namespace ElneRel.Relais;

/// <summary>
/// Lit les sorties d'un programme lancé sur des fils à part : sans ça, un programme qui
/// remplit un tube bloque, et l'attente au-delà de son délai n'a plus d'effet. Les deux
/// tubes et la borne ensemble : l'attente s'arrête quand les deux sont clos ou le délai passé.
/// </summary>
internal static class LectureTubes
{
    /// <summary>Combien on attend par défaut la fin de la lecture des sorties d'un programme.</summary>
    public static readonly TimeSpan DelaiFin = TimeSpan.FromSeconds(5);

    /// <summary>Lit un tuyau jusqu'au bout sur un fil à part ; une erreur de lecture est observée pour ne pas rester en suspens.</summary>
    public static Task<string> Lire(TextReader lecteur)
    {
        Task<string> lecture = Task.Factory.StartNew(
            () => lecteur.ReadToEnd(),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        lecture.ContinueWith(
            t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        return lecture;
    }

    /// <summary>
    /// Les sorties récupérées : une lecture muette ou au ratage tracé, sans jamais tenir.
    /// Le traçage vient de l'appelant qui sait ce qu'il attend du programme. Le délai
    /// global se règle à l'appel ; un appel sans lui suit <see cref="DelaiFin"/>.
    /// </summary>
    public static (string Sortie, string Erreurs) Finir(Task<string> sortie, Task<string> erreur, string quoi, Action<string> tracer, TimeSpan? delai = null)
    {
        try
        {
            if (!Task.WaitAll([sortie, erreur], delai ?? DelaiFin))
            {
                Task<string>? casse = sortie.IsFaulted ? sortie : erreur.IsFaulted ? erreur : null;
                tracer(casse is not null
                    ? quoi + " : sorties illisibles (" + casse.Exception?.InnerException?.Message + ")"
                    : quoi + " : sorties incompletes, un programme lance par lui garde ses tubes ouverts");
            }
        }
        catch (AggregateException a)
        {
            tracer(quoi + " : sorties illisibles (" + a.InnerException?.Message + ")");
        }

        return (Texte(sortie), Texte(erreur));
    }

    /// <summary>Le texte une fois la lecture menée à sa fin, vide avant (lecture incomplète) et s'il y a eu un ratage.</summary>
    private static string Texte(Task<string> lecture) =>
        lecture.IsCompletedSuccessfully ? lecture.Result : "";

    /// <summary>
    /// Lit les sorties d'un programme sur un fil à part pour qu'il ne remplisse pas le
    /// tuyau ; ce qui est lu est gardé, jusqu'au plafond donné, pour la trace d'une panne.
    /// </summary>
    public static Suivi Suivre(TextReader lecteur, int plafond = int.MaxValue) => new(lecteur, plafond);

    /// <summary>
    /// Suit les lectures jusqu'à la fin du tuyau, pour qu'un programme ne se bloque pas sur
    /// un tuyau plein. Les premiers caractères lus sont gardés jusqu'au plafond ; le reste
    /// est lu et jeté.
    /// </summary>
    internal sealed class Suivi
    {
        private readonly int _plafond;
        private volatile bool _abandonne;
        private readonly StringBuilder _lu = new();

        /// <param name="lecteur">Tuyau à suivre, fermé une fois la dernière lecture faite.</param>
        /// <param name="plafond">Caractères de tête gardés pour la panne.</param>
        public Suivi(TextReader lecteur, int plafond = int.MaxValue)
        {
            _plafond = plafond;
            Fin = Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        char[] bloc = new char[4096];
                        int n;
                        while ((n = lecteur.Read(bloc, 0, bloc.Length)) > 0)
                        {
                            if (!_abandonne)
                            {
                                lock (_lu)
                                {
                                    if (!_abandonne && _lu.Length < _plafond)
                                    {
                                        _lu.Append(bloc, 0, Math.Min(n, _plafond - _lu.Length));
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        lecteur.Dispose();
                    }
                },
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);

            Fin.ContinueWith(
                t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>Close quand le tuyau est lu jusqu'au bout.</summary>
        public Task Fin { get; }

        /// <summary>Ce qui a été lu jusqu'ici, pour la trace d'une panne.</summary>
        public string Texte { get { lock (_lu) { return _lu.ToString(); } } }

        /// <summary>Caractères gardés en ce moment.</summary>
        public int Garde { get { lock (_lu) { return _lu.Length; } } }

        /// <summary>
        /// Plus rien n'est gardé : ce qui a été lu est jeté et la suite du tuyau est lue
        /// sans être accumulée.
        /// </summary>
        public void Abandonner()
        {
            _abandonne = true;
            lock (_lu)
            {
                _lu.Clear();
                _lu.Capacity = 0;
            }
        }
    }
}
