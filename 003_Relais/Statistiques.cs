using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace ElneRel.Relais;

/// <summary>
/// Rend le passage de PC&nbsp;&agrave; PC visible.
/// </summary>
/// <remarks>
/// <para>C'est joindre vingt postes en m&ecirc;me temps qui rend les stress-tests utiles; avant, ce n'&eacute;tait qu'un sentiment.
/// On mesure deux choses d&eacute;livr&eacute;es par la flotte, le trafic &eacute;tabli en TCP et les datagrammes UDP, accompagn&eacute;s
/// des nombres instantan&eacute;s de PC et de sessions.</para>
/// <para>Le r&eacute;cit n'est pas un oscilloscope: un point toutes les cinq
/// minutes sur sept jours, &agrave; raison de quelques centaines de lignes, et rien n'est &eacute;crit par paquet.
/// Le compteur de trafic vit sur le chemin r&eacute;el mais se r&eacute;duit &agrave; un ajout atomique sur un champ; le reste
/// ne travaille qu'&agrave; chaque rep&egrave;re, l'&eacute;tat &eacute;tant calcul&eacute; &agrave; la demande.</para>
/// </remarks>
public sealed class Statistiques
{
    /// <summary>&Agrave; quelle cadence un point est remis au r&eacute;cit.</summary>
    public static readonly TimeSpan Periode = TimeSpan.FromMinutes(5);
    /// <summary>Dur&eacute;e de garde du r&eacute;cit: un point plus vieux d'une semaine en est retir&eacute;.</summary>
    public static readonly TimeSpan Garde = TimeSpan.FromDays(7);

    private readonly ConcurrentDictionary<long, LiaisonEnCours> _liaisons = new();
    private long _prochaine;
    private long _octetsTcp;
    private long _billetsUdp;
    private readonly ConcurrentDictionary<string, long> _bilans = new(StringComparer.Ordinal);

    private readonly List<Point> _historique;
    private readonly Lock _verrou = new();
    private readonly DateTime _demarrage = DateTime.UtcNow;
    private string _fichier;
    private (DateTime Quand, TimeSpan Cpu, long Tcp, long Udp, Dictionary<string, long> Bilans) _dernier;

    /// <summary>Charge le r&eacute;cit enregistr&eacute; sous ce nom.</summary>
    public Statistiques(string fichier)
    {
        _fichier = fichier;
        // Le r&eacute;cit survit au red&eacute;marrage: les jours pr&eacute;c&eacute;dents restent visibles, et c'est justement
        // ce qui permet de comparer avant et apr&egrave;s une mise &agrave; jour.
        _historique = Charger(_fichier);
        _dernier = (DateTime.UtcNow, Cpu(), 0, 0, new Dictionary<string, long>());
    }

    /// <summary>Nombre de sessions UDP reli&eacute;es, octets relay&eacute;s et inscriptions UDP.</summary>
    public Func<(int Sessions, long Octets, long Inscriptions)>? Udp { get; set; }
    /// <summary>Nombres instantan&eacute;s de PC connect&eacute;s, libres et absorb&eacute;s, dans cet ordre.
    /// Fournis de l'ext&eacute;rieur car la table des PC relayeurs n'appartient pas &agrave; ce casier.</summary>
    public Func<(int PcConnectes, int EnReserve, int Sessions)> Instant { get; set; } = () => (0, 0, 0);

    private static TimeSpan Cpu() => Process.GetCurrentProcess().TotalProcessorTime;

