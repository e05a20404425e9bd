using System.Collections.Concurrent;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// Tient la promesse faite aux clients : chaque session a une fin de validité du billet
/// (<c>FinBillet</c>), et le service la surveille pendant que la liaison vit. Le renouvellement
/// périodique repousse l'instant sans interrompre personne ; un refus du relais coupe la session,
/// et l'instant passé sans billet renouvelé la coupe aussi.
///
/// Les liaisons d'un identifiant sont tenues ensemble : la surveillance du billet et la coupure
/// sont partagées.
///
/// L'octroi administrateur signé porté par le billet est retenu par identifiant, et gardé en
/// mémoire sur disque quand un chemin est fourni ; fermé ou retiré, l'identifiant reprend ses
/// pouvoirs ordinaires.
/// </summary>
public sealed partial class GardienLimite
{
    private sealed class Suivie
    {
        public DateTime FinBillet;
        public int Liaisons;
        public readonly CancellationTokenSource Coupure = new();
    }

    private sealed class Admin
    {
        public DateTime? OctroiServeur;
        public DateTime? Octroi;
        public DateTime? DerniereAdmin;
        public DateTime? RevoqueJusqua;
        public DateTime RecuA;
    }

    private readonly Func<string, CancellationToken, Task<DateTime?>> _renouveler;
    private readonly Func<DateTime> _maintenant;
    private readonly string? _memoire;
    private readonly Func<string, bool>? _fichierSur;
    private readonly Action<string>? _noter;
    private readonly Lock _verrouMemoire = new();
    private readonly ConcurrentDictionary<string, Admin> _admin = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Suivie> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _liens = new(StringComparer.Ordinal);
    private bool _charge;
    private DateTime? _refuserJusqua;
    private DateTime? _retraitLocal;

    public GardienLimite(
        Func<string, CancellationToken, Task<DateTime?>> renouveler,
        Func<DateTime>? horloge = null,
        string? consommes = null,
        Func<string, bool>? fichierSur = null,
        bool precieux = false,
        Action<string>? echec = null
    )
    {
        _renouveler = renouveler;
        _maintenant = horloge ?? (() => DateTime.UtcNow);
        _memoire = consommes;
        _fichierSur = fichierSur;
        _noter = echec;
        // Mode fermé : aucun octroi administrateur n'est accepté.
        _refuserJusqua = precieux ? DateTime.MaxValue : null;
    }

    private static DateTime? Max(DateTime? a, DateTime? b) =>
        a is null ? b
        : b is null ? a
        : a.Value > b.Value ? a.Value
        : b.Value;

    /// <summary>Relit une fois les octrois et le retrait local gardés en mémoire, quand un chemin est
    /// fourni : un octroi déjà reçu avant un redémarrage ne rouvre rien.</summary>
    private void Charger()
    {
        lock (_verrouMemoire)
        {
            if (_charge)
            {
                return;
            }
            _charge = true;
            if (_memoire is null || !File.Exists(_memoire) || _fichierSur?.Invoke(_memoire) == false)
            {
                return;
            }
            try
            {
                Contenu? contenu = JsonSerializer.Deserialize<Contenu>(File.ReadAllBytes(_memoire));
                foreach ((string identifiant, Garde garde) in contenu?.Octrois ?? [])
                {
                    _admin.TryAdd(identifiant, new Admin
                    {
                        OctroiServeur = garde.OctroiServeur,
                        RevoqueJusqua = garde.RevoqueJusqua,
                        RecuA = garde.RecuA,
                    });
                }
                _retraitLocal = Max(_retraitLocal, contenu?.RetraitLocal);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                _noter?.Invoke($"outils d'administration consommes illisibles ({ex.Message}) : on repart de rien");
            }
        }
    }

