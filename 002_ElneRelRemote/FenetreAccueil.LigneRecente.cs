/*
 * Builds in code the visual for one recent-machine row: a three-column grid with a screen icon and
 * status dot, a stack of texts, and a three-dot menu button. Nothing here holds data directly.
 * Each visible value comes from a binding on a property name (CouleurEtat, Nom, EnAttente, Code,
 * DerniereConnexion), resolved against whatever DataContext the row inherits. Colours and the icon
 * geometry are looked up by key through Ressource. The menu button carries the row's data item in
 * its Tag for MenuLigne_Click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using System.Buffers;
using System.Buffers.Binary;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Interactivity;
using ElneRel.Protocole;
using ElneRel.Remote.Modeles;
using SkiaSharp;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using ElneRel.RelaisCommun;

namespace ElneRel.Remote;

/// <summary>
/// Page d'accueil : identité du poste + saisie du code + machines rejointes récemment.
/// </summary>
public partial class FenetreAccueil : Window
{
    /// <summary>
    /// Ligne d'une machine récente : icône avec pastille d'état, nom, code et bouton de menu.
    /// </summary>
    private Grid ConstruireLigneRecente()
    {
        // Columns are auto (icon), star (texts take all remaining width) and auto (button), so
        // long names squeeze only the middle column.
        var grille = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
            }
        };

        // Icône de l'écran avec sa pastille d'état
        var icone = new Panel { Width = 38, Height = 38 };

        // Fully qualified because System.IO is also imported and Path would otherwise be
        // ambiguous.
        var dessin = new Avalonia.Controls.Shapes.Path
        {
            Data = Ressource<Geometry>("IconeEcran"),
            Width = 17,
            Height = 17,
            Stroke = Ressource<IBrush>("GrisFonce"),
        };
        // The style class lets a ".Icone" selector restyle this path.
        dessin.Classes.Add("Icone");

        icone.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(11),
            Background = Ressource<IBrush>("SurfaceDouce"),
            BorderBrush = Ressource<IBrush>("Trait"),
            BorderThickness = new Thickness(1),
            Child = dessin,
        });

        // The -2 right and bottom margins push the dot 2 px past the corner of the 38x38 panel so
        // it overlaps the border edge. The 2 px white stroke separates it visually from the icon.
        var pastille = new Ellipse
        {
            Width = 11,
            Height = 11,
            Stroke = Brushes.White,
            StrokeThickness = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -2, -2),
        };
        // A binding with no source reads CouleurEtat from the inherited DataContext, so the dot
        // colour follows the item the row displays.
        pastille.Bind(Shape.FillProperty, new Binding("CouleurEtat"));
        icone.Children.Add(pastille);

        grille.Children.Add(icone);

        // Nom, badge d'attente, code et dernière connexion
        var textes = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(textes, 1);

        var ligneNom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var nom = new TextBlock { FontWeight = FontWeight.SemiBold };
        nom.Bind(TextBlock.TextProperty, new Binding("Nom"));
        ligneNom.Children.Add(nom);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Ressource<IBrush>("TerracottaPale"),
            Child = new TextBlock
            {
                Text = "En attente d'accès",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = Ressource<IBrush>("TerracottaFonce"),
            },
        };
        // The badge is visible only while EnAttente is true. It sits beside the name in the same
        // horizontal stack.
        badge.Bind(Visual.IsVisibleProperty, new Binding("EnAttente"));
        ligneNom.Children.Add(badge);

        textes.Children.Add(ligneNom);

        var ligneCode = new StackPanel { Orientation = Orientation.Horizontal };

        var code = new TextBlock
        {
            Foreground = Ressource<IBrush>("Gris"),
            FontSize = 12,
        };
        code.Bind(TextBlock.TextProperty, new Binding("Code"));
        ligneCode.Children.Add(code);

        var derniere = new TextBlock
        {
            Foreground = Ressource<IBrush>("GrisClair"),
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 1),
        };
        derniere.Bind(TextBlock.TextProperty, new Binding("DerniereConnexion"));
        ligneCode.Children.Add(derniere);

        textes.Children.Add(ligneCode);

        grille.Children.Add(textes);

        // Bouton de menu de la ligne (trois points)
        var bouton = new Button { Padding = new Thickness(6, 4, 6, 4) };
        Grid.SetColumn(bouton, 2);
        bouton.Classes.Add("Fantome");
        // An empty Binding binds Tag to the DataContext object itself. That is how the click
        // handler can tell which machine's row was clicked.
        bouton.Bind(Control.TagProperty, new Binding());
        bouton.Click += MenuLigne_Click;
        ToolTip.SetTip(bouton, "Renommer, ranger dans un dossier, notes, retirer");

        var points = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2.5 };
        // Three 3.5 px dots with 2.5 px spacing give a glyph 3×3.5 + 2×2.5 = 15.5 px wide.
        for (int i = 0; i < 3; i++)
        {
            points.Children.Add(new Ellipse
            {
                Width = 3.5,
                Height = 3.5,
                Fill = Ressource<IBrush>("Gris"),
            });
        }
        bouton.Content = points;

        grille.Children.Add(bouton);

        return grille;
    }

    /// <summary>
    /// FindResource searches up the resource tree. The as cast returns null for a missing key or a
    /// wrong type instead of throwing, so the property just receives null.
    /// </summary>
    private T? Ressource<T>(string cle) where T : class => this.FindResource(cle) as T;
}
