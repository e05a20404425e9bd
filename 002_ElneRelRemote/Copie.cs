using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElneRel.Remote;

/// <summary>
/// Le texte des fils d'activité se copie : chaque ligne par son menu (la ligne, ou tout le fil), et le fil
/// entier vers le presse-papiers de la fenêtre.
/// </summary>
public static class Copie
{
    /// <summary>Met le texte dans le presse-papiers de la fenêtre qui porte <paramref name="source"/>.</summary>
    public static async Task VersAsync(Visual source, string texte)
    {
        if (TopLevel.GetTopLevel(source)?.Clipboard is { } presse)
            await presse.SetTextAsync(texte);
    }

    /// <summary>Le texte d'un fil : une ligne par élément, les textes de chaque élément mis bout à bout.</summary>
    public static string Texte(Panel fil)
        => string.Join('\n', fil.Children.Select(Textes).Where(t => t.Length > 0));

    /// <summary>Une ligne de fil, sélectionnable, avec son menu de copie.</summary>
    public static SelectableTextBlock Ligne(string texte, Func<string> toutLeFil)
    {
        var ligne = new SelectableTextBlock { Text = texte };
        Rendre(ligne, toutLeFil);
        return ligne;
    }

    /// <summary>
    /// Donne au bloc un menu « Copier » (son texte) et, avec <paramref name="toutLeFil"/>, « Copier tout ».
    /// </summary>
    public static void Rendre(TextBlock bloc, Func<string>? toutLeFil = null)
    {
        var copier = new MenuItem { Header = "Copier" };
        copier.Click += async (_, _) => await VersAsync(bloc, bloc.Text ?? "");
        var menu = new ContextMenu { Items = { copier } };
        if (toutLeFil is not null)
        {
            var tout = new MenuItem { Header = "Copier tout" };
            tout.Click += async (_, _) => await VersAsync(bloc, toutLeFil());
            menu.Items.Add(tout);
        }
        bloc.ContextMenu = menu;
    }

    /// <summary>L'élément précédé de l'heure, petite et grise.</summary>
    public static Control Datee(Control element)
    {
        var heure = new TextBlock
        {
            Text = DateTime.Now.ToString("HH:mm"),
            FontSize = 11,
            Margin = new Thickness(0, 2, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = Application.Current?.FindResource("Gris") as IBrush,
        };
        DockPanel.SetDock(heure, Dock.Left);
        return new DockPanel { Children = { heure, element } };
    }

    /// <summary>Un menu « Tout copier » sur la liste.</summary>
    public static void MenuTout(Control liste, Func<string> texte)
    {
        var tout = new MenuItem { Header = "Tout copier" };
        tout.Click += async (_, _) => await VersAsync(liste, texte());
        liste.ContextMenu = new ContextMenu { Items = { tout } };
    }

    private static string Textes(Control element) => element switch
    {
        TextBlock bloc => bloc.Text ?? "",
        Panel panneau => string.Join("  ", panneau.Children.Select(Textes).Where(t => t.Length > 0)),
        Decorator { Child: { } enfant } => Textes(enfant),
        ContentControl { Content: Control enfant } => Textes(enfant),
        _ => "",
    };
}
