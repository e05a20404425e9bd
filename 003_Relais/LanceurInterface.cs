using System.Diagnostics;
using System.ComponentModel;
using System.Security.Principal;
using ElneRel.Protocole;

namespace ElneRel.Relais;

/// <summary>
/// Lance l'interface de la personne dans sa session, et la relance si elle disparaît,
/// tant que le cadran doit rester affiché.
/// </summary>
/// <remarks>
/// Le lanceur ne montre rien lui-même : c'est l'interface qu'il met en route qui affiche
/// le cadran. Un lancement qui n'aboutit pas attend de plus en plus longtemps avant
/// d'être retenté.
/// </remarks>
public sealed partial class LanceurInterface(
    uint session,
    Action<string> noter,
    string? executable = null,
    string? canal = null)
{
    private readonly uint _session = session;
    private readonly Action<string> _noter = noter;

    /// <summary>
    /// L'image de l'interface, celle du programme en cours par défaut. Une autre image
    /// peut être donnée.
    /// </summary>
    private readonly string _executable = executable ?? Environment.ProcessPath!;

    /// <summary>Le processus de l'interface en marche.</summary>
    private Process? _interface;
    private SecurityIdentifier? _compte;
    private long _lanceA;
    private long _pauseJusqua;
    private int _echecs;

    /// <summary>Le numéro du processus de l'interface en cours, 0 s'il n'y en a pas.</summary>
    private int _pid;

    /// <summary>Le canal passé au lanceur, nul s'il n'est pas donné.</summary>
    private readonly string? _canal = canal;

    /// <summary>La cause du dernier problème signalé, nulle quand l'interface est en ordre.</summary>
    private string? _probleme;

    /// <summary>La dernière cause inscrite à la trace et quand : la même cause n'est réinscrite qu'au bout de dix minutes.</summary>
    private string? _problemeNote;
    private long _problemeNoteA;

    private bool _connecteeVue;

    public static bool Possible { get; set; }

    /// <summary>La cause du problème affiché, nulle quand l'interface de la personne est normale.</summary>
    public string? Probleme => Volatile.Read(ref _probleme);

    /// <summary>Nomme le problème à signaler : inscrit à la trace (une fois par cause, avec une relance toutes les dix minutes tant qu'elle tient) et, s'il y a lieu, alerte adressée au PC.</summary>
    private void Signaler(string cause, bool alerter)
    {
        Volatile.Write(ref _probleme, cause);
        long maintenant = Environment.TickCount64;
        if (cause != _problemeNote || maintenant - _problemeNoteA > 600_000)
        {
            _problemeNote = cause;
            _problemeNoteA = maintenant;
            _noter("ALARME interface de la personne : " + cause);
        }

        if (alerter)
        {
            AlertePc.Signaler("interface", $"{cause} (agent {Identite.Libelle}, {Path.GetFileName(_executable)})");
        }
    }

    /// <summary>L'interface est rebranchée : la trace le note une fois.</summary>
    private void Resolu()
    {
        if (Volatile.Read(ref _probleme) is not null)
        {
            _noter("interface de la personne : de nouveau connectee a l'agent");
        }

        Volatile.Write(ref _probleme, null);
        _problemeNote = null;
    }

    /// <summary>Dit si l'interface est connectée ; vrai par défaut.</summary>
    public Func<bool> Connectee { get; init; } = () => true;

    /// <summary>Départs de l'interface, bornés aux dix dernières minutes.</summary>
    private readonly Queue<long> _sorties = [];

    /// <summary>
    /// Vrai quand l'interface en est à plus de cinq départs en dix minutes ; les départs
    /// plus anciens sont retirés de la file.
    /// </summary>
    public static bool TropDArrets(Queue<long> sorties, long maintenant)
    {
        while (sorties.Count > 0 && maintenant - sorties.Peek() > 600_000)
        {
            sorties.Dequeue();
        }

        return sorties.Count > 5;
    }

    /// <summary>Le processus de l'interface en marche, 0 s'il n'y en a pas.</summary>
    public uint Pid => unchecked((uint)Volatile.Read(ref _pid));

    /// <summary>
    /// L'attente avant la prochaine tentative après `echecs` lancements qui ratent :
    /// deux, quatre, huit secondes et ainsi de suite, au plus une minute.
    /// </summary>
    public static TimeSpan Pause(int echecs) =>
        TimeSpan.FromSeconds(Math.Min(60, 1 << Math.Clamp(echecs, 1, 6)));

    /// <summary>Lance l'interface tant qu'il faut un cadran, hors Windows (tests) sans rien faire.</summary>
    public Task TournerAsync(CancellationToken jeton) =>
        OperatingSystem.IsWindows() ? Task.Run(async () =>
        {
            while (!jeton.IsCancellationRequested)
            {
                try
                {
                    if (OperatingSystem.IsWindows())
                    {
                        Tour();
                    }
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException)
                {
                    // L'image de l'interface est introuvable ou la session a disparu entre
                    // les deux appels : une pause bornée et on retente, sans jamais propager
                    // l'échec — le lanceur doit tenir pour la durée du service.
                    _echecs++;
                    _pauseJusqua = Environment.TickCount64 + (long)Pause(_echecs).TotalMilliseconds;
                    Signaler("lancement impossible : " + e.Message, alerter: true);
                }

                try
                {
                    await Task.Delay(1_000, jeton).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, CancellationToken.None) : Task.CompletedTask;

    private void Oublier()
    {
        _interface?.Dispose();
        _interface = null;
        _compte = null;
        Volatile.Write(ref _pid, 0);
    }

    /// <summary>Délai maximal de connexion de l'interface.</summary>
    public static readonly TimeSpan ConnexionMax = TimeSpan.FromSeconds(45);
}
