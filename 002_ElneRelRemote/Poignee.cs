using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace ElneRel.Remote;

/// <summary>Un filet entre deux panneaux : tiré, il déplace le partage de la colonne ou de la
/// rangée juste avant et juste après, et l'interface le redessine en direct.</summary>
public sealed partial class Poignee : Border
{
    private readonly bool _colonnes;
    private readonly Border _trait;
    private bool _tire;

    public Action<double, double>? Fin { get; set; }   // largeurs (ou hauteurs) retenues
    public Action? Defaut { get; set; }

    public Poignee() : this(true, null, null) { }

    /// <summary>Un filet entre colonnes (ou rangées) ; <paramref name="fin"/> reçoit les deux tailles
    /// retenues au relâché, <paramref name="defaut"/> rétablit le partage au double clic.</summary>
    public Poignee(bool colonnes, Action<double, double>? fin, Action? defaut)
    {
        _colonnes = colonnes;
        Fin = fin;
        Defaut = defaut;
        Background = Brushes.Transparent;
        Cursor = new Cursor(colonnes ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth);
        _trait = new Border
        {
            Background = Ressource("Trait"),
            Width = colonnes ? 1 : double.NaN,
            Height = colonnes ? double.NaN : 1,
            HorizontalAlignment = colonnes ? Avalonia.Layout.HorizontalAlignment.Center : Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = colonnes ? Avalonia.Layout.VerticalAlignment.Stretch : Avalonia.Layout.VerticalAlignment.Center,
        };
        Child = _trait;
        PointerEntered += SurEntree;
        PointerExited += SurSortie;
        PointerPressed += SurAppui;
        PointerMoved += SurDeplacement;
        PointerReleased += SurRelache;
        DoubleTapped += SurDoubleClic;
    }

    /// <summary>Accès non typé pour les ressources objet.</summary>
    private static IBrush Ressource(string cle)
    {
        if (Avalonia.Application.Current?.TryFindResource(cle, out var o) == true && o is IBrush b) return b;
        return Brushes.Gray;
    }

    /// <summary>Les deux définitions que ce filet sépare.</summary>
    private (Voisin avant, Voisin apres)? Voisins(Grid grille)
    {
        int i = _colonnes ? Grid.GetColumn(this) : Grid.GetRow(this);
        int nombre = _colonnes ? grille.ColumnDefinitions.Count : grille.RowDefinitions.Count;
        if (i <= 0 || i >= nombre - 1) return null;
        DefinitionBase a = Def(i - 1), b = Def(i + 1);
        return (new Voisin(grille, a, i - 1, _colonnes), new Voisin(grille, b, i + 1, _colonnes));

        /// <summary>La définition à l'index, colonne ou rangée.</summary>
        DefinitionBase Def(int k) => _colonnes
            ? (DefinitionBase)grille.ColumnDefinitions[k] : grille.RowDefinitions[k];
    }
    private void Tirer(Grid grille, double position)
    {
        if (Voisins(grille) is not (var avant, var apres)) return;
        int i = _colonnes ? Grid.GetColumn(this) : Grid.GetRow(this);
        // Le début de la colonne (ou de la rangée) d'avant, dans la grille.
        double debut = 0;
        for (int k = 0; k < i - 1; k++) debut += _colonnes ? grille.ColumnDefinitions[k].ActualWidth
                                                           : grille.RowDefinitions[k].ActualHeight;
        double epais = _colonnes ? Bounds.Width : Bounds.Height;
        double total = avant.Taille + apres.Taille;
        double ici = position - debut - epais / 2;
        double reste = total - ici;
        // Si la souris demande moins que les minimums, la fenêtre est trop étroite
        // pour que le panneau glisse. On l'élargit, comme si on tirait son bord.
        double manque = Math.Max(avant.Minimum - ici, apres.Minimum - reste);
        if (manque > 0.5 && TopLevel.GetTopLevel(this) is Window fenetre)
            total += Agrandir(fenetre, manque);

        ici = Math.Clamp(ici, avant.Minimum, Math.Max(avant.Minimum, total - apres.Minimum));
        reste = Math.Max(apres.Minimum, total - ici);

        avant.Poser(ici, ici);     // largeur de pixels = proportion : l'espace total devient fixé
        apres.Poser(reste, reste);
    }

