/*
 * Keeps the user-interface preferences in one in-memory record that is mirrored to remote.json in
 * the data folder. Every getter goes through Lire, which returns the cached record or loads it
 * from disk, falling back to defaults when the file cannot be read. Every setter goes through
 * Changer, which, under the same lock, builds a modified copy, swaps it into the cache and then
 * tries to write it out. The cache is keyed by the file path, so a different data folder causes a
 * fresh load. Demarrage is the exception: it does not touch remote.json and uses the Windows Run
 * key or a desktop entry file on other systems.
 */
using ElneRel.Relais;
using Microsoft.Win32;

namespace ElneRel.Remote;

/// <summary>Les préférences restaurées au prochain démarrage — un seul fichier, remote.json.
/// Chaque nouvelle préférence a sa propriété ici ; lire remet la valeur par défaut quand la clé
/// manque.</summary>
public static class Preferences
{
    /// <summary>
    /// Name of the value under the Run key; the getter checks only that a value with this name
    /// exists.
    /// </summary>
    private const string NomDemarrage = "ElneRelRemoteAvalonia";

    /// <summary>
    /// Le contenu de remote.json, gardé en mémoire entre les lectures ; Changer le remplace à chaque écriture.
    /// </summary>
    private static (string, Contenu)? _cache;

    /// <summary>
    /// One lock covers both the cache and each read-modify-write, so two setters running at once
    /// cannot overwrite each other's change with a stale copy.
    /// </summary>
    private static readonly Lock Verrou = new();

