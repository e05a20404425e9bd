/*
 * Turns the relay history text into a list of interventions for one client, newest first, and
 * builds a display row for each. Lire matches each line against a set of patterns, tried in a
 * fixed order. It pairs a closing line with the earlier opening by the same person, so that the
 * opening row gets a duration. Vue lays out one intervention as a marker on the left, the duration
 * on the right, and a title, action and date in between.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElneRel.Remote;

/// Ce que l'historique du relais sait de l'intervention : qui a ouvert, quand, et pour combien de temps.
public static partial class Interventions
{
    // "2026-05-02 14:22:30 UTC  [entreprise]  fermee apres 39 min 19 s"
    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}) UTC  \[([^\]]*)\]  (.*)$")]
    private static partial Regex Ligne();
    // "fermée après X min Y s"
    [GeneratedRegex(@"^(.+?) ferme .* apres (\d+) min (\d+) s$")]
    private static partial Regex Fermeture();
    // « ouvre le terminal » ou « ouvre le terminal Utilisateur : lance Bureau »
    [GeneratedRegex(@"^(.+?) ouvre (.+)$")]
    private static partial Regex Ouverture();
    // "qui (entreprise) assistance par code sur ..."
    [GeneratedRegex(@"^(.+?) \(([^)]*)\) assistance par code sur ")]
    private static partial Regex ParCode();
    // "le vérouillage a été modifié : ..."  "éveil par RÉSEAU activé à la fermeture"
    [GeneratedRegex(@"^(.+?) : (.+)$")]
    private static partial Regex Modification();

    public static List<Intervention> Lire(string historique, string client)
    {
        var travail = new List<Intervention>();
        // Maps each person, ignoring case, to the index in travail of their opening that has not
        // yet been closed.
        var ouvertes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);   // qui → ligne d'ouverture en cours
        foreach (var brut in historique.Split('\n'))
        {
            var ligne = brut.TrimEnd('\r');
            // The client check is a substring test on the raw line, so it happens before any
            // parsing.
            if (!ligne.Contains(client, StringComparison.OrdinalIgnoreCase)) continue;  // filtre d'abord, comme le journal
            var brique = Ligne().Match(ligne);
            if (!brique.Success) continue;
            // History timestamps are UTC; marking them as UTC before ToLocalTime converts them to
            // the local clock.
            var quand = DateTime.SpecifyKind(DateTime.ParseExact(brique.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), DateTimeKind.Utc).ToLocalTime();
            var entreprise = brique.Groups[2].Value;
            var action = brique.Groups[3].Value;

            var fin = Fermeture().Match(action);
            if (fin.Success)
            {
                var qui = fin.Groups[1].Value;
                var duree = Duree(int.Parse(fin.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(fin.Groups[3].Value, CultureInfo.InvariantCulture));
                // If this person has an open entry, the duration is copied onto it and no row is
                // added. Otherwise the closing becomes its own "Prise en main" row. Because the
                // key is removed, a second closing for the same person adds a new row.
                if (ouvertes.Remove(qui, out var ou)) travail[ou] = travail[ou] with { Duree = duree };
                else travail.Add(new Intervention(quand, qui, entreprise, "Prise en main", duree));
                continue;
            }
            var par = ParCode().Match(action);
            // A code-assistance line is tried first and takes its company from the parentheses in
            // the text, not from the brackets. An opening line is tried next, then a "subject :
            // change" line. Anything else keeps the raw action with an empty name.
            var brut2 = par.Success ? new Intervention(quand, par.Groups[1].Value, par.Groups[2].Value, "Assistance par ID et code", null)
                : Ouverture().Match(action) is { Success: true } pm ? new Intervention(quand, pm.Groups[1].Value, entreprise, "Prise en main", null)
                : Modification().Match(action) is { Success: true } mod ? new Intervention(quand, mod.Groups[1].Value, entreprise, Majuscule(mod.Groups[2].Value), null)
                : new Intervention(quand, "", entreprise, action, null);
            // The index is taken before Add, so it points at this entry. A later opening by the
            // same person replaces it, and the earlier opening then never gets a duration.
            if (brut2.Action is "Prise en main" or "Assistance par ID et code") ouvertes[brut2.Qui] = travail.Count;
            travail.Add(brut2);
        }
        // The list is reversed only at the end, after every stored index has been used.
        travail.Reverse();
        return travail;
    }

    /// <summary>
    /// Seconds are shown only under one minute: 39 min 19 s gives "39 min", 125 min gives "2 h 05",
    /// and 0 min 42 s gives "42 s".
    /// </summary>
    private static string Duree(int minutes, int secondes) => minutes >= 60 ? $"{minutes / 60} h {minutes % 60:00}" : minutes > 0 ? $"{minutes} min" : $"{secondes} s";

    private static string Majuscule(string t) => t.Length == 0 ? t : char.ToUpper(t[0], CultureInfo.CurrentCulture) + t[1..];

    private static IBrush? Pinceau(string cle) => (IBrush?)Application.Current!.FindResource(cle);

    /// Une ligne d'intervention : pastille, titre, action, date et duree.
    public static Control Vue(Intervention i)
    {
        // An entry with no name passes "?" instead.
        var point = Photos.Rond(i.Qui.Length > 0 ? i.Qui : "?", null, 28);
        point.VerticalAlignment = VerticalAlignment.Top;
        point.Margin = new Thickness(0, 2, 10, 0);
        DockPanel.SetDock(point, Dock.Left);

        var duree = new TextBlock { Text = i.Duree ?? "", FontSize = 12, Foreground = Pinceau("Gris"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(duree, Dock.Right);
        // The company is appended only when it is non-empty and differs, ignoring case, from one
        // fixed value. With no name, the title is empty.
        var titre = i.Qui.Length > 0 ? (i.Entreprise is { Length: > 0 } e && !e.Equals("valtavio", StringComparison.OrdinalIgnoreCase) ? Tuga.Affiche(i.Qui) + " (" + e + ")" : Tuga.Affiche(i.Qui)) : "";
        // With an empty title, the action moves to the bold first line and the second line is
        // hidden. The date always uses French formatting, whatever the current culture.
        return new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                point, duree,
                new StackPanel { Children =
                {
                    new TextBlock { Text = titre.Length > 0 ? titre : i.Action, FontWeight = FontWeight.SemiBold, FontSize = 12.5, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = titre.Length > 0 ? i.Action : "", FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = titre.Length > 0 },
                    new TextBlock { Text = i.Quand.ToString("ddd d MMM yyyy, HH:mm", CultureInfo.GetCultureInfo("fr-FR")), FontSize = 11.5, Foreground = Pinceau("Gris") },
                }},
            },
        };
    }
}
