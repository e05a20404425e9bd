/*
 * Draws a progress line on the error output, and only for text output while that output is not
 * redirected: Si returns null otherwise, so callers skip it. Ajouter adds bytes and redraws at
 * most every 250 ms. Dispose draws the final totals and ends the line.
 */
using System.Diagnostics;
using System.Globalization;

namespace ElneRel.Relais;

/// <summary>
/// Ligne d’avancement dessinee sur la sortie d’erreur, a part de la sortie
/// standard. On ne dessine que sur un terminal (IsErrorRedirected).
/// </summary>
sealed class LigneAvancement : IDisposable
{
    readonly long _total;
    long _faits;
    int _largeur;
    readonly Stopwatch _chrono = Stopwatch.StartNew();
    /// <summary>
    /// Starting at -1000 makes the first Ajouter redraw at once, since elapsed time near 0 minus
    /// -1000 is at least 250.
    /// </summary>
    long _dernier = -1000;

    LigneAvancement(long total) => _total = total;

    public static LigneAvancement? Si(bool texte, long total) =>
        texte && !Console.IsErrorRedirected ? new LigneAvancement(total) : null;

    public void Ajouter(long octets)
    {
        _faits += octets;
        if (_chrono.ElapsedMilliseconds - _dernier >= 250)
        {
            _dernier = _chrono.ElapsedMilliseconds;
            Ecrire(Texte(_faits, _total, _chrono.Elapsed));
        }
    }

    void Ecrire(string texte)
    {
        // The carriage return rewrites the same line, and padding to the previous width blanks
        // leftovers of a longer earlier text.
        Console.Error.Write("\r" + texte.PadRight(_largeur));
        _largeur = texte.Length;
    }

    public void Dispose()
    {
        Ecrire(Texte(_faits, _total, _chrono.Elapsed));
        Console.Error.WriteLine();
    }

    internal static string Texte(long faits, long total, TimeSpan duree)
    {
        var fr = CultureInfo.GetCultureInfo("fr-FR");
        double mo = faits / 1e6;
        double vitesse = faits / 1e6 / Math.Max(0.001, duree.TotalSeconds);
        // Without a known total, only the size and the speed are shown.
        if (total <= 0)
            return string.Format(fr, "  {0:0.0} Mo  {1:0.0} Mo/s", mo, vitesse);
        double proportion = Math.Min(1, faits / (double)total);
        // Example: total 100 MB and 40 MB done after 10 s gives 4 MB/s, so (100 − 40) / 4 = 15,
        // shown as "reste 15 s".
        string reste = vitesse > 0 && faits < total ? "  reste " + Duree((total - faits) / 1e6 / vitesse) : "";
        return string.Format(fr, "  {0,3:0} %  {1:0.0} / {2:0.0} Mo  {3:0.0} Mo/s{4}",
            proportion * 100, mo, total / 1e6, vitesse, reste);
    }

    static string Duree(double secondes)
    {
        return secondes >= 3600 ? $"{(int)(secondes / 3600)} h {(int)(secondes % 3600 / 60):00} min"
            : secondes >= 60 ? $"{(int)(secondes / 60)} min {(int)(secondes % 60):00} s"
            : $"{Math.Ceiling(secondes):0} s";
    }
}
