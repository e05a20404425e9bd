using System.Globalization;

namespace ElneRel.Remote;

/// <summary>Tailles, durées et avancement des transferts, écrits pour être lus d'un coup d'œil.</summary>
public static class Tailles
{
    private static readonly CultureInfo Francais = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>« 512 o », « 1,5 Ko », « 12 Mo », « 1,2 Go ».</summary>
    public static string Lisible(long octets)
    {
        if (octets < 1024) return $"{octets} o";
        string[] unites = ["Ko", "Mo", "Go", "To"];
        double valeur = octets;
        var u = -1;
        while (valeur >= 1024 && u < unites.Length - 1) { valeur /= 1024; u++; }
        return valeur.ToString(valeur < 10 ? "0.#" : "0", Francais) + " " + unites[u];
    }

    /// <summary>« 12 s », « 3 min 05 s », « 1 h 02 ».</summary>
    public static string Duree(TimeSpan d)
        => d.TotalHours >= 1 ? $"{(int)d.TotalHours} h {d.Minutes:00}"
            : d.TotalMinutes >= 1 ? $"{(int)d.TotalMinutes} min {d.Seconds:00} s"
            : $"{Math.Max(0, (int)d.TotalSeconds)} s";

    /// <summary>Une barre de texte de <paramref name="largeur"/> cases, pleines selon la part faite.</summary>
    public static string Barre(long faits, long total, int largeur)
    {
        var pleines = total > 0 ? (int)Math.Clamp(faits * largeur / total, 0, largeur) : 0;
        return new string('█', pleines) + new string('░', largeur - pleines);
    }

    /// <summary>
    /// « 1,2 Mo sur 10 Mo · 2,3 Mo/s · encore 4 s » : le débit compte ce qui est passé depuis
    /// <paramref name="depart"/> (ce qui était déjà là à la reprise n'est pas du débit).
    /// </summary>
    public static string Avance(long faits, long total, TimeSpan duree, long depart = 0)
    {
        var texte = $"{Lisible(faits)} sur {Lisible(total)}";
        var passes = faits - depart;
        if (duree.TotalSeconds < 0.5 || passes <= 0) return texte;
        var debit = passes / duree.TotalSeconds;
        texte += $" · {Lisible((long)debit)}/s";
        return total > faits ? texte + " · encore " + Duree(TimeSpan.FromSeconds((total - faits) / debit)) : texte;
    }
}
