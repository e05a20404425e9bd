using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;

namespace ElneRel.Relais;

/// <summary>Les commandes : exec (un processus par commande), session-exec et session-fin
/// (un interpréteur qui garde son état d'une commande à l'autre).</summary>
public sealed partial class ConsoleServeur
{
    /// <summary>Délai d'une commande quand le technicien n'en donne pas.</summary>
    public static readonly TimeSpan DelaiParDefaut = TimeSpan.FromMinutes(2);

    /// <summary>Au-delà, la sortie est tronquée.</summary>
    public const int SortieMax = 4 * 1024 * 1024;

    /// <summary>Les interpréteurs ouverts par session-exec, par nom de session.</summary>
    private static readonly ConcurrentDictionary<string, Interpreteur> Interpreteurs = new();

    /// <summary>
    /// L'interpréteur et ses arguments : powershell (pwsh hors Windows), cmd, sinon sh.
    /// <paramref name="commande"/> null : l'interpréteur lit ses commandes sur l'entrée standard.
    /// </summary>
    internal static ProcessStartInfo Demarrage(string? shell, string? commande)
    {
        var info = (shell ?? "powershell").ToLowerInvariant() switch
        {
            "cmd" when OperatingSystem.IsWindows() => new ProcessStartInfo("cmd.exe"),
            "powershell" or "pwsh" when OperatingSystem.IsWindows() || Trouver("pwsh") =>
                new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh"),
            _ => new ProcessStartInfo(OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh"),
        };
        var powershell = info.FileName is "powershell.exe" or "pwsh";
        if (powershell)
            foreach (var a in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass" })
                info.ArgumentList.Add(a);
        if (commande is not null)
        {
            info.ArgumentList.Add(powershell ? "-Command" : info.FileName == "cmd.exe" ? "/c" : "-c");
            info.ArgumentList.Add(commande);
        }
        else if (powershell)
        {
            info.ArgumentList.Add("-Command");
            info.ArgumentList.Add("-");
        }
        info.RedirectStandardOutput = info.RedirectStandardError = info.RedirectStandardInput = true;
        info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        return info;
    }

    /// <summary>Un programme trouvé dans le PATH.</summary>
    private static bool Trouver(string programme)
        => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Any(d => d.Length > 0 && File.Exists(Path.Combine(d, programme)));

    /// <summary>Le délai demandé, ou celui par défaut.</summary>
    private static TimeSpan Delai(Requete r) => r.DelaiMs > 0 ? TimeSpan.FromMilliseconds(r.DelaiMs) : DelaiParDefaut;

    /// <summary>Une commande dans son propre processus ; au-delà du délai, elle est arrêtée et la sortie rendue tronquée.</summary>
    private static async Task<Reponse> ExecAsync(Requete r, CancellationToken jeton)
    {
        if (string.IsNullOrEmpty(r.Commande)) return Reponse.Echec("exec attend une commande");
        var info = Demarrage(r.Shell, r.Commande);
        if (!string.IsNullOrEmpty(r.Dossier)) info.WorkingDirectory = Environment.ExpandEnvironmentVariables(r.Dossier);
        using var p = Process.Start(info) ?? throw new InvalidOperationException("exec : l'interpreteur ne demarre pas");
        p.StandardInput.Close();
        var sortie = LireAsync(p.StandardOutput);
        var erreur = LireAsync(p.StandardError);
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(Delai(r));
        var horsDelai = false;
        try { await p.WaitForExitAsync(delai.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            horsDelai = true;
            try { p.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            jeton.ThrowIfCancellationRequested();
        }
        var (texte, coupe) = await sortie.ConfigureAwait(false);
        var (texteErreur, coupeErreur) = await erreur.ConfigureAwait(false);
        return new Reponse
        {
            Ok = true,
            Code = horsDelai ? -1 : p.ExitCode,
            SortieStandard = texte,
            SortieErreur = horsDelai ? texteErreur + $"commande arretee apres {Delai(r).TotalSeconds:0} s\n" : texteErreur,
            Tronque = horsDelai || coupe || coupeErreur,
        };
    }

    /// <summary>Lit un flux de sortie jusqu'à sa fin, en ne gardant que <see cref="SortieMax"/> caractères.</summary>
    private static async Task<(string Texte, bool Coupe)> LireAsync(StreamReader lecteur)
    {
        var texte = new StringBuilder();
        var tampon = new char[8192];
        var coupe = false;
        int lus;
        while ((lus = await lecteur.ReadAsync(tampon).ConfigureAwait(false)) > 0)
        {
            var place = SortieMax - texte.Length;
            if (lus > place) coupe = true;
            texte.Append(tampon, 0, Math.Min(lus, Math.Max(0, place)));
        }
        return (texte.ToString(), coupe);
    }

    /// <summary>Une commande dans l'interpréteur de la session nommée, ouvert au premier appel.</summary>
    private static async Task<Reponse> SessionExecAsync(Requete r, CancellationToken jeton)
    {
        if (string.IsNullOrEmpty(r.Session)) return Reponse.Echec("session-exec attend un nom de session");
        if (string.IsNullOrEmpty(r.Commande)) return Reponse.Echec("session-exec attend une commande");
        var interpreteur = Interpreteurs.GetOrAdd(r.Session, _ => new Interpreteur(r.Shell, r.Dossier));
        if (interpreteur.Fini)
        {
            Interpreteurs.TryRemove(new(r.Session, interpreteur));
            interpreteur.Dispose();
            interpreteur = Interpreteurs.GetOrAdd(r.Session, _ => new Interpreteur(r.Shell, r.Dossier));
        }
        return await interpreteur.ExecuterAsync(r.Commande, Delai(r), jeton).ConfigureAwait(false);
    }

    /// <summary>Ferme l'interpréteur d'une session.</summary>
    private static Reponse SessionFin(Requete r)
    {
        if (r.Session is null || !Interpreteurs.TryRemove(r.Session, out var interpreteur))
            return Reponse.Echec($"session inconnue : {r.Session}");
        interpreteur.Dispose();
        return new Reponse { Ok = true };
    }

    /// <summary>
    /// Un interpréteur qui vit d'une commande à l'autre : chaque commande est suivie d'une marque
    /// qui porte son code de sortie ; la sortie s'arrête à cette marque.
    /// </summary>
    private sealed class Interpreteur : IDisposable
    {
        private readonly Process _processus;
        private readonly bool _powershell;
        private readonly SemaphoreSlim _une = new(1);
        private readonly StringBuilder _erreurs = new();
        private int _ferme;

        public Interpreteur(string? shell, string? dossier)
        {
            var info = Demarrage(shell, null);
            if (!string.IsNullOrEmpty(dossier)) info.WorkingDirectory = Environment.ExpandEnvironmentVariables(dossier);
            _powershell = info.FileName is "powershell.exe" or "pwsh";
            _processus = Process.Start(info) ?? throw new InvalidOperationException("session-exec : l'interpreteur ne demarre pas");
            _processus.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                lock (_erreurs) if (_erreurs.Length < SortieMax) _erreurs.AppendLine(e.Data);
            };
            _processus.BeginErrorReadLine();
        }

        public bool Fini => Volatile.Read(ref _ferme) == 1 || _processus.HasExited;

        public async Task<Reponse> ExecuterAsync(string commande, TimeSpan delai, CancellationToken jeton)
        {
            await _une.WaitAsync(jeton).ConfigureAwait(false);
            try
            {
                var marque = "__elnerel_fin_" + Guid.NewGuid().ToString("N") + "__";
                lock (_erreurs) _erreurs.Clear();
                await _processus.StandardInput.WriteLineAsync(commande).ConfigureAwait(false);
                await _processus.StandardInput.WriteLineAsync(_powershell
                    ? $"Write-Output \"{marque} $(if ($?) {{ if ($LASTEXITCODE) {{ $LASTEXITCODE }} else {{ 0 }} }} else {{ 1 }})\""
                    : $"echo \"{marque} $?\"").ConfigureAwait(false);
                await _processus.StandardInput.FlushAsync(jeton).ConfigureAwait(false);

                using var limite = CancellationTokenSource.CreateLinkedTokenSource(jeton);
                limite.CancelAfter(delai);
                var sortie = new StringBuilder();
                var code = -1;
                var coupe = false;
                try
                {
                    while (true)
                    {
                        var ligne = await _processus.StandardOutput.ReadLineAsync(limite.Token).ConfigureAwait(false);
                        if (ligne is null) { coupe = true; break; }
                        var position = ligne.IndexOf(marque, StringComparison.Ordinal);
                        if (position >= 0)
                        {
                            sortie.Append(ligne[..position]);
                            int.TryParse(ligne[(position + marque.Length)..].Trim(), out code);
                            break;
                        }
                        if (sortie.Length < SortieMax) sortie.AppendLine(ligne);
                        else coupe = true;
                    }
                }
                catch (OperationCanceledException) when (!jeton.IsCancellationRequested)
                {
                    // La commande ne rend pas la main : l'interpréteur est perdu pour la suite.
                    Dispose();
                    coupe = true;
                }
                // Laisse arriver la fin de la sortie d'erreur.
                await Task.Delay(50, jeton).ConfigureAwait(false);
                string erreurs;
                lock (_erreurs) erreurs = _erreurs.ToString();
                return new Reponse { Ok = true, Code = code, SortieStandard = sortie.ToString(), SortieErreur = erreurs, Tronque = coupe };
            }
            finally { _une.Release(); }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _ferme, 1) == 1) return;
            try { if (!_processus.HasExited) _processus.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            _processus.Dispose();
        }
    }
}