    /// <summary>La colonne (ou la rangée) retient la fenêtre : il faut l'élargir (ou la
    /// hauteur) du même coup, sinon rien ne bouge. On s'arrête à l'écran.</summary>
    private double Agrandir(Window fenetre, double manque)
    {
        if (fenetre.WindowState != WindowState.Normal) return 0;
        var screen = fenetre.Screens.ScreenFromWindow(fenetre);
        double scale = screen?.Scaling ?? 1.0;
        // Cadre hors client, en pixels logiques (les tailles de fenêtre sont logiques,
        // les marges d'écran physiques).
        double courante = _colonnes ? fenetre.Bounds.Width : fenetre.Bounds.Height;
        double cadre = (_colonnes ? fenetre.FrameSize?.Width : fenetre.FrameSize?.Height) is { } f
            ? f - courante : 0;
        double libre = double.PositiveInfinity;
        if (screen is not null)
        {
            var wa = screen.WorkingArea;
            libre = _colonnes
                ? (wa.X + wa.Width - fenetre.Position.X) / scale - courante - cadre
                : (wa.Y + wa.Height - fenetre.Position.Y) / scale - courante - cadre;
        }
        double max = _colonnes ? fenetre.MaxWidth : fenetre.MaxHeight;
        double plus = Math.Max(0, Math.Min(manque, Math.Min(libre, max - courante)));
        if (plus > 0)
        {
            if (_colonnes) fenetre.Width = courante + plus;
            else fenetre.Height = courante + plus;
        }
        return plus;
    }

    private void SurEntree(object? a, PointerEventArgs b)
    {
        _trait.Background = Ressource("GrisClair");
    }
    private void SurSortie(object? a, PointerEventArgs b)
    {
        if (!_tire) _trait.Background = Ressource("Trait");
    }
    private void SurAppui(object? a, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.ClickCount == 1)
        {
            _tire = true;
            _trait.Background = Ressource("Terracotta");
            e.Pointer.Capture(this);
            e.Handled = true;
        }
    }
    private void SurDeplacement(object? a, PointerEventArgs e)
    {
        if (!_tire || Parent is not Grid grille) return;
        Tirer(grille, _colonnes ? e.GetPosition(grille).X : e.GetPosition(grille).Y);
    }
    private void SurRelache(object? a, PointerReleasedEventArgs e)
    {
        if (!_tire) return;
        _tire = false;
        e.Pointer.Capture(null);
        _trait.Background = IsPointerOver ? Ressource("GrisClair") : Ressource("Trait");
        if (Parent is Grid grille && Voisins(grille) is (var avant, var apres)) Fin?.Invoke(avant.Taille, apres.Taille);
    }
    private void SurDoubleClic(object? a, Avalonia.Input.TappedEventArgs e)
    {
        Defaut?.Invoke();
        e.Handled = true;
    }

    /// <summary>Les deux côtés du filet, avec la taille réelle de chacun.</summary>
    private sealed class Voisin
    {
        public Voisin(Grid grille, DefinitionBase def, int index, bool colonnes)
        { _grille = grille; _index = index; _colonnes = colonnes; Def = def; }

        public DefinitionBase Def { get; }
        private Grid _grille = null!;
        private int _index;
        private bool _colonnes;
        public double Taille => Def is ColumnDefinition c ? c.ActualWidth : ((RowDefinition)Def).ActualHeight;
        public bool Etoile => (Def is ColumnDefinition cd ? cd.Width : ((RowDefinition)Def).Height).IsStar;
        /// <summary>Le plus petit que ce côté puisse occuper : sa définition, puis ses contenus
        /// (titre du panneau, texte de la barre d'état). Tirer plus court les ferait chevaucher.</summary>
        public double Minimum
        {
            get
            {
                double m = Def is ColumnDefinition c ? c.MinWidth : ((RowDefinition)Def).MinHeight;
                foreach (var enfant in Enfants())
                    m = Math.Max(m, _colonnes ? enfant.MinWidth : enfant.MinHeight);
                return m;
            }
        }
        private System.Collections.Generic.IEnumerable<Control> Enfants()
            => _grille.Children.Where(e => (_colonnes ? Grid.GetColumn(e) : Grid.GetRow(e)) == _index && e is not Poignee);

        public void Poser(double taille, double proportionEtoile)
        {
            var longueur = Def is ColumnDefinition c ? c.Width : ((RowDefinition)Def).Height;
            if (longueur.IsAuto)
            {
                // Les rangées et colonnes automatiques prennent la taille de leur plus
                // grand enfant : c'est sur lui qu'il faut agir.
                foreach (var enfant in Enfants())
                    if (_colonnes) enfant.Width = taille; else enfant.Height = taille;
                return;
            }
            var nouvelle = longueur.IsStar
                ? new GridLength(proportionEtoile, GridUnitType.Star)
                : new GridLength(taille, GridUnitType.Pixel);
            if (Def is ColumnDefinition cc) cc.Width = nouvelle; else ((RowDefinition)Def).Height = nouvelle;
        }
    }
}
