/*
 * Writes the relay's console messages either as Spectre.Console markup or as plain timestamped
 * text. The constructor fixes the mode once, from whether output reaches a real window, unless the
 * caller forces it. Every output method takes one static lock, so lines from concurrent callers
 * never interleave. Single messages go through Ligne, which prefixes the time and either colours
 * the text or puts a word in front of it.
 */
using Spectre.Console;

namespace ElneRel.Relais;

/// <summary>
/// Affichage par défaut, pour les habitués de la console. Avec du style en mode interactif ;
/// sous systemd ou un redirect, on retombe sur le rendu texte simple (journald) : jamais de codes
/// ANSI ni de caractères de boîtes hors de la table de codes.
/// </summary>
public sealed class AffichageConsole : IAffichage
{
    /// <summary>
    /// Static, so instances that share the console also share the lock.
    /// </summary>
    private static readonly Lock Verrou = new();
    private readonly bool _riche;
    private readonly IAnsiConsole _console;

    public AffichageConsole(bool? force = null)
    {
        bool fenetre;
        // Redirected output, a zero width, or a console that throws when its width is read all
        // give plain text.
        try { fenetre = !Console.IsOutputRedirected && Console.WindowWidth > 0; }
        catch (Exception e) when (e is IOException or PlatformNotSupportedException) { fenetre = false; }
        // A non-null force overrides detection; false keeps plain text even in a terminal.
        _riche = force ?? fenetre;
        // When forced on, ANSI with standard colours goes to Console.Out even if it is redirected.
        _console = force == true ? AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.Yes,
            ColorSystem = ColorSystemSupport.Standard,
            Out = new AnsiConsoleOutput(Console.Out),
        }) : AnsiConsole.Console;
    }

    private static string Heure => DateTimeOffset.Now.ToString("HH:mm:ss.fff");
    private static string Sur(string texte) => Markup.Escape(texte);

    private void Ligne(string style, string mot, string texte)
    {
        lock (Verrou)
        {
            // Escaping keeps brackets in messages from being read as markup; in plain mode the
            // word replaces colour, e.g. Probleme("x") gives "12:34:56.789  PROBLEME : x".
            if (_riche) _console.MarkupLine($"[grey42]{Heure}[/]  [{style}]{Sur(texte)}[/]");
            else Console.WriteLine(Heure + "  " + mot + texte);
        }
    }

    public void Enseigne()
    {
        lock (Verrou)
        {
            if (_riche) _console.MarkupLine($"[cyan]{Sur(Identite.Enseigne)}[/]");
            else Console.WriteLine(Identite.Enseigne);
            Console.WriteLine();
        }
    }

    public void Demarrage(string titre, IReadOnlyList<string> explication,
        IReadOnlyList<(string Role, string Adresse, string Detail)> lignes, string consigne)
    {
        lock (Verrou)
        {
            if (!_riche)
            {
                Console.WriteLine(Heure + "  " + titre);
                Console.WriteLine();
                foreach (var e in explication) Console.WriteLine("   " + e);
                Console.WriteLine();
                foreach (var (role, adresse, detail) in lignes)
                    Console.WriteLine($"   {role,-24}{adresse,-24}{detail}");
                Console.WriteLine();
                Console.WriteLine("   " + consigne);
                Console.WriteLine();
                return;
            }

            var table = new Table().Border(TableBorder.None).HideHeaders()
                .AddColumn(new TableColumn("role").PadRight(3))
                .AddColumn(new TableColumn("adresse").PadRight(3))
                .AddColumn("detail");
            foreach (var (role, adresse, detail) in lignes)
                table.AddRow($"[white]{Sur(role)}[/]", $"[bold yellow]{Sur(adresse)}[/]", $"[grey]{Sur(detail)}[/]");

            var corps = new Grid().AddColumn();
            // The explanation lines become one markup block, separated by newlines.
            corps.AddRow(new Markup("[grey]" + Sur(string.Join(Environment.NewLine, explication)) + "[/]"));
            corps.AddRow(new Text(""));
            corps.AddRow(table);
            corps.AddRow(new Text(""));
            corps.AddRow(new Markup("[bold]" + Sur(consigne) + "[/]"));

            _console.Write(new Panel(corps)
                .Header("[bold white] " + Sur(titre) + " [/]")
                .Border(BoxBorder.Rounded).BorderColor(Color.Grey42));
            Console.WriteLine();
        }
    }

    public void Pret(string message) => Ligne("bold green", "PRET : ", message);
    public void Probleme(string message) => Ligne("bold red", "PROBLEME : ", message);
    public void Info(string message) => Ligne("white", "", message);
    public void Detail(string message) => Ligne("grey", "", message);
}