    /// <summary>Écrit les octrois et le retrait local dans la mémoire, quand un chemin est fourni.</summary>
    private void Enregistrer()
    {
        if (_memoire is null)
        {
            return;
        }
        lock (_verrouMemoire)
        {
            try
            {
                Dictionary<string, Garde> octrois = _admin.ToDictionary(
                    e => e.Key,
                    e =>
                    {
                        lock (e.Value)
                        {
                            return new Garde(e.Value.OctroiServeur, e.Value.RevoqueJusqua, e.Value.RecuA);
                        }
                    }
                );
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_memoire))!);
                string temporaire = _memoire + ".tmp";
                File.Delete(temporaire);
                using (FileStream flux = new(temporaire, FileMode.CreateNew, FileAccess.Write))
                {
                    flux.Write(JsonSerializer.SerializeToUtf8Bytes(new Contenu(octrois, _retraitLocal)));
                }
                File.Move(temporaire, _memoire, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SystemException)
            {
                // Mémoire non écrite : l'état reste tenu dans le processus.
            }
        }
    }

    /// <summary>
    /// Pose un octroi administrateur signé pour un identifiant ; sans effet s'il n'est pas plus récent
    /// que celui qui tient déjà, que le retrait de l'identifiant ou que la fermeture en cours. Une
    /// ouverture antérieure au retrait local est ignorée.
    /// </summary>
    public void PoserAdmin(string identifiant, DateTime? octroi, DateTime? ouverture = default)
    {
        if (octroi is not DateTime recu)
        {
            // Aucun octroi serveur : rien à poser.
            return;
        }
        Charger();
        // Ouverture plus ancienne que le retrait local.
        if (ouverture is DateTime ouvert && _retraitLocal is DateTime retraitLocal && ouvert <= retraitLocal)
        {
            return;
        }
        // Octroi serveur refermé : il ne rouvre rien.
        if (_refuserJusqua is DateTime fermeture && recu <= fermeture)
        {
            return;
        }
        Admin suivi = _admin.GetOrAdd(identifiant, _ => new Admin());
        lock (suivi)
        {
            if (suivi.OctroiServeur is DateTime deja && recu <= deja)
            {
                return;
            }
            if (suivi.RevoqueJusqua is DateTime refus && recu <= refus)
            {
                return;
            }
            suivi.OctroiServeur = recu;
            suivi.Octroi = suivi.RecuA = _maintenant();
            suivi.DerniereAdmin = null;
        }
        Enregistrer();
    }

    /// <summary>Vrai tant que l'octroi posé pour l'identifiant n'est pas dépassé.</summary>
    public bool AdminOuvert(string identifiant)
    {
        Charger();
        if (!_admin.TryGetValue(identifiant, out Admin? suivi))
        {
            return false;
        }
        lock (suivi)
        {
            return SessionLimitee.AdminOuvert(suivi.Octroi, suivi.DerniereAdmin, _maintenant());
        }
    }

    /// <summary>Note une action administrateur pour un identifiant dont l'octroi est ouvert.</summary>
    public void NoterAdmin(string identifiant)
    {
        Charger();
        if (_admin.TryGetValue(identifiant, out Admin? suivi))
        {
            lock (suivi)
            {
                if (suivi.Octroi is not null)
                {
                    suivi.DerniereAdmin = _maintenant();
                }
            }
        }
    }

    /// <summary>Ferme la chaîne d'octroi : changement de mode, pouvoirs rendus.</summary>
    public void FermerAdmin(string identifiant)
    {
        Charger();
        if (_admin.TryGetValue(identifiant, out Admin? suivi))
        {
            lock (suivi)
            {
                suivi.Octroi = null;
            }
        }
    }

    /// <summary>
    /// Retire localement tous les octrois administrateur : seul un octroi serveur plus récent que
    /// celui retiré peut les rouvrir. Le retrait est gardé en mémoire.
    /// </summary>
    public void RevoquerAdmin()
    {
        Charger();
        _retraitLocal = _maintenant();
        foreach (Admin suivi in _admin.Values)
        {
            lock (suivi)
            {
                suivi.RevoqueJusqua =
                    suivi.OctroiServeur is DateTime recu
                    && (suivi.RevoqueJusqua is null || recu > suivi.RevoqueJusqua.Value)
                        ? recu
                        : suivi.RevoqueJusqua;
                suivi.Octroi = null;
            }
        }
        Enregistrer();
    }

    /// <summary>
    /// Durée depuis le dernier usage admin (ou depuis l'octroi), ou <c>null</c> sans octroi en vie.
    /// </summary>
    public TimeSpan? SansUsageAdmin(string identifiant)
    {
        Charger();
        if (!_admin.TryGetValue(identifiant, out Admin? suivi))
        {
            return null;
        }
        lock (suivi)
        {
            DateTime maintenant = _maintenant();
            return suivi.Octroi is not DateTime octroi
                || !SessionLimitee.AdminOuvert(suivi.Octroi, suivi.DerniereAdmin, maintenant)
                    ? null
                    : maintenant
                        - (
                            suivi.DerniereAdmin is DateTime dernier && dernier > octroi
                                ? dernier
                                : octroi
                        );
        }
    }

    /// <summary>Instance partagée entre les portes d'un processus relais.</summary>
    public static GardienLimite? Courant { get; set; }

    /// <summary>
    /// Ouvre une liaison sous la surveillance du billet de l'identifiant ; un billet plus lointain
    /// prolonge la surveillance. Le jeton rendu est partagé par toutes les liaisons de l'identifiant ;
    /// la libération de la liaison la décompte.
    /// </summary>
    public (CancellationToken Coupure, IDisposable Liaison) Entrer(
        string identifiant,
        DateTime finBillet
    )
    {
        Suivie suivi = _sessions.GetOrAdd(
            identifiant,
            _ => new Suivie { FinBillet = finBillet }
        );
        lock (suivi)
        {
            // Surveillance oubliée entre-temps (tour ou coupure) : on entre dans celle qui tient.
            if (!_sessions.TryGetValue(identifiant, out Suivie? tenue) || tenue != suivi)
            {
                return Entrer(identifiant, finBillet);
            }
            if (finBillet > suivi.FinBillet)
            {
                suivi.FinBillet = finBillet;
            }
            suivi.Liaisons++;
        }
        // Billet déjà dépassé à l'entrée : la coupure est immédiate.
        if (suivi.FinBillet <= _maintenant())
        {
            Couper(identifiant);
        }
        return (suivi.Coupure.Token, new Sortie(() =>
        {
            lock (suivi)
            {
                suivi.Liaisons--;
            }
        }));
    }

    /// <summary>Instant promis par le billet en cours pour l'identifiant.</summary>
    public DateTime? FinBillet(string identifiant) =>
        _sessions.TryGetValue(identifiant, out Suivie? suivi) ? suivi.FinBillet : null;

    /// <summary>Coupe toutes les liaisons de l'identifiant et oublie sa surveillance.</summary>
    public void Couper(string identifiant)
    {
        if (_sessions.TryRemove(identifiant, out Suivie? suivi))
        {
            try
            {
                suivi.Coupure.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Déjà relâché ; rien à couper.
            }
        }
    }

    /// <summary>Un tour de surveillance (testable sans minuterie) : renouvellement puis expiration au besoin.</summary>
    public async Task TourAsync(CancellationToken jeton)
    {
        foreach (KeyValuePair<string, Suivie> entree in _sessions.ToArray())
        {
            string id = entree.Key;
            Suivie suivi = entree.Value;
            DateTime? nouveau;
            bool repondu;
            try
            {
                nouveau = await _renouveler(id, jeton).ConfigureAwait(false);
                repondu = true;
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException
                or InvalidOperationException or System.Security.Authentication.AuthenticationException
                or TimeoutException)
            {
                // Relais injoignable juste maintenant : la liaison n'est pas coupée pour cela,
                // l'instant promis reste le seul arbitre.
                nouveau = null;
                repondu = false;
            }
            catch (OperationCanceledException) when (!jeton.IsCancellationRequested)
            {
                // Délai de réponse du relais dépassé : même sort qu'une panne.
                nouveau = null;
                repondu = false;
            }
            if (repondu && nouveau is null)
            {
                // Le relais a répondu et refuse le billet : la session se ferme.
                Couper(id);
                continue;
            }
            lock (suivi)
            {
                if (nouveau is DateTime renouvele && renouvele > suivi.FinBillet)
                {
                    suivi.FinBillet = renouvele;
                }
            }
            if (suivi.FinBillet <= _maintenant())
            {
                Couper(id);
            }
            else
            {
                lock (suivi)
                {
                    if (suivi.Liaisons <= 0 && !LienOuvert(id))
                    {
                        _sessions.TryRemove(KeyValuePair.Create(id, suivi));
                    }
                }
            }
        }
    }

    /// <summary>Lien direct ouvert pour l'identifiant : sa surveillance est gardée même sans liaison.</summary>
    public IDisposable LienDirect(string identifiant)
    {
        _liens.AddOrUpdate(identifiant, 1, (_, n) => n + 1);
        return new Sortie(() =>
            _liens.AddOrUpdate(identifiant, 0, (_, n) => Math.Max(0, n - 1))
        );
    }

    private bool LienOuvert(string identifiant) =>
        _liens.TryGetValue(identifiant, out int n) && n > 0;

    /// <summary>Sessions surveillées actuellement.</summary>
    public int Nombre => _sessions.Count;

    /// <summary>Boucle de surveillance périodique : un tour à chaque intervalle de renouvellement du billet.</summary>
    public async Task TournerAsync(CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(SessionLimitee.RenouvellementBillet, jeton).ConfigureAwait(false);
                await TourAsync(jeton).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private sealed record Garde(DateTime? OctroiServeur, DateTime? RevoqueJusqua, DateTime RecuA);

    private sealed record Contenu(Dictionary<string, Garde> Octrois, DateTime? RetraitLocal);

    private sealed class Sortie(Action action) : IDisposable
    {
        private int _fait;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _fait, 1) == 0)
            {
                action();
            }
        }
    }
}