    /// <summary>
    /// Une préférence qui ne s'enregistre pas n'interrompt pas l'application : l'erreur d'écriture est
    /// ignorée et la valeur reste en mémoire.
    /// </summary>
    private static void Changer(Func<Contenu, Contenu> changement)
    {
        using var _ = Verrou.EnterScope();
        // The lock is already held here, so the current record is taken from LireSousVerrou rather
        // than Lire; the delegate returns the record that replaces it.
        var modifie = changement(LireSousVerrou());
        // The cache is updated before the write, so the new value stays visible in memory even
        // when saving fails.
        _cache = (Fichier, modifie);
        // Only IOException and UnauthorizedAccessException are swallowed; any other exception from
        // the write reaches the caller, after the cache has already changed.
        try { FichierAtomique.EcrireJson(Fichier, modifie); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static bool RaccourcisDistants
    {
        get => Lire().RaccourcisDistants;
        // The with expression copies the whole record and changes one field, so every other
        // preference is kept; all the setters below follow this pattern.
        set => Changer(c => c with { RaccourcisDistants = value });
    }

    public static bool ClavierTexte
    {
        get => Lire().ClavierTexte;
        set => Changer(c => c with { ClavierTexte = value });
    }

    public static bool VideoVoix
    {
        get => Lire().VideoVoix;
        set => Changer(c => c with { VideoVoix = value });
    }

    public static bool VideoHalo
    {
        get => Lire().VideoHalo;
        set => Changer(c => c with { VideoHalo = value });
    }

    public static int VideoHauteur
    {
        get => Lire().VideoHauteur;
        set => Changer(c => c with { VideoHauteur = value });
    }

    public static bool TailleReelle
    {
        get => Lire().TailleReelle;
        set => Changer(c => c with { TailleReelle = value });
    }

    public static bool BarresVue
    {
        get => Lire().BarresVue;
        set => Changer(c => c with { BarresVue = value });
    }

    public static bool TexteCopieAuto
    {
        get => Lire().TexteCopieAuto;
        set => Changer(c => c with { TexteCopieAuto = value });
    }

    public static string? TriIci
    {
        get => Lire().TriIci;
        set => Changer(c => c with { TriIci = value });
    }

    public static bool TriIciDescendant
    {
        get => Lire().TriIciDescendant;
        set => Changer(c => c with { TriIciDescendant = value });
    }

    public static string? TriLabas
    {
        get => Lire().TriLabas;
        set => Changer(c => c with { TriLabas = value });
    }

    public static bool TriLabasDescendant
    {
        get => Lire().TriLabasDescendant;
        set => Changer(c => c with { TriLabasDescendant = value });
    }

    public static string? PolitiqueConflits
    {
        get => Lire().PolitiqueConflits;
        set => Changer(c => c with { PolitiqueConflits = value });
    }

    /// <summary>Une taille retenue par clé — <c>null</c> quand aucune taille positive n'est retenue.</summary>
    public static double? Taille(string cle) =>
        Lire().Tailles?.TryGetValue(cle, out var v) is true && v > 0 ? v : null;

    /// <summary>
    /// A null, zero or negative size removes the key: Taille("x", 0) drops "x", while Taille("x",
    /// 250) stores 250.
    /// </summary>
    public static void Taille(string cle, double? valeur) => Changer(c =>
    {
        // A new dictionary is built so the one held by the cached record is never changed in
        // place; a missing dictionary starts out empty.
        var tailles = new Dictionary<string, double>(c.Tailles ?? []);
        if (valeur is > 0) tailles[cle] = valeur.Value;
        else tailles.Remove(cle);
        return c with { Tailles = tailles };
    });

    public static bool PanneauAgrandi
    {
        get => Lire().PanneauAgrandi;
        set => Changer(c => c with { PanneauAgrandi = value });
    }

    public static FormatReduit PanneauReduit
    {
        // The panel format is stored as the string produced by ReglePanneau.EcrireFormat and read
        // back through ReglePanneau.LireFormat.
        get => ReglePanneau.LireFormat(Lire().PanneauReduit);
        set => Changer(c => c with { PanneauReduit = ReglePanneau.EcrireFormat(value) });
    }

    /// <summary>Les scripts à ne pas montrer.</summary>
    public static IReadOnlyList<string> ScriptsMasques
    {
        // A missing list reads as empty; the setter copies the caller's list into a new array, so
        // later changes to that list do not reach the cache.
        get => Lire().ScriptsMasques ?? [];
        set => Changer(c => c with { ScriptsMasques = [.. value] });
    }

    public static bool AfficherScriptsMasques
    {
        get => Lire().AfficherScriptsMasques;
        set => Changer(c => c with { AfficherScriptsMasques = value });
    }

    public static bool ConsoleRetourLigne
    {
        get => Lire().ConsoleRetourLigne;
        set => Changer(c => c with { ConsoleRetourLigne = value });
    }

    public static bool EffacerAvantExecution
    {
        get => Lire().EffacerAvantExecution;
        set => Changer(c => c with { EffacerAvantExecution = value });
    }

    /// <summary>
    /// The path is recomputed on every access, which is what lets LireSousVerrou notice that the
    /// data folder has changed.
    /// </summary>
    private static string Fichier => Path.Combine(ModeSupport.DossierDonnees, "remote.json");

    private static Contenu Lire()
    {
        using var _ = Verrou.EnterScope();
        return LireSousVerrou();
    }

    private static Contenu LireSousVerrou()
    {
        var fichier = Fichier;
        // The cache is used only when it was filled for the current path.
        if (_cache is (var mis, var pret) && mis == fichier) return pret;
        // Un JSON vide, tronqué ou non conforme retombe sur les valeurs par défaut.
        Contenu charge;
        // A null result from the reader also falls back to a record with default values.
        try { charge = FichierAtomique.LireJson<Contenu>(fichier) ?? new(); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            charge = new();
        }
        // Defaults loaded after a failure are cached too, so a broken file is not read again; the
        // next setter overwrites it with the full record.
        _cache = (fichier, charge);
        return charge;
    }

    /// <summary>En mémoire dans le remote.json, où vivent toutes les préférences de l'IHM.</summary>
    public static bool ZoneNotification
    {
        get => Lire().ZoneNotification;
        set => Changer(c => c with { ZoneNotification = value });
    }

    public static bool Statistiques
    {
        get => Lire().Statistiques;
        set => Changer(c => c with { Statistiques = value });
    }

    public static double DetailCarnet
    {
        get => Lire().DetailCarnet;
        set => Changer(c => c with { DetailCarnet = value });
    }

    public static double DroiteAide
    {
        get => Lire().DroiteAide;
        set => Changer(c => c with { DroiteAide = value });
    }

    /// <summary>Le fichier que Linux consulte pour démarrer une application à l'ouverture de session.</summary>
    private static string FichierAutostart => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "autostart", "elnerel-remote.desktop");

    /// <summary>Le démarrage automatique à l'ouverture de session ; sous Windows la clé Run, ailleurs le fichier autostart.
    /// Le chemin entre guillemets : certains shells tronquent une commande non quotée d'un espace.</summary>
    public static bool Demarrage
    {
        get
        {
            if (OperatingSystem.IsWindows())
            {
                using var cle = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // The stored command is not checked, only whether the value is present.
                return cle?.GetValue(NomDemarrage) is not null;
            }
            // On systems other than Windows, the preference is on whenever the desktop entry file
            // exists, whatever it contains.
            return File.Exists(FichierAutostart);
        }
        set
        {
            if (OperatingSystem.IsWindows())
            {
                using var cle = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                // Turning the option off calls DeleteValue with throwOnMissingValue set to false,
                // so switching it off twice is harmless.
                if (value) cle.SetValue(NomDemarrage, $"\"{Environment.ProcessPath}\"");
                else cle.DeleteValue(NomDemarrage, false);
            }
            else if (value)
            {
                // CreateDirectory does nothing when the autostart folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FichierAutostart)!);
                // The entry is rewritten in full each time the option is turned on, with Exec
                // quoted.
                File.WriteAllText(FichierAutostart,
                    "[Desktop Entry]\nType=Application\nName=ElneRel Remote\nExec=\"" + Environment.ProcessPath + "\"\nX-GNOME-Autostart-enabled=true\n");
            }
            else File.Delete(FichierAutostart);
        }
    }

    /// <summary>
    /// The parameter defaults are the values of new(), used when the file is missing or unreadable;
    /// only RaccourcisDistants, VideoHalo and TexteCopieAuto default to true.
    /// </summary>
    private sealed record Contenu(
        bool ZoneNotification = false,
        bool Statistiques = false,
        double DetailCarnet = 0,
        double DroiteAide = 0,
        bool RaccourcisDistants = true,
        bool ClavierTexte = false,
        bool VideoVoix = false,
        bool VideoHalo = true,
        int VideoHauteur = 0,
        bool TailleReelle = false,
        bool BarresVue = false,
        bool TexteCopieAuto = true,
        string? TriIci = null,
        bool TriIciDescendant = false,
        string? TriLabas = null,
        bool TriLabasDescendant = false,
        bool PanneauAgrandi = false,
        string? PanneauReduit = null,
        string[]? ScriptsMasques = null,
        bool AfficherScriptsMasques = false,
        bool EffacerAvantExecution = false,
        bool ConsoleRetourLigne = false,
        string? PolitiqueConflits = null,
        Dictionary<string, double>? Tailles = null);
}
