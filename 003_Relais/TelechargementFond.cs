using System.Security.Cryptography;

namespace ElneRel.Relais;

/// <summary>
/// Apporter le fond publié en local : le fichier d'une version est recopié dans un dossier de la machine,
/// avec ce qu'il faut pour arrêter et reprendre, et son empreinte SHA-256 est vérifiée avant qu'on le rende.
///
/// La progression est publiée par <see cref="Actuel"/> et l'événement <see cref="Change"/> ;
/// <see cref="Libelle"/> en donne le texte à afficher.
/// </summary>
public sealed partial class TelechargementFond
{
    private readonly string _dossier, _nom, _extension;
    private readonly Func<double?> _limite;
    private readonly Func<TimeSpan, CancellationToken, Task> _attendre;
    private readonly TimeSpan _blocage;
    private readonly Func<CancellationToken, Task>? _relire;

    private readonly object _verrou = new();
    private Visee? _visee;
    private CancellationTokenSource? _arret;
    private Task _travail = Task.CompletedTask;
    private Etat _etat;
    private int _urgents;
    private TaskCompletionSource _signal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource _reveil = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TelechargementFond(string dossier, string nom, string extension, Func<double?>? limite = null,
        Func<TimeSpan, CancellationToken, Task>? attendre = null, TimeSpan? blocage = null,
        Func<CancellationToken, Task>? relire = null)
    {
        _dossier = dossier;
        _nom = nom;
        _extension = extension;
        _limite = limite ?? (() => (double?)null);
        _attendre = attendre ?? Task.Delay;
        _blocage = blocage ?? TimeSpan.FromSeconds(90);
        _relire = relire;
    }

    public enum Etape { Rien, Telechargement, Verification, Pret, Attente, Echec }

    /// <summary>Instantané de la progression ; record struct pour rester comparable et ne pas allouer au
    /// fil du téléchargement.</summary>
    public readonly record struct Etat(Etape Etape, string Sha256, long Lus, long Total, double Debit,
        int Echecs, string? Raison)
    {
        public int? Pourcent => Total > 0 ? (int)Math.Min(100, Lus * 100 / Total) : null;
    }

    private sealed record Visee(string Sha256, Source Lire);

    /// <summary>Un flux de la version publiée. Le serveur peut ignorer la plage demandée : le flux est
    /// alors complet (Debut = 0).</summary>
    public delegate Task<Lecture> Source(long debut, CancellationToken jeton);

    /// <summary>Un flux de lecture seule sur la version publiée, et où il reprend.</summary>
    /// <remarks><c>Total</c> vaut 0 quand la longueur n'est pas connue — le flux court jusqu'à sa fin et
    /// le contrôle d'empreinte est le seul juge.</remarks>
    public sealed class Lecture : IAsyncDisposable
    {
        private readonly IDisposable? _liberer;

        public Lecture(Stream contenu, long debut, long total, IDisposable? liberer = null)
        {
            _liberer = liberer;
            Contenu = contenu;
            Debut = debut;
            Total = total;
        }

        public Stream Contenu { get; }
        public long Debut { get; }
        public long Total { get; }

        public async ValueTask DisposeAsync()
        {
            await Contenu.DisposeAsync().ConfigureAwait(false);
            _liberer?.Dispose();
        }
    }

    /// <summary>Le partiel tient le préfixe d'une autre version : la reprise n'a pas lieu, on repart de
    /// zéro — les autres échecs, eux, font Réessayer dans 5 s, 10 s, 20 s…, 900 s au plus.</summary>
    public sealed class PartielPerime : IOException
    {
        public PartielPerime()
        {
        }
    }

    public Etat Actuel
    {
        get
        {
            lock (_verrou) return _etat;
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex("^[0-9A-Fa-f]{64}$")]
    private static partial System.Text.RegularExpressions.Regex Hexa();

    public static bool EmpreinteValide(string? sha256) => sha256 is not null && Hexa().IsMatch(sha256);

    /// <summary>Pause avant le n-ième nouvel essai : 5 s, 10 s, 20 s, 40 s…, 900 s au plus.</summary>
    public static TimeSpan Delai(int echecs) =>
        TimeSpan.FromSeconds(Math.Min(900, 5 * Math.Pow(2, Math.Clamp(echecs - 1, 0, 20))));

    public static string? Libelle(Etat e) => e.Etape switch
    {
        Etape.Telechargement => e.Pourcent is int pourcent ? $"Mise à jour {pourcent} %" : "Mise à jour…",
        Etape.Verification => "Mise à jour : vérification…",
        Etape.Pret => "Prête à installer",
        Etape.Attente => "Mise à jour : nouvel essai bientôt",
        Etape.Echec => "Mise à jour : téléchargement à refaire",
        _ => null
    };

    /// <summary>Nom sur disque d'une version : le nom, le début de l'empreinte et l'extension.</summary>
    private string Final(string sha256) =>
        Path.Combine(_dossier, _nom + "-" + sha256[..16].ToUpperInvariant() + _extension);

    /// <summary>Demande la version de ce serveur ; remplace la visée et recommence le travail si besoin.</summary>
    public void Viser(string sha256, Source source)
    {
        if (!EmpreinteValide(sha256)) throw new ArgumentException("empreinte illisible", nameof(sha256));
        lock (_verrou)
        {
            if (_visee is not null && _visee.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase)
                && _etat.Etape is not Etape.Echec)
            {
                _visee = new Visee(_visee.Sha256, source); // le prochain essai tirera sur ce serveur-là
                _reveil.TrySetResult();
                return;
            }
            Demarrer(new Visee(sha256, source));
        }
        Prevenir();
    }

