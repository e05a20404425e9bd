namespace ElneRel.Relais;

/// <summary>
/// Les noms reçus du PC distant avant d'écrire ici : un nom qui sortirait du dossier choisi, un
/// nom réservé ou un chemin qui traverse un lien symbolique (ou une jonction) est refusé.
/// </summary>
public static class NomRecu
{
    private static readonly HashSet<string> Reserves = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
    };

    /// <summary>Le motif du refus d'un nom de fichier reçu ; null s'il convient.</summary>
    public static string? Refus(string? nom)
    {
        if (string.IsNullOrEmpty(nom)) return "nom vide";
        if (nom is "." or "..") return "dossier parent ou courant";
        if (nom.IndexOfAny(['/', '\\']) >= 0) return "separateur de dossier dans le nom";
        if (nom.Contains(':')) return "deux-points dans le nom";
        if (nom.Any(c => c < ' ') || nom.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "caractere interdit";
        if (nom.EndsWith('.') || nom.EndsWith(' ')) return "point ou espace en fin de nom";
        if (Reserves.Contains(nom.Split('.')[0].TrimEnd())) return "nom reserve de Windows";
        return null;
    }

    /// <summary>Vrai quand <paramref name="chemin"/> est le dossier lui-même ou se trouve dessous.</summary>
    public static bool Dans(string dossier, string chemin)
    {
        var racine = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dossier));
        var complet = Path.TrimEndingDirectorySeparator(Path.GetFullPath(chemin));
        var comparaison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return complet.Equals(racine, comparaison)
               || complet.StartsWith(racine + Path.DirectorySeparatorChar, comparaison);
    }

    /// <summary>
    /// Vrai quand aucun élément existant entre <paramref name="dossier"/> (exclu) et
    /// <paramref name="chemin"/> (inclus) n'est un lien symbolique ou une jonction.
    /// </summary>
    public static bool SansLien(string dossier, string chemin)
    {
        var racine = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dossier));
        var courant = Path.TrimEndingDirectorySeparator(Path.GetFullPath(chemin));
        while (courant.Length > racine.Length)
        {
            var info = new FileInfo(courant);
            if (info.Exists || Directory.Exists(courant))
            {
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            }
            courant = Path.GetDirectoryName(courant) ?? "";
        }
        return true;
    }
}
