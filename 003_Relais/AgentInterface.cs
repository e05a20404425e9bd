using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Threading.Channels;

namespace ElneRel.Relais;

/// <summary>L'agent du canal d'interface, dans le service : il sert le tube <see cref="CanalInterface.Nom"/> où
/// l'interface de la personne (<see cref="InterfaceDistante"/>) se branche, lui passe les techniciens connectés,
/// les messages, les demandes d'accord et l'activité, et reçoit ses réponses (Windows seulement).</summary>
public sealed class AgentInterface
{
    public static AgentInterface? Courant { get; private set; }

    private readonly uint _session;
    private readonly Action<string> _trace;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<CanalInterface.Ligne>> _attentes = new();
    private Channel<string>? _sortie;
    private long _prochainId;

    private AgentInterface(uint session, Action<string> trace) { _session = session; _trace = trace; }

    /// <summary>Démarre l'agent de la session donnée et branche les rappels de l'interface sur le canal ;
    /// hors Windows, il n'y a pas de canal.</summary>
    public static void Demarrer(uint session, Action<string> trace)
    {
        if (!OperatingSystem.IsWindows())
        {
            trace("agent d'interface : pas de canal hors Windows");
            return;
        }
        var agent = new AgentInterface(session, trace);
        Courant = agent;
        InterfaceClient.Accord = agent.AccordAsync;
        InterfaceClient.Autoriser = agent.AutoriserAsync;
        InterfaceClient.MessageTechnicienDe = (cle, texte) => agent.Ecrire(new CanalInterface.Ligne { T = "message", Cle = cle, Texte = texte });
        InterfaceClient.EcranNoirDistant = actif => agent.Ecrire(new CanalInterface.Ligne { T = "ecran-noir", Oui = actif });
        TechniciensConnectes.Change += agent.EcrireTechniciens;
        _ = Task.Run(agent.ServirAsync);
    }

    /// <summary>Ce que la personne voit faire en ce moment, passé au tiroir de l'interface.</summary>
    public void Activite(string texte) => Ecrire(new CanalInterface.Ligne { T = "activite", Texte = texte });

    private bool Ecrire(CanalInterface.Ligne ligne)
    {
        ligne.V = CanalInterface.Version;
        return CanalInterface.Refus(ligne, versAgent: false) is null
               && (_sortie?.Writer.TryWrite(CanalInterface.Ecrire(ligne)) ?? false);
    }

    private void EcrireTechniciens() => Ecrire(new CanalInterface.Ligne
    {
        T = "techniciens",
        Techniciens = [.. TechniciensConnectes.Liste().Select(CanalInterface.Ecrire)],
    });

    private async Task<ReponseAccord> AccordAsync(string technicien, TimeSpan duree, CancellationToken jeton)
    {
        var reponse = await DemanderAsync(new CanalInterface.Ligne { T = "accord", Nom = technicien, Ms = (long)duree.TotalMilliseconds }, jeton);
        return reponse is null ? new ReponseAccord(ChoixAccord.Refus) : CanalInterface.Reponse(reponse);
    }

    private async Task<bool> AutoriserAsync(string technicien)
        => (await DemanderAsync(new CanalInterface.Ligne { T = "autoriser", Nom = technicien }, CancellationToken.None))?.Oui == true;

    /// <summary>Pose une question à l'interface et attend sa réponse (même id) ; null sans interface.</summary>
    private async Task<CanalInterface.Ligne?> DemanderAsync(CanalInterface.Ligne question, CancellationToken jeton)
    {
        question.Id = Interlocked.Increment(ref _prochainId);
        var attente = new TaskCompletionSource<CanalInterface.Ligne>(TaskCreationOptions.RunContinuationsAsynchronously);
        _attentes[question.Id] = attente;
        try
        {
            if (!Ecrire(question)) return null;
            return await attente.Task.WaitAsync(jeton);
        }
        catch (OperationCanceledException)
        {
            Ecrire(new CanalInterface.Ligne { T = "fin", Id = question.Id });
            return null;
        }
        finally { _attentes.TryRemove(question.Id, out _); }
    }

    /// <summary>Une interface à la fois ; une interface partie laisse la place à la suivante.</summary>
    private async Task ServirAsync()
    {
        while (true)
        {
            try
            {
                await using var tube = NamedPipeServerStreamAcl.Create(CanalInterface.Nom, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, TubeService.SecuriteInteractive());
                await tube.WaitForConnectionAsync().ConfigureAwait(false);
                await UneInterfaceAsync(tube).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                _trace($"canal d'interface (session {_session}) : {e.Message}");
                await Task.Delay(2000).ConfigureAwait(false);
            }
        }
    }

    private async Task UneInterfaceAsync(NamedPipeServerStream tube)
    {
        using var fin = new CancellationTokenSource();
        var sortie = Channel.CreateBounded<string>(new BoundedChannelOptions(256)
        { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
        _sortie = sortie;
        var ecrire = Task.Run(async () =>
        {
            try
            {
                await foreach (var ligne in sortie.Reader.ReadAllAsync(fin.Token).ConfigureAwait(false))
                {
                    await tube.WriteAsync(Encoding.UTF8.GetBytes(ligne + "\n"), fin.Token).ConfigureAwait(false);
                    await tube.FlushAsync(fin.Token).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        }, CancellationToken.None);
        try
        {
            while (await TubeService.LireLigneAsync(tube, CanalInterface.LigneInterfaceMax, fin.Token).ConfigureAwait(false) is { } texte)
            {
                if (CanalInterface.Lire(texte, versAgent: true) is not { } l) continue;
                switch (l.T)
                {
                    case "bonjour":
                        Ecrire(new CanalInterface.Ligne { T = "bonjour" });
                        EcrireTechniciens();
                        break;
                    case "accord" or "autoriser":
                        if (_attentes.TryGetValue(l.Id, out var attente)) attente.TrySetResult(l);
                        break;
                    case "repondre": Dialogue.Repondre(l.Texte!, l.Cle); break;
                    case "terminer": TechniciensConnectes.Couper(l.Cle); break;
                    case "bloquer": TechniciensConnectes.Bloquer(); break;
                    case "ecran-noir-arreter": Dialogue.Confidentialite(false); break;
                    case "lever-refus":
                        RegleAccord.Pc.Lever();
                        EtatPc.Annoncer();
                        break;
                }
            }
        }
        finally
        {
            _sortie = null;
            sortie.Writer.TryComplete();
            foreach (var enCours in _attentes.Values) enCours.TrySetCanceled();
            await fin.CancelAsync().ConfigureAwait(false);
            await ecrire.ConfigureAwait(false);
        }
    }
}
