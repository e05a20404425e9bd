using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElneRel.Remote;

/// <summary>
/// Tuga, le technicien à la pastille aux couleurs du Portugal : son nom s'écrit toujours de même,
/// sa pastille remplace les initiales, et son nom se précède de la pastille dans les fils d'activité.
/// </summary>
public static class Tuga
{
    public const string Nom = "Tuga";

    /// <summary>Vrai pour le nom de Tuga, quelle que soit la casse.</summary>
    public static bool Est(string? nom) => string.Equals(nom?.Trim(), Nom, StringComparison.OrdinalIgnoreCase);

    /// <summary>Le nom tel qu'on l'affiche : « Tuga » pour lui, le nom reçu pour les autres.</summary>
    public static string Affiche(string nom) => Est(nom) ? Nom : nom;

    /// <summary>La pastille ronde, vert et rouge, de <paramref name="cote"/> de côté.</summary>
    public static Control Icone(double cote) => new Border
    {
        Width = cote,
        Height = cote,
        CornerRadius = new CornerRadius(cote / 2),
        ClipToBounds = true,
        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0.5, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0.5, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(0x04, 0x6A, 0x38), 0),
                new GradientStop(Color.FromRgb(0x04, 0x6A, 0x38), 0.4),
                new GradientStop(Color.FromRgb(0xDA, 0x29, 0x1C), 0.4),
                new GradientStop(Color.FromRgb(0xDA, 0x29, 0x1C), 1),
            },
        },
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Écrit le texte dans le bloc ; chaque « Tuga » y est précédé de sa pastille.</summary>
    public static void Ecrire(TextBlock bloc, string texte)
    {
        var i = texte.IndexOf(Nom, StringComparison.Ordinal);
        if (i < 0)
        {
            bloc.Inlines = null;
            bloc.Text = texte;
            return;
        }
        var lignes = new InlineCollection();
        var debut = 0;
        for (; i >= 0; i = texte.IndexOf(Nom, i + Nom.Length, StringComparison.Ordinal))
        {
            if (i > debut) lignes.Add(new Run(texte[debut..i]));
            lignes.Add(new InlineUIContainer(Icone(bloc.FontSize * 0.9)) { BaselineAlignment = BaselineAlignment.Center });
            lignes.Add(new Run(" " + Nom));
            debut = i + Nom.Length;
        }
        if (debut < texte.Length) lignes.Add(new Run(texte[debut..]));
        bloc.Inlines = lignes;
    }
}
