using System.Diagnostics;
using System.Globalization;

namespace ElneRel.Relais;

/// <summary>
/// Pose un exécutable sur un autre : l'ancien est mis de côté sous <c>&lt;chemin&gt;.&lt;horodatage&gt;</c>
/// (le système laisse renommer une image en cours d'exécution, pas l'écraser), puis nettoyé plus tard.
/// </summary>
public static class RemplacementExecutable
{
    private const string FormatHorodatage = "yyyyMMddHHmmss";

    /// <summary>Issue d'un remplacement : réussi sans erreur, sinon l'erreur et ce qui bloque la cible.</summary>
    public sealed record Resultat(string? Erreur, IReadOnlyList<Bloqueur> Bloqueurs)
    {
        public bool Reussi => Erreur is null;

        /// <summary>Des copies de l'application, dans cette session, tiennent la cible : on peut les fermer.</summary>
        public bool CopiesAFermer => Bloqueurs.Any(b => b.Copie && b.MemeSession);
    }

    /// <summary>Un processus qui tient la cible ouverte.</summary>
    /// <param name="Copie">Le processus exécute la cible elle-même (une copie de l'application).</param>
    /// <param name="MemeSession">Il tourne dans la session de l'utilisateur courant.</param>
    public sealed record Bloqueur(int Pid, string Nom, bool Copie, bool MemeSession);

    /// <summary>Copie <paramref name="source"/> sur <paramref name="cible"/>, l'ancienne mise de côté.</summary>
    public static Resultat Remplacer(string source, string cible)
    {
        string? cote = null;
        try
        {
            if (File.Exists(cible))
            {
                cote = cible + "." + DateTime.Now.ToString(FormatHorodatage, CultureInfo.InvariantCulture);
                File.Move(cible, cote, overwrite: true);
            }
            File.Copy(source, cible, overwrite: false);
            return new Resultat(null, []);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // L'ancienne version revient à sa place si la nouvelle n'a pas pu être posée.
            if (cote is not null && !File.Exists(cible))
            {
                try { File.Move(cote, cible); }
                catch (Exception f) when (f is IOException or UnauthorizedAccessException) { }
            }
            return new Resultat(e.Message, Bloqueurs(cible));
        }
    }

    /// <summary>Les processus qui exécutent la cible.</summary>
    public static IReadOnlyList<Bloqueur> Bloqueurs(string cible)
    {
        var plein = Path.GetFullPath(cible);
        var comparaison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var session = Process.GetCurrentProcess().SessionId;
        var liste = new List<Bloqueur>();
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(cible)))
        {
            using (p)
            {
                try
                {
                    if (p.Id == Environment.ProcessId
                        || !string.Equals(p.MainModule?.FileName, plein, comparaison))
                        continue;
                    liste.Add(new Bloqueur(p.Id, p.ProcessName, true, p.SessionId == session));
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception
                    or NotSupportedException) { }
            }
        }
        return liste;
    }

    /// <summary>
    /// Ferme les copies retenues par le filtre (par défaut : les copies de cette session) et
    /// renvoie leurs PID.
    /// </summary>
    public static IReadOnlyList<int> FermerCopies(IEnumerable<Bloqueur> bloqueurs, Func<Bloqueur, bool>? filtre = null)
    {
        var fermees = new List<int>();
        foreach (var b in bloqueurs.Where(filtre ?? (b => b.Copie && b.MemeSession)))
        {
            try
            {
                using var p = Process.GetProcessById(b.Pid);
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
                fermees.Add(b.Pid);
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException
                or System.ComponentModel.Win32Exception) { }
        }
        return fermees;
    }

    /// <summary>Supprime les anciennes versions mises de côté à côté de l'exécutable courant.</summary>
    public static void NettoyerAnciens()
    {
        if (Environment.ProcessPath is not { } exe || Path.GetDirectoryName(exe) is not { } dossier)
            return;
        try
        {
            var prefixe = Path.GetFileName(exe) + ".";
            foreach (var ancien in Directory.EnumerateFiles(dossier, prefixe + "*"))
            {
                var nom = Path.GetFileName(ancien);
                if (!nom.StartsWith(prefixe, StringComparison.Ordinal)
                    || !DateTime.TryParseExact(nom[prefixe.Length..], FormatHorodatage, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out _))
                    continue;
                // Une ancienne version encore en cours d'exécution (Windows) se supprimera la fois suivante.
                try { File.Delete(ancien); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