    // Une corruption du fichier, ou son absence, ne doit pas empêcher le relais de démarrer.
    private static List<Point> Charger(string fichier)
    {
        try { return Stockage.Courant.LireListe<Point>("stats", fichier); }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException) { return new(); }
    }

    /// <summary>Ouvre une liaison entre un technicien et un PC, par code ou non, et rend son identifiant.</summary>
    public long Debut(string technicien, string pc, bool parCode)
    {
        var identifiant = Interlocked.Increment(ref _prochaine);
        _liaisons[identifiant] = new(technicien, pc, parCode);
        return identifiant;
    }

    /// <summary>Le volume relay&eacute; sur une liaison, ajout&eacute; aussi au total TCP.</summary>
    public void Octets(long liaison, int octets)
    {
        Interlocked.Add(ref _octetsTcp, octets);
        if (_liaisons.TryGetValue(liaison, out var l)) Interlocked.Add(ref l.Octets, octets);
    }

    /// <summary>Fermeture d'une liaison.</summary>
    public void Fin(long liaison) => _liaisons.TryRemove(liaison, out _);

    /// <summary>Y a-t-il une liaison ouverte sur ce poste&nbsp;?</summary>
    public bool EnCoursSur(string pc) => _liaisons.Values.Any(
        l => string.Equals(l.Pc, pc, StringComparison.OrdinalIgnoreCase));

    /// <summary>Un datagramme a quitt&eacute; le relais vers un PC, donc du trafic r&eacute;ellement livr&eacute;.</summary>
    public void Billet() => Interlocked.Increment(ref _billetsUdp);

    /// <summary>Genres que le relais &eacute;met, et donc les seuls accept&eacute;s&nbsp;: un inconnu ouvrirait une colonne
    /// au r&eacute;cit pour rien.</summary>
    public static readonly string[] GenresBilan =
        ["direct", "relais-udp", "serveur"];

    /// <summary>Compte un bilan de ce genre; un genre inconnu est refus&eacute;.</summary>
    public bool Bilan(string genre)
    {
        if (genre is null || !GenresBilan.Contains(genre)) return false;
        _bilans.AddOrUpdate(genre, 1, (_, n) => n + 1);
        return true;
    }

    /// <summary>Volume TCP relay&eacute; depuis le d&eacute;marrage.</summary>
    public long OctetsTcp => Interlocked.Read(ref _octetsTcp);

    /// <summary>Calcule le rep&egrave;re depuis le pr&eacute;c&eacute;dent et l'ajoute au r&eacute;cit.</summary>
    public Point Noter(DateTime? maintenant = null)
    {
        var (pcConnectes, enReserve, sessions) = Instant();
        using var __ = _verrou.EnterScope();
        var quand = maintenant ?? DateTime.UtcNow;
        var cpu = Cpu();
        var (udpSessions, udpOctets, _) = Udp?.Invoke() ?? (0, 0L, 0L);
        var bilans = new Dictionary<string, long>(_bilans);
        double duree = Math.Max(1, (quand - _dernier.Quand).TotalSeconds);
        var r = new Point(quand, pcConnectes, _liaisons.Count, sessions,
            OctetsTcp - _dernier.Tcp, udpOctets - _dernier.Udp, udpSessions,
            Math.Round(100 * (cpu - _dernier.Cpu).TotalSeconds / duree / Environment.ProcessorCount, 1),
            Environment.WorkingSet / (1024 * 1024),
            // Par espèce, sans quoi le bilan mêle le chemin direct qui fonctionne avec celui où tout tombe.
            (int)(Grain(bilans, "direct")),
            (int)(Grain(bilans, "relais-udp")), (int)(Grain(bilans, "serveur")));
        _dernier = (quand, cpu, OctetsTcp, udpOctets, bilans);
        _historique.Add(r);
        long Grain(Dictionary<string, long> n, string genre) =>
            n.GetValueOrDefault(genre) - _dernier.Bilans.GetValueOrDefault(genre);

        _historique.RemoveAll(p => p.Quand < quand - Garde);
        try { Stockage.Courant.EcrireListe("stats", _fichier, _historique, p => p.Quand.ToString("O", CultureInfo.InvariantCulture)); }
        catch (Exception ex) when (ex is IOException or DbUpdateException or InvalidOperationException) { }
        return r;
    }

    /// <summary>D&eacute;p&ocirc;t p&eacute;riodique d'un rep&egrave;re, dans sa propre t&acirc;che.</summary>
    public async Task NoterAsync(CancellationToken jeton)
    {
        using var horloge = new PeriodicTimer(Periode);
        try { while (await horloge.WaitForNextTickAsync(jeton).ConfigureAwait(false)) Noter(); }
        catch (OperationCanceledException) { }
    }

    /// <summary>L'&eacute;tat tel qu'il est relev&eacute;, sans remettre quoi que ce soit &agrave; z&eacute;ro&nbsp;: consulter peut se faire &agrave; chaque rafra&icirc;chissement.</summary>
    public Etat Lire()
    {
        var maintenant = DateTime.UtcNow;
        var processus = Process.GetCurrentProcess();
        var (udpSessions, udpOctets, udpInscriptions) = Udp?.Invoke() ?? (0, 0L, 0L);
        var (pcConnectes, enReserve, sessions) = Instant();
        List<Point> historique;
        double cpu;
        long tcpHeure, udpHeure;
        using (_verrou.EnterScope())
        {
            historique = [.. _historique];
            cpu = Math.Round(100 * (Cpu() - _dernier.Cpu).TotalSeconds
                / Math.Max(1, (maintenant - _dernier.Quand).TotalSeconds) / Environment.ProcessorCount, 1);
            var heure = historique.Where(p => p.Quand > maintenant.AddHours(-1)).ToList();
            tcpHeure = heure.Sum(p => p.OctetsTcp) + OctetsTcp - _dernier.Tcp;
            udpHeure = heure.Sum(p => p.OctetsUdp) + udpOctets - _dernier.Udp;
        }
        return new(maintenant, Identite.Libelle, _demarrage,
            Environment.ProcessorCount, processus.WorkingSet64 / (1024 * 1024),
            // La m&eacute;moire &quot;libre&quot; de Linux ne baisse jamais: buffers et cache de page sont pris par l'OS
            // et rendables &agrave; la demande, pas une fuite. La m&eacute;moire g&eacute;r&eacute;e est donc relev&eacute;e &agrave; c&ocirc;t&eacute;.
            GC.GetTotalMemory(false) / (1024 * 1024),
            GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024),
            processus.Threads.Count, cpu, pcConnectes, enReserve, sessions,
            [.. _liaisons.Values.OrderBy(l => l.Debut).Select(l => new Liaison(l.Technicien, l.Pc, l.Debut, l.ParCode, Interlocked.Read(ref l.Octets)))],
            OctetsTcp, tcpHeure, udpSessions, udpOctets, udpHeure, udpInscriptions, Interlocked.Read(ref _billetsUdp),
            new Dictionary<string, long>(_bilans), historique);
    }

    private sealed class LiaisonEnCours(string technicien, string pc, bool parCode)
    {
        public readonly DateTime Debut = DateTime.UtcNow;
        public long Octets;
        public readonly string Technicien = technicien, Pc = pc;
        public readonly bool ParCode = parCode;
    }

    /// <summary>Une liaison en cours, pr&ecirc;te &agrave; afficher.</summary>
    public sealed record Liaison(string Technicien, string Pc, DateTime Debut, bool ParCode, long Octets);
    /// <summary>Un rep&egrave;re du r&eacute;cit.</summary>
    public sealed record Point(DateTime Quand, int PcConnectes, int Liaisons, int SessionsTechniciens,
        long OctetsTcp, long OctetsUdp, int SessionsUdp, double Cpu, long MemoireMo,
        // Les trois derniers ont un défaut&nbsp;: un rep&egrave;re peut &ecirc;tre construit sans les bilans.
        int Direct = 0, int RelaisUdp = 0, int Serveur = 0);
    /// <summary>L'&eacute;tat instantan&eacute; et le r&eacute;cit complet.</summary>
    public sealed record Etat(DateTime Quand, string Version, DateTime Demarrage,
        int Coeurs, long MemoireMo, long MemoireGeree, long MemoireDisponibleMo,
        int Threads, double Cpu, int PcConnectes, int SessionsEnReserve, int SessionsTechniciens, List<Liaison> Liaisons,
        long OctetsTcp, long OctetsTcpHeure, int SessionsUdp, long OctetsUdp, long OctetsUdpHeure, long InscriptionsUdp, long BilletsUdp,
        Dictionary<string, long> Bilans, List<Point> Historique);
}
