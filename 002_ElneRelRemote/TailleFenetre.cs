using System;
using Avalonia;
using Avalonia.Controls;

namespace ElneRel.Remote;

/// <summary>
/// Taille et position d'une fenêtre dans la zone de travail de son écran.
/// Le calcul lui-même ne dépend pas d'une fenêtre vivante et reste testable.
/// </summary>
public static class TailleFenetre
{
    /// <summary>
    /// Décoration retirée au calcul : cadre latéral et barre de titre ajoutés par la
    /// plateforme autour de la zone cliente.
    /// </summary>
    private const double CadreLargeur = 16, CadreHauteur = 40;

    /// <summary>
    /// Tient la fenêtre dans l'écran où elle s'ouvre au premier affichage. Le cadre
    /// est ajouté ensuite par la plateforme : sans ce calcul, une fenêtre plus grande
    /// que l'écran commence hors champ et son titre s'échappe en haut à gauche.
    /// </summary>
    public static void TenirDansLEcran(Window fenetre)
    {
        fenetre.Opened += (_, _) => Ajuster(fenetre);
    }

    public static void Ajuster(Window fenetre)
    {
        var ecran = fenetre.Screens.ScreenFromWindow(fenetre) ?? fenetre.Screens.Primary;
        if (ecran is null) return;
        var calcul = Calculer(ecran.WorkingArea, ecran.Scaling,
            double.IsNaN(fenetre.Width) ? fenetre.Bounds.Width : fenetre.Width,
            double.IsNaN(fenetre.Height) ? fenetre.Bounds.Height : fenetre.Height,
            fenetre.MinWidth, fenetre.MinHeight, fenetre.Position);
        if (calcul is not { } dimensions) return;

        fenetre.MinWidth = dimensions.MinLargeur;
        fenetre.MinHeight = dimensions.MinHauteur;
        fenetre.Width = dimensions.Largeur;
        fenetre.Height = dimensions.Hauteur;
        if (dimensions.Position != fenetre.Position) fenetre.Position = dimensions.Position;
    }

    /// <summary>
    /// Cadre demandé (zone cliente), plancher et coordonnées physiques de la fenêtre dans
    /// la zone de travail. Null si la zone de travail ne laisse aucune place une fois la
    /// décoration retirée.
    /// </summary>
    public static Placement? Calculer(PixelRect zone, double echelle,
        double largeur, double hauteur, double minLargeur, double minHauteur, PixelPoint position)
    {
        echelle = echelle > 0 ? echelle : 1;
        var largeurMax = zone.Width / echelle - CadreLargeur;
        var hauteurMax = zone.Height / echelle - CadreHauteur;
        if (largeurMax <= 0 || hauteurMax <= 0) return null;

        // Un plancher supérieur à l'écran l'emporte sur le cadre qu'il décrit.
        var planLargeur = Math.Min(minLargeur, largeurMax);
        var planHauteur = Math.Min(minHauteur, hauteurMax);
        var w = Math.Clamp(largeur, planLargeur, largeurMax);
        var h = Math.Clamp(hauteur, planHauteur, hauteurMax);

        var totalW = (int)Math.Ceiling((w + CadreLargeur) * echelle);
        var totalH = (int)Math.Ceiling((h + CadreHauteur) * echelle);
        var pos = w < largeur || h < hauteur
            ? new PixelPoint(zone.X + (zone.Width - totalW) / 2,
                zone.Y + (zone.Height - totalH) / 2)
            : new PixelPoint(
                Math.Clamp(position.X, zone.X, Math.Max(zone.X, zone.Right - totalW)),
                Math.Clamp(position.Y, zone.Y, Math.Max(zone.Y, zone.Bottom - totalH)));

        return new Placement(w, h, planLargeur, planHauteur, pos);
    }

    /// <summary>Cadre demandé (unités Avalonia), plancher et position physique.</summary>
    public readonly record struct Placement(double Largeur, double Hauteur,
        double MinLargeur, double MinHauteur, PixelPoint Position);
}
