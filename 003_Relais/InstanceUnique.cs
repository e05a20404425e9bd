using System.IO.Pipes;
using System.Text;

namespace ElneRel.Relais;

/// <summary>Instance unique par utilisateur Windows : un double-clic de plus ne lance pas une
/// deuxième icône, il montre celle en place (lancement Windows au démarrage suivi d'un double-clic
/// en cours de journée, par exemple).</summary>
public sealed class InstanceUnique : IDisposable
{
    public const string Montrer = "montrer";
    public const string Quitter = "quitter";

    /// <summary>Mutex local à la session ; le tube est nommé par session et par utilisateur, une
    /// autre session ou un autre compte Windows ne voit pas celui-ci.</summary>
    private readonly Mutex _mutex;
    private readonly string _tube;
    private readonly Action<string> _commande;
    private readonly CancellationTokenSource _fin = new();

    private InstanceUnique(Mutex mutex, string tube, Action<string> commande)
    {
        _mutex = mutex; _tube = tube; _commande = commande;
        _ = Task.Run(EcouterAsync);
    }

    public const string NomRemote = "ElneRelRemote";   // nom commun : même session, un seul Remote à la fois (mutex ET tube)

    public static string Tube(string nom)
    {
        using var processus = System.Diagnostics.Process.GetCurrentProcess();
        return $"{nom}-{processus.SessionId}-{Environment.UserName}";
    }

    /// <summary>Prend les rênes, ou demande à l'instance en place de se montrer et rend null.</summary>
    public static InstanceUnique? Prendre(string nom, Action<string> commande)
    {
        var mutex = new Mutex(true, @"Local\" + nom, out bool principale);
        if (!principale)
        {
            // L'ancienne instance a pu se terminer sans rendre le mutex : AbandonedMutexException
            // vaut alors une prise acquise, pas un refus.
            try { principale = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { principale = true; }
        }
        if (principale) return new InstanceUnique(mutex, Tube(nom), commande);
        mutex.Dispose();
        Envoyer(nom, Montrer, TimeSpan.FromSeconds(5));
        return null;
    }

    /// <param name="delai">Jamais ConnectAsync/WaitForConnectionAsync sans bornes : un client dont
    /// l'instance s'éteint entre les tours pendrait sinon son thread à vie, et tout ordre plus tard.</param>
    public static bool Envoyer(string nom, string commande, TimeSpan delai)
    {
        DateTime finCourse = DateTime.UtcNow + delai;
        while (true)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", Tube(nom), PipeDirection.InOut,
                    PipeOptions.CurrentUserOnly);
                client.Connect((int)Math.Clamp((finCourse - DateTime.UtcNow).TotalMilliseconds, 50, 1000));
                var octets = Encoding.UTF8.GetBytes(commande + "\n");
                client.Write(octets); client.Flush();
                return client.ReadByte() == '+';
            }
            catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
            {
                // L'instance n'a pas encore levé son tube — une fraction de seconde après son Dispose.
                if (DateTime.UtcNow >= finCourse) return false;
                Thread.Sleep(100);
            }
        }
    }

    private async Task EcouterAsync()
    {
        while (!_fin.IsCancellationRequested)
        {
            try
            {
                await using var serveur = new NamedPipeServerStream(_tube, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await serveur.WaitForConnectionAsync(_fin.Token).ConfigureAwait(false);
                var ligne = new StringBuilder();
                var octet = new byte[1];
                using var delai = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
                delai.CancelAfter(TimeSpan.FromSeconds(5));
                while (ligne.Length < 64 && await serveur.ReadAsync(octet, delai.Token).ConfigureAwait(false) == 1
                       && octet[0] != '\n') ligne.Append((char)octet[0]);
                string commande = ligne.ToString().Trim();
                if (commande is Montrer or Quitter)
                {
                    serveur.WriteByte((byte)'+');   // accusé envoyé avant d'exécuter l'ordre
                    serveur.Flush();
                    try { _commande(commande); } catch (Exception e) when (e is not OutOfMemoryException) { }
                }
            }
            catch (OperationCanceledException) when (_fin.IsCancellationRequested) { break; }
            catch (Exception e) when (e is IOException or OperationCanceledException or UnauthorizedAccessException)
            {   // Tube rompu ou délai dépassé : on recrée le tube après une courte pause.
                await Task.Delay(200).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        _fin.Cancel();
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { /* mutex non détenu par ce thread */ }
        _mutex.Dispose();
    }
}
