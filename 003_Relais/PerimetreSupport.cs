using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;

namespace ElneRel.Relais;

/// <summary>
/// Le périmètre d'une session de support limitée : ce qu'elle peut lire, traverser ou modifier sur ce PC.
/// </summary>
/// <remarks>
/// Les dossiers qui portent les clés de l'application restent toujours hors de portée,
/// qu'on y arrive directement ou par un lien.
/// </remarks>
public static class PerimetreSupport
{
    /// <summary>Le dossier de données toujours autorisé sous Windows.</summary>
    public const string DonneesParDefaut = @"C:\WelsaRio";

    /// <summary>Le message de refus pour un chemin hors du périmètre.</summary>
    public const string Refus =
        "session limitée : ce dossier est en dehors du support (profil de l'utilisateur, " +
        "C:\\WelsaRio et les dossiers ajoutés par l'administrateur du PC) ; les outils " +
        "d'administration (code de l'application d'authentification, pour ce PC) " +
        "ouvrent tout le PC";

    /// <summary>
    /// Le chemin complet, sans séparateur final sauf pour une racine.
    /// </summary>
    private static string Normaliser(string chemin)
    {
        var plein = Path.GetFullPath(chemin);
        var racine = Path.GetPathRoot(plein) ?? "";
        return plein.Length <= racine.Length
            ? plein
            : plein.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static StringComparison Comparaison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>
    /// Les dossiers qui portent une clé de l'application sur ce PC, déjà normalisés.
    /// </summary>
    public static IReadOnlyList<string> DossiersCles(IReadOnlyList<string> racines)
    {
        var dossiers = new List<string>();
        void Ajouter(string? d)
        {
            if (string.IsNullOrWhiteSpace(d))
            {
                return;
            }
            try { dossiers.Add(Normaliser(d)); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { }
        }
        // Les dossiers de l'application sous chaque racine.
        foreach (var racine in racines)
        {
            Ajouter(Path.Combine(racine, "AppData", "Local", "ElneRel"));
            Ajouter(Path.Combine(racine, ".config", "ElneRel"));
        }
        Ajouter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneRel"));
        Ajouter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElneRel"));
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (xdg is { Length: > 0 })
        {
            Ajouter(Path.Combine(xdg, "ElneRel"));
        }
        // La clé propre du poste, hors du profil de l'utilisateur.
        Ajouter(ChiffrementBout.DossierPoste);
        return dossiers;
    }

    /// <summary>
    /// Le chemin réel, chaque lien parcouru résolu morceau par morceau.
    /// </summary>
    /// <param name="chemin">Le chemin à résoudre.</param>
    /// <returns>Le chemin canonique, ou <c>null</c> s'il n'est pas parcourable ou si les liens s'enchaînent trop.</returns>
    internal static string? Reel(string chemin)
    {
        try
        {
            var plein = Path.IsPathFullyQualified(chemin) ? chemin : Path.Combine(Environment.CurrentDirectory, chemin);
            var racine = Path.GetPathRoot(plein) ?? "";
            var reste = new Stack<string>(plein[racine.Length..]
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar,
                    StringSplitOptions.RemoveEmptyEntries).Reverse());
            var acquis = racine;
            // Garde contre les liens circulaires.
            var renvois = 0;
            while (reste.Count > 0)
            {
                var morceau = reste.Pop();
                if (morceau == ".")
                {
                    continue;
                }
                if (morceau == "..")
                {
                    acquis = Path.GetDirectoryName(acquis.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? acquis;
                    // Jamais remonter au-dessus de la racine.
                    if (acquis.Length < racine.Length)
                    {
                        acquis = racine;
                    }
                    continue;
                }
                var essai = Path.Combine(acquis, morceau);
                var cible = new FileInfo(essai).LinkTarget;
                if (cible == null)
                {
                    acquis = essai;
                    continue;
                }
                if (++renvois > 40)
                {
                    return null;
                }
                var brut = Path.IsPathFullyQualified(cible) ? cible : Path.Combine(acquis, cible);
                var racineCible = Path.GetPathRoot(brut) ?? racine;
                // La cible du lien repasse morceau par morceau.
                foreach (var elt in brut[racineCible.Length..]
                    .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar,
                        StringSplitOptions.RemoveEmptyEntries).Reverse())
                {
                    reste.Push(elt);
                }
                acquis = racineCible;
            }
            return Normaliser(acquis);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Le chemin est dans un dossier clé, ou il y mène par un lien.
    /// </summary>
    /// <remarks>Un chemin qu'on ne sait pas résoudre est tenu pour un dossier clé.</remarks>
    private static bool DansUnDossierDeCle(string chemin, string plein, IReadOnlyList<string> racines)
    {
        var reel = Reel(chemin);
        if (reel == null)
        {
            return true;
        }
        return DossiersCles(racines).Any(d =>
            Dedans(plein, d) || Dedans(reel, d) ||
            (Reel(d) is { } canon &&
            (Dedans(plein, canon) || Dedans(reel, canon))));
    }

    private static bool Dedans(string chemin, string dossier) =>
        chemin.Equals(dossier, Comparaison)
        || chemin.StartsWith(dossier.EndsWith(Path.DirectorySeparatorChar) ? dossier : dossier + Path.DirectorySeparatorChar, Comparaison);

    /// <summary>Dans quel périmètre tombe ce chemin — voir <see cref="Acces"/> pour ce que chaque réponse autorise.</summary>
    public static Acces Decider(string chemin, IReadOnlyList<string> racines, Func<string, bool>? estLien = null)
    {
        // Sans détecteur de lien, aucun morceau n'en est un.
        estLien ??= _ => false;
        return DeciderAvec(chemin, racines, estLien);
    }

    private static Acces DeciderAvec(string chemin, IReadOnlyList<string> racines, Func<string, bool> estLien)
    {
        string plein;
        try
        {
            plein = Normaliser(chemin);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Acces.Interdit;
        }
        if (DansUnDossierDeCle(chemin, plein, racines))
        {
            return Acces.Interdit;
        }
        // Le dossier de configuration de l'application, où qu'il soit.
        var dossierConfig = Path.Combine(".config", "ElneRel");
        if (plein.EndsWith(Path.DirectorySeparatorChar + dossierConfig, StringComparison.OrdinalIgnoreCase)
            || plein.Contains(Path.DirectorySeparatorChar + dossierConfig + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return Acces.Interdit;
        }
        // Le dossier local de l'application, où qu'il soit.
        if (plein.Contains(Path.DirectorySeparatorChar + Path.Combine("AppData", "Local", "ElneRel"),
                StringComparison.OrdinalIgnoreCase)
            && (plein.EndsWith(Path.Combine("AppData", "Local", "ElneRel"), StringComparison.OrdinalIgnoreCase)
                || plein.Contains(Path.Combine("AppData", "Local", "ElneRel")
                    + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
        {
            return Acces.Interdit;
        }
        foreach (var racine in racines)
        {
            var r = Normaliser(racine);
            if (!Dedans(plein, r))
            {
                continue;
            }
            // Chaque niveau parcouru depuis la racine est vérifié : un lien coupe l'accès.
            var bout = r;
            foreach (var morceau in plein[r.Length..].Split(Path.DirectorySeparatorChar,
                StringSplitOptions.RemoveEmptyEntries))
            {
                bout = Path.Combine(bout, morceau);
                if (estLien(bout))
                {
                    return Acces.Interdit;
                }
            }
            return Acces.Permis;
        }
        // Un parent d'une racine peut être traversé pour y arriver.
        return Enumerable.Any(racines, r => Dedans(Normaliser(r), plein))
            ? Acces.Passage
            : Acces.Interdit;
    }

    /// <summary>Ce que le support peut faire d'un chemin.</summary>
    public enum Acces
    {
        /// <summary>Le support ne touche pas au chemin.</summary>
        Interdit,
        /// <summary>Le chemin mène vers une racine autorisée : il peut être traversé, pas lu.</summary>
        Passage,
        /// <summary>Le chemin est sous une racine autorisée.</summary>
        Permis
    }

    /// <summary>
    /// Le chemin peut-il être modifié : permis, pas une racine elle-même, et sans dossier clé en dessous ?
    /// </summary>
    public static bool Modifiable(string chemin, IReadOnlyList<string> racines, Func<string, bool>? estLien = null)
    {
        try
        {
            var plein = Normaliser(chemin);
            var reel = Reel(chemin);
            if (reel == null || Decider(chemin, racines, estLien) != Acces.Permis)
            {
                return false;
            }
            // Une racine elle-même ne se modifie pas.
            if (Enumerable.Any(racines, r => Normaliser(r).Equals(plein, Comparaison)))
            {
                return false;
            }
            // Ni un dossier qui contient un dossier clé.
            return !Enumerable.Any(DossiersCles(racines), d =>
                Dedans(d, plein) || Dedans(d, reel) ||
                (Reel(d) is { } canon &&
                (Dedans(canon, plein) || Dedans(canon, reel))));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Les dossiers autorisés pour ce support.
    /// </summary>
    /// <remarks>
    /// Le profil du compte devant le PC et, sous Windows, le dossier de données par défaut ainsi
    /// que les chemins absolus listés (séparés par <c>;</c>) dans la valeur de registre
    /// <c>DossiersSupport</c>.
    /// </remarks>
    public static IReadOnlyList<string> Racines()
    {
        var liste = new List<string>();
        var profil = ProfilDevantLePc();
        if (profil is { Length: > 0 })
        {
            liste.Add(profil);
        }
        if (OperatingSystem.IsWindows())
        {
            liste.Add(DonneesParDefaut);
            try
            {
                using Microsoft.Win32.RegistryKey? cle =
                    Registry.LocalMachine.OpenSubKey(@"Software\ElneRel");
                var brut = cle?.GetValue("DossiersSupport") as string;
                if (brut != null)
                {
                    liste.AddRange(brut.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        // Un chemin relatif n'est pas retenu.
                        .Where(Path.IsPathFullyQualified));
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
        }
        return liste;
    }

    /// <summary>
    /// Le dossier de profil du compte devant le PC.
    /// </summary>
    /// <remarks>
    /// Hors service, c'est son propre profil. En service (<c>LocalSystem</c>), c'est celui du
    /// compte de la session console, lu dans la liste des profils du registre.
    /// </remarks>
    public static string? ProfilDevantLePc()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        using var soi = WindowsIdentity.GetCurrent();
        if (!soi.IsSystem)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        try
        {
            var session = Natif.Kernel32.WTSGetActiveConsoleSessionId();
            if (session == uint.MaxValue
                || !Natif.Wtsapi32.WTSQuerySessionInformation(IntPtr.Zero, session, 5, out var bases, out _)
                || !Natif.Wtsapi32.WTSQuerySessionInformation(IntPtr.Zero, session, 7, out var domaines, out _))
            {
                return null;
            }
            string? domaine, nom;
            try
            {
                nom = Marshal.PtrToStringUni(bases);
                domaine = Marshal.PtrToStringUni(domaines);
            }
            finally
            {
                Natif.Wtsapi32.WTSFreeMemory(bases);
                Natif.Wtsapi32.WTSFreeMemory(domaines);
            }
            if (nom is not { Length: > 0 })
            {
                return null;
            }
            var sid = (SecurityIdentifier)new NTAccount(domaine ?? "", nom)
                .Translate(typeof(SecurityIdentifier));
            using var chemin = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid.Value);
            return (chemin?.GetValue("ProfileImagePath") as string) is { } p
                ? Environment.ExpandEnvironmentVariables(p)
                : null;
        }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException) { return null; }
    }
}
