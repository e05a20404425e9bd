using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using ElneRel.Relais;

namespace ElneRel.Remote;

public static class MiseAJour
{
    public const string ApresMiseAJour = "--apres-mise-a-jour";
    private static bool _parLiaison;

    /// <summary>
    /// Adresse du dossier de téléchargement, remplaçable par la variable d'environnement.
    /// </summary>
    private static string Telechargement
    {
        get
        {
            var autre = Environment.GetEnvironmentVariable("ELNEREL_TELECHARGEMENT");
            return (string.IsNullOrEmpty(autre) ? "https://downloads.example/remote/telechargement/" : autre.TrimEnd('/') + '/');
        }
    }
    public static string Nom => OperatingSystem.IsWindows() ? "ElneRel-Remote" : "ElneRel-Remote-linux-x64";
    private static string Fichier => OperatingSystem.IsWindows() ? Nom + ".exe" : Nom;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// L'adresse de l'exécutable publié, pour le bouton « Télécharger ».
    /// </summary>
    public static string AdresseManuelle => Telechargement + Fichier;
    /// <summary>Ouvre le navigateur sur l'adresse de téléchargement.</summary>
    public static void OuvrirTelechargement()
    {
        try
        {
            Process.Start(new ProcessStartInfo(AdresseManuelle) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Erreurs.Noter(e); }
    }
    /// <summary>Dossier personnel de l'application.</summary>
    public static string DossierPersonnel =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneRel Remote");

    /// <summary>
    /// Le dossier de l'exécutable s'il ne se laisse pas écrire, sinon null.
    /// </summary>
    public static string? DossierProtege()
    {
        var exe = Environment.ProcessPath;
        if (exe == null || Path.GetDirectoryName(exe) is not { } dossier) return null;
        var test = Path.Combine(dossier, $".elnerel-ecriture-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllBytes(test, []);
            File.Delete(test);
            return null;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException) { return dossier; }
    }
    /// <summary>
    /// Retire la marque Mark of the Web (flux Zone.Identifier) du fichier, au mieux.
    /// </summary>
    public static void RetirerMarque(string fichier)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { File.Delete(fichier + ":Zone.Identifier"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) { }
    }

    private static string Informelle => typeof(MiseAJour).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
    /// <summary>Version et date de compilation, tirées de la version informative de l'assemblage.</summary>
    public static (string version, string compilation) Actuelle =>
        (Informelle.Split('+')[0], Informelle.Contains('+') ? Informelle[(Informelle.IndexOf('+') + 1)..] : "");

    private static DateTime? Date(string texte) =>
        DateTime.TryParseExact(texte, "dd/MM/yy HH:mm", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Lit le manifeste : indique s'il a été lu et, le cas échéant, la version plus récente et signée.
    /// Aucune vérification sous débogueur ni pour un exécutable de développement.
    /// </summary>
    public static async Task<(bool lu, Publiee? version)> VerifierAsync()
    {
        if (Debugger.IsAttached || Environment.ProcessPath is not { } exe
            || exe.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
            return (false, null);

        try
        {
            var publiee = JsonSerializer.Deserialize<Publiee>(await ManifesteAsync(),
                              new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            var plusRecente = publiee is not null
                              && Date(publiee.Compilation) is { } depot && Date(Actuelle.compilation) is { } telechargee
                              && depot > telechargee && publiee.Signee(out _);
            return (publiee is not null, plusRecente ? publiee : null);
        }
        catch (Exception)
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Cherche une version plus récente : lève une exception pour un exécutable de développement,
    /// un manifeste illisible ou une signature refusée.
    /// </summary>
    public static async Task<Publiee?> ChercherAsync()
    {
        var exe = Environment.ProcessPath;
        if (exe == null || exe.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
            throw new InvalidOperationException("compilation de développement : pas de mise à jour");

        var publiee = JsonSerializer.Deserialize<Publiee>(await ManifesteAsync(),
                          new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? throw new InvalidOperationException("manifeste illisible sur le serveur");

        if (!publiee.Signee(out var raison))
            throw new MiseAJourRefusee(SignatureMiseAJour.Phrase(raison, publiee.Version), raison);

        if (Date(publiee.Compilation) is { } depot && Date(Actuelle.compilation) is { } telechargee
            && depot > telechargee)
            return publiee;
        return null;
    }

    /// <summary>Le manifeste <c>version.json</c> du dossier de téléchargement.</summary>
    private static async Task<string> ManifesteAsync()
    {
        using var jeton = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        return await Http.GetStringAsync(new Uri(Telechargement + "version.json", UriKind.Absolute),
            jeton.Token);
    }

    /// <summary>La source du téléchargement en arrière-plan, avec reprise à partir d'une position.</summary>
    public static TelechargementFond.Source Source() => new TelechargementFond.Source(
        (debut, jeton) => TelechargementFond.LireHttpAsync(Http, AdresseManuelle, debut, jeton));

    public static async Task LancerAsync(string fichier, string? cible = null, string? compilation = null)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(fichier, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var info = new ProcessStartInfo(fichier) { UseShellExecute = false };
        info.ArgumentList.Add("--remplacer");
        info.ArgumentList.Add(cible ?? Environment.ProcessPath!);
        info.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // La date de compilation publiée est transmise à la nouvelle version.
        if (compilation is { Length: > 0 })
            info.Environment["ELNEREL_COMPILATION_PUBLIEE"] = compilation;
        using var nouvelle = Process.Start(info) ?? throw new InvalidOperationException("la nouvelle version n'a pas démarré");
        // CreateProcess confirme que l'exécutable s'est chargé : pas qu'il a ouvert une fenêtre. Un gardien
        // qui tue le nouveau processus à l'instant rendrait le « sortez » ci-dessous sur une version qui a disparu.
        await Task.Delay(1500);
        if (nouvelle.HasExited)
            throw new InvalidOperationException(
                $"la nouvelle version s'est arrêtée aussitôt (code {nouvelle.ExitCode}) : bloquée par l'antivirus ou une règle de ce PC ?");
        Environment.Exit(0);
    }
    /// <summary>
    /// La nouvelle version remplace l'exécutable de l'ancienne : le système interdit d'écraser une image
    /// en cours d'exécution, d'où l'attente de la fin de l'ancien processus.
    /// </summary>
    public static RemplacementExecutable.Resultat Remplacer(string cible, int pid)
    {
        try
        {
            using var ancien = Process.GetProcessById(pid);
            if (!ancien.WaitForExit(15000))
            {
                try { ancien.Kill(entireProcessTree: true); }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
                if (!ancien.WaitForExit(5000))
                    return new("L'ancienne version ne se ferme pas : fermez ElneRel Remote " +
                               "(et son icône près de l'horloge), puis relancez la mise à jour.",
                        Array.Empty<RemplacementExecutable.Bloqueur>());
            }
        }
        catch (ArgumentException) { }

        FermerAutres(cible);
        return Poser(cible);
    }
    /// <summary>
    /// Demande aux autres copies de se fermer, puis attend au plus cinq secondes qu'aucune copie
    /// de la même session ne bloque plus la cible.
    /// </summary>
    private static void FermerAutres(string cible)
    {
        if (!OperatingSystem.IsWindows()) return;
        InstanceUnique.Envoyer("ElneRelRemote", "quitter", TimeSpan.FromMilliseconds(500));
        var jusque = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < jusque
               && RemplacementExecutable.Bloqueurs(cible).Any(b => b.Copie && b.MemeSession))
            Thread.Sleep(250);
    }
    /// <summary>Copie l'exécutable courant sur la cible en réessayant, puis lance la cible.</summary>
    public static RemplacementExecutable.Resultat Poser(string cible)
    {
        RemplacementExecutable.Resultat plus;
        int tentes = 0;
        while (true)
        {
            plus = RemplacementExecutable.Remplacer(Environment.ProcessPath!, cible);
            if (plus.Reussi || tentes == 20) break;
            Thread.Sleep(500);
            tentes++;
        }
        if (!plus.Reussi) return plus;

        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(cible,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        var info = new ProcessStartInfo(cible) { UseShellExecute = false };
        info.ArgumentList.Add(ApresMiseAJour);
        Process.Start(info)?.Dispose();
        return plus;
    }

    /// <summary>La mise à jour refusée est un refus, pas un cafouillage : la barre d'état la dit sur une ligne.</summary>
    public sealed class MiseAJourRefusee(string message, string raison) : InvalidOperationException(message)
    {
        public string Raison { get; } = raison;
    }

    /// <summary>
    /// Manifeste de version publié sur le serveur, avec son empreinte et sa signature.
    /// </summary>
    public sealed record Publiee(string Version, string Compilation, string Sha256,
        string? Signature = null, long? Expire = null, int? Build = null)
    {
        public bool Signee(out string raison) =>
            SignatureMiseAJour.Valide(Nom, Version, Compilation, Build, Sha256, Expire, Signature, out raison);
    }
}