    /// <summary>Appelé sous <c>_verrou</c> : annule le travail en cours et en lance un nouveau, qui ne
    /// part qu'une fois le précédent fini.</summary>
    private void Demarrer(Visee visee)
    {
        _arret?.Cancel();
        CancellationTokenSource arret = new();
        Task avant = _travail; // la version encore en route finit (et se range) avant que celle-ci ne parte
        _arret = arret;
        _visee = visee;
        _etat = new Etat(Etape.Telechargement, visee.Sha256, 0, 0, 0, 0, null);
        Signaler();
        _travail = Task.Run(async () =>
        {
            await avant.ConfigureAwait(false);
            try { await ExecuterAsync(visee, arret.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (arret.IsCancellationRequested) { }
            catch (Exception ex) { Poser(new Etat(Etape.Echec, visee.Sha256, 0, 0, 0, 0, ex.Message), arret); }
        });
    }

    /// <summary>Plus rien à faire tourner : visée, travail en attente, fichiers locaux — tout repart
    /// proprement à la prochaine demande.</summary>
    public Task OublierAsync()
    {
        Task? avant;
        Task resultat;
        lock (_verrou)
        {
            _arret?.Cancel();
            _arret = null;
            _visee = null;
            _etat = default;
            Signaler();
            avant = _travail;
            resultat = _travail = Task.Run(async () =>
            {
                await avant.ConfigureAwait(false);
                Nettoyer();
            });
        }
        Prevenir();
        return resultat;
    }

    /// <summary>Le chemin du fond publié, en local — fini, même s'il a fallu repartir à zéro pour l'avoir.</summary>
    public async Task<string> AttendreAsync(IProgress<Etat>? avancement, CancellationToken jeton)
    {
        // Quelqu'un attend : les pauses entre essais sont ramenées à 3 s et le frein de débit est levé.
        Interlocked.Increment(ref _urgents);
        bool relance = false;
        try
        {
            // On réveille le travail qui dormirait entre deux essais : sans ça, le nouvel essai attendrait
            // la fin de la pause en cours.
            int echecsAvant;
            lock (_verrou)
            {
                echecsAvant = _etat.Etape is Etape.Attente or Etape.Telechargement ? _etat.Echecs : 0;
                _reveil.TrySetResult();
            }
            while (true)
            {
                Task signal;
                Etat etat;
                lock (_verrou)
                {
                    signal = _signal.Task;
                    etat = _etat;
                }
                jeton.ThrowIfCancellationRequested();
                avancement?.Report(etat);
                if (etat.Echecs < echecsAvant) echecsAvant = 0;
                switch (etat.Etape)
                {
                    case Etape.Rien:
                        throw new InvalidOperationException("aucune version à télécharger");
                    case Etape.Pret:
                        string fichier = Final(etat.Sha256);
                        if (await BonAsync(fichier, etat.Sha256, jeton).ConfigureAwait(false))
                            return fichier;
                        Effacer(fichier); // le fichier local ne correspond plus : on refait
                        Refaire(etat, ref relance);
                        continue;
                    case Etape.Echec:
                        Refaire(etat, ref relance);
                        continue;
                    case Etape.Attente:
                        // Trois échecs de plus depuis le début de l'attente : on laisse tomber.
                        if (etat.Echecs >= echecsAvant + 3) throw new IOException(etat.Raison ?? "téléchargement impossible");
                        break;
                }
                await signal.WaitAsync(jeton).ConfigureAwait(false);
            }
        }
        finally { Interlocked.Decrement(ref _urgents); }
    }

    /// <summary>Relance une fois la version visée ; un second échec est rendu à l'appelant.</summary>
    private void Refaire(Etat etat, ref bool relance)
    {
        if (relance) throw new IOException(etat.Raison ?? "téléchargement impossible");
        relance = true;
        lock (_verrou)
        {
            if (_visee is not null) Demarrer(_visee);
        }
        Prevenir();
    }

    private async Task ExecuterAsync(Visee visee, CancellationToken jeton)
    {
        Directory.CreateDirectory(_dossier);
        string sha = visee.Sha256, final = Final(sha), partiel = final + ".partiel";
        Nettoyer(final, partiel); // tout autre fichier du dossier est le reste d'une autre version

        if (File.Exists(final))
        {
            Poser(new Etat(Etape.Verification, sha, 0, 0, 0, 0, null), jeton);
            if (await BonAsync(final, sha, jeton).ConfigureAwait(false))
            {
                Poser(new Etat(Etape.Pret, sha, 0, 0, 0, 0, null), jeton);
                return;
            }
            Effacer(final); // un vieux fond ou un fichier manipulé : on n'y revient pas
        }

        int echecs = 0, empreintes = 0;
        bool premier = true;
        while (true)
        {
            jeton.ThrowIfCancellationRequested();
            long avant = Taille(partiel);
            string raison;
            try
            {
                // Au premier tour, un partiel déjà présent est mis à l'épreuve avant toute lecture réseau :
                // son empreinte dit s'il est déjà complet.
                bool local = premier && avant > 0 && await BonAsync(partiel, sha, jeton).ConfigureAwait(false);
                premier = false;
                if (!local)
                {
                    await LireAsync(sha, partiel, jeton).ConfigureAwait(false);
                    Poser(new Etat(Etape.Verification, sha, Taille(partiel), Taille(partiel), 0, 0, null), jeton);
                    local = await BonAsync(partiel, sha, jeton).ConfigureAwait(false);
                }
                if (local)
                {
                    long total = Taille(partiel);
                    File.Move(partiel, final, overwrite: true);
                    Poser(new Etat(Etape.Pret, sha, total, total, 0, 0, null), jeton);
                    return;
                }
                Effacer(partiel);
                // Trois empreintes fausses de suite : le fichier publié n'a pas l'empreinte annoncée, on cesse.
                // Après la première, on relit ce qui est publié avant de réessayer.
                if (++empreintes >= 3)
                {
                    Poser(new Etat(Etape.Echec, sha, 0, 0, 0, echecs, "le fichier téléchargé ne correspond pas à la version publiée (empreinte différente)"), jeton);
                    return;
                }
                raison = "le fichier téléchargé ne correspond pas à la version publiée (empreinte différente)";
                if (empreintes == 1 && _relire is not null)
                {
                    await _relire(jeton).ConfigureAwait(false);
                    jeton.ThrowIfCancellationRequested();
                }
            }
            catch (PartielPerime) when (avant > 0)
            {
                Effacer(partiel); // refaire depuis zéro n'est pas un échec de plus pour l'attente
                continue;
            }
            catch (Exception ex) when (!jeton.IsCancellationRequested) { raison = ex.Message; }
            echecs = Taille(partiel) > avant ? 1 : echecs + 1; // des octets sont là : la pause redescend
            long lus = Taille(partiel);
            Etat attente = Actuel;
            Poser(new Etat(Etape.Attente, sha, lus, attente.Total, 0, echecs, raison), jeton);
            await PatienterAsync(echecs, jeton).ConfigureAwait(false);
        }
    }

    /// <summary>Dort le <see cref="Delai"/>, ramené à 3 s si quelqu'un attend ; un réveil (nouveau serveur,
    /// attente urgente) l'écourte.</summary>
    private async Task PatienterAsync(int echecs, CancellationToken jeton)
    {
        Task reveil;
        lock (_verrou)
        {
            _reveil = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            reveil = _reveil.Task;
        }
        TimeSpan delai = Delai(echecs);
        if (Volatile.Read(in _urgents) > 0 && delai > TimeSpan.FromSeconds(3)) delai = TimeSpan.FromSeconds(3);
        await Task.WhenAny(_attendre(delai, jeton), reveil).ConfigureAwait(false);
        jeton.ThrowIfCancellationRequested();
    }

    /// <summary>Lit le fichier publié et le met à la suite de ce qui est déjà en local ; la progression
    /// est publiée toutes les 250 ms au plus.</summary>
    private async Task LireAsync(string sha, string partiel, CancellationToken jeton)
    {
        long debut = Taille(partiel);
        using CancellationTokenSource guet = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        try
        {
            guet.CancelAfter(_blocage);
            Source lire;
            lock (_verrou) lire = _visee!.Lire;
            await using Lecture lu = await lire(debut, guet.Token).ConfigureAwait(false);
            long total = lu.Total;
            if (lu.Debut > debut || total > 0 && debut > total) throw new PartielPerime();

            await using FileStream ecrit = new(partiel, FileMode.OpenOrCreate, FileAccess.Write,
                FileShare.None, 64 * 1024, useAsync: true);
            ecrit.SetLength(lu.Debut);
            ecrit.Position = lu.Debut;
            long pos = lu.Debut;
            long lus = 0;
            long dernier = 0;
            System.Diagnostics.Stopwatch horloge = System.Diagnostics.Stopwatch.StartNew();
            FreinDebit frein = new();
            byte[] tampon = new byte[64 * 1024];
            int echecs = Actuel.Echecs;
            Poser(new Etat(Etape.Telechargement, sha, pos, total, 0, echecs, null), jeton);
            while (total == 0 || pos < total)
            {
                // Quelqu'un attend : pas de frein.
                double? limite = Volatile.Read(in _urgents) > 0 ? null : _limite();
                int morceau = FreinDebit.Morceau(limite, tampon.Length);
                if (total > 0) morceau = (int)Math.Min(morceau, total - pos);
                guet.CancelAfter(_blocage);
                int n = await lu.Contenu.ReadAsync(tampon.AsMemory(0, morceau), guet.Token).ConfigureAwait(false);
                if (n == 0)
                {
                    if (total <= 0) break;
                    throw new IOException("liaison coupée pendant le téléchargement");
                }
                await ecrit.WriteAsync(tampon.AsMemory(0, n), jeton).ConfigureAwait(false);
                pos += n;
                lus += n;
                double secondes = horloge.Elapsed.TotalSeconds;
                if (horloge.ElapsedMilliseconds - dernier >= 250)
                {
                    dernier = horloge.ElapsedMilliseconds;
                    Poser(new Etat(Etape.Telechargement, sha, pos, total, lus / Math.Max(0.001, secondes), echecs, null), jeton);
                }
                if (Volatile.Read(in _urgents) > 0) limite = null;
                TimeSpan pause = frein.Apres(n, limite, secondes);
                if (pause > TimeSpan.Zero) await _attendre(pause, jeton).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!jeton.IsCancellationRequested)
        {
            throw new IOException("plus rien n'arrive du serveur");
        }
    }

    private static async Task<bool> BonAsync(string fichier, string sha256, CancellationToken jeton)
    {
        try
        {
            await using FileStream lu = new(fichier, FileMode.Open, FileAccess.Read, FileShare.Read,
                64 * 1024, useAsync: true);
            byte[] empreinte = await SHA256.HashDataAsync(lu, jeton).ConfigureAwait(false);
            return Convert.ToHexString(empreinte)
                .Equals(sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static long Taille(string fichier)
    {
        FileInfo info = new(fichier);
        return info.Exists ? info.Length : 0;
    }

    private static void Effacer(string fichier)
    {
        try { File.Delete(fichier); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Nettoyer(params string[] garder)
    {
        if (!Directory.Exists(_dossier)) return;
        foreach (string autre in Directory.GetFiles(_dossier))
        {
            if (!garder.Contains(autre, StringComparer.OrdinalIgnoreCase))
                Effacer(autre);
        }
    }

    /// <summary>Un état n'est publié que s'il est encore celui de cette tâche (<paramref name="jeton"/>).</summary>
    private void Poser(Etat etat, CancellationToken jeton)
    {
        lock (_verrou)
        {
            if (jeton.IsCancellationRequested) return;
            _etat = etat;
            Signaler();
        }
        Prevenir();
    }

    private void Poser(Etat etat, CancellationTokenSource arret)
    {
        Poser(etat, arret.Token);
    }

    private void Signaler()
    {
        TaskCompletionSource ancien = _signal;
        _signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ancien.TrySetResult();
    }

    private void Prevenir()
    {
        Change?.Invoke();
    }

    public event Action? Change;

    /// <summary>Une <see cref="Source"/> en HTTP : demande la suite à partir de <paramref name="debut"/>.</summary>
    public static async Task<Lecture> LireHttpAsync(HttpClient http, string adresse, long debut, CancellationToken jeton)
    {
        using HttpRequestMessage requete = new(HttpMethod.Get, adresse);
        if (debut > 0) requete.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(debut, null);
        HttpResponseMessage reponse = await http.SendAsync(requete,
            HttpCompletionOption.ResponseHeadersRead, jeton).ConfigureAwait(false);
        try
        {
            if (reponse.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                throw new PartielPerime();
            reponse.EnsureSuccessStatusCode();

            long d = 0, total = reponse.Content.Headers.ContentLength ?? 0;
            if (reponse.StatusCode == System.Net.HttpStatusCode.PartialContent)
            {
                var plage = reponse.Content.Headers.ContentRange;
                if (plage is null || plage.From != debut)
                    throw new IOException($"le serveur répond une autre plage ({plage}) que celle demandée (depuis {debut})");
                d = debut;
                total = plage.Length ?? 0;
            }
            Stream contenu = await reponse.Content.ReadAsStreamAsync(jeton).ConfigureAwait(false);
            return new Lecture(contenu, d, total, reponse);
        }
        catch
        {
            reponse.Dispose();
            throw;
        }
    }
}
