using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace ElneRel.Tests.Remote;

/// <summary>Les gestes des essais de l'accueil : cliquer, attendre, répondre à une boîte, choisir dans un menu.</summary>
internal static class AccueilOutils
{
    public static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static async Task<bool> JusquaAsync(Func<bool> condition)
    {
        for (var fin = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < fin; await Task.Delay(100))
            if (condition()) return true;
        return condition();
    }

    /// <summary>Le bouton d'une boîte de dialogue de l'application (posée sur la couche du dessus de la fenêtre).</summary>
    public static async Task<Button> BoutonBoiteAsync(Window fenetre, string texte)
    {
        Button? Trouver() => fenetre.GetVisualDescendants().OfType<Button>()
            .LastOrDefault(b => b.Content as string == texte && b.IsEffectivelyVisible);
        await JusquaAsync(() => Trouver() is not null);
        return Trouver() ?? throw new InvalidOperationException("pas de bouton « " + texte + " » dans une boîte");
    }

    /// <summary>Le dernier menu ouvert (les menus de l'accueil sont créés au clic, sans champ où les lire).</summary>
    private static MenuFlyout? _ouvert;

    static AccueilOutils()
        => FlyoutBase.IsOpenProperty.Changed.AddClassHandler<MenuFlyout, bool>((menu, _) =>
        {
            if (menu.IsOpen) _ouvert = menu;
        });

    /// <summary>Les entrées du menu ouvert depuis <paramref name="cible"/>.</summary>
    public static List<MenuItem> Menu(Control cible)
        => _ouvert is { IsOpen: true } menu && ReferenceEquals(menu.Target, cible) ? menu.Items.OfType<MenuItem>().ToList() : [];

    /// <summary>Choisit une entrée du menu ouvert depuis <paramref name="cible"/>, et le referme.</summary>
    public static void Choisir(Control cible, string entree)
    {
        var item = Menu(cible).Single(i => i.Header as string == entree);
        _ouvert!.Hide();
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }
}
