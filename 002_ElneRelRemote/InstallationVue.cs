using System.Globalization;

namespace ElneRel.Remote;

/// <summary>Le texte de la fenêtre d'installation d'une mise à jour.</summary>
public static class InstallationVue
{
    /// <summary>
    /// La date de publication sous le titre (« publiée le 02/05/2026 à 14:22 ») ; vide quand elle n'est pas
    /// transmise, telle quelle quand elle ne se lit pas.
    /// </summary>
    public static string Detail(string? publiee)
    {
        if (string.IsNullOrWhiteSpace(publiee)) return "";
        return DateTime.TryParseExact(publiee, "dd/MM/yy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? $"publiée le {d:dd/MM/yyyy} à {d:HH:mm}"
            : "publiée le " + publiee;
    }
}
