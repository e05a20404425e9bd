using System.IO;

namespace ElneRel.Relais;

/// <summary>
/// Le journal LOCAL de chaque console : 5 Mo (« image disque » 02-ecrans.md §3.2) sur 3 gardes. Un
/// journal illisible est un journal inexistant : l'exception est avalée, la console n'en meurt pas pour ça.
/// </summary>
public sealed class JournalConsole : IDisposable
{
    public const long TailleMax = 5 * 1024 * 1024;      // 5 Mo
    public const int Gardes = 3;                         // .log + .log.1 + .log.2

    private readonly long _tailleMax;
    private readonly Lock _verrou = new();
    private StreamWriter? _ecriture;

    public JournalConsole(string chemin, long tailleMax = TailleMax)
    {
        Chemin = chemin;
        _tailleMax = tailleMax;
        _ecriture = Ouvrir(chemin);
    }

    public string Chemin { get; }
    public bool Actif => _ecriture is not null;

    private static StreamWriter? Ouvrir(string chemin)
    {
        try
        {
            var dossier = Path.GetDirectoryName(Path.GetFullPath(chemin));
            if (dossier is not null) Directory.CreateDirectory(dossier);   // émis par la console de l'utilisateur
            return new StreamWriter(chemin, append: true, System.Text.Encoding.UTF8) { AutoFlush = true };
        }
        catch (Exception) { return null; }
    }

    /// <summary>Une ligne (horodatée). Le fichier dépasse 5 Mo : rotation, et on continue.</summary>
    public void Ecrire(string ligne)
    {
        lock (_verrou)
        {
            if (_ecriture is null) return;
            _ecriture.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}  {ligne}");
            if (_ecriture.BaseStream.Length >= _tailleMax) Tourner();
        }
    }

    /// <summary>.log -> .log.1 -> .log.2 ; le .log vide repart. Le plus vieux part à la poubelle.</summary>
    private void Tourner()
    {
        _ecriture?.Dispose();
        try
        {
            var plusVieux = $"{Chemin}.{Gardes - 1}";
            if (File.Exists(plusVieux)) File.Delete(plusVieux);
            for (var i = Gardes - 2; i >= 1; i--)
                if (File.Exists($"{Chemin}.{i}")) File.Move($"{Chemin}.{i}", $"{Chemin}.{i + 1}");
            File.Move(Chemin, Chemin + ".1");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* le fichier repart quand même */ }
        _ecriture = Ouvrir(Chemin);
    }

    public void Dispose()
    {
        lock (_verrou) { _ecriture?.Dispose(); _ecriture = null; }
    }

    /// <summary>« elnerel-console-poste.log », « elnerel-console-bsi.log » : le nom d'aujourd'hui.</summary>
    public static string NomFichier(string console) => "elnerel-console-" + console + ".log";

    /// <summary>
    /// Les dossiers où le CONTRÔLE cherche ces journaux (02-ecrans.md §3.2). Le SERVICE n'y écrit pas : il
    /// relaie ; ce sont les CONSOLES qui tiennent le contrat. Testé sur de l'inventé : les variables
    /// d'environnement sont passées en paramètres ici, l'appelant lit la vraie plateforme.
    /// </summary>
    public static IReadOnlyList<string> Dossiers(bool windows, string? programData, string? localAppData,
        string? xdgState, string? maison)
    {
        if (windows)
            return [.. new[] { programData, localAppData }.Where(d => !string.IsNullOrEmpty(d))
                .Select(d => Path.Combine(d!, "ElneRel", "Journaux"))];
        var etat = !string.IsNullOrEmpty(xdgState) ? xdgState : !string.IsNullOrEmpty(maison) ? Path.Combine(maison!, ".local", "state") : null;
        return etat is null ? [] : [Path.Combine(etat, "elnerel", "journaux")];
    }

    /// <summary>
    /// Le journal d'une console, au premier dossier où il tient. S'il n'y en a aucun qui marche, un dossier
    /// temporaire : le journal-consoles du contrôle n'est pas lu ici, mais la console ne tombe pas pour ça.
    /// </summary>
    public static JournalConsole Pour(string console, IReadOnlyList<string>? dossiers = null)
    {
        dossiers ??= Dossiers(OperatingSystem.IsWindows(),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Environment.GetEnvironmentVariable("XDG_STATE_HOME"),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        JournalConsole? choisi = null;
        foreach (var dossier in dossiers)
        {
            choisi?.Dispose();
            choisi = new JournalConsole(Path.Combine(dossier, NomFichier(console)));
            if (choisi.Actif) return choisi;
        }
        return choisi ?? new(Path.Combine(Path.GetTempPath(), NomFichier(console)));
    }
}
