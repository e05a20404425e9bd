namespace ElneRel.Relais;

/// <summary>
/// Les règles pures de la vue partielle : la zone de l'écran que le technicien regarde en taille
/// réelle, son défilement au bord et le passage des coordonnées entre la vue et l'écran entier.
/// </summary>
public static class VueEcran
{
    /// <summary>Largeur, en pixels de la fenêtre, de la bande du bord qui fait défiler la vue.</summary>
    private const double Bord = 32;

    /// <summary>La vue ramenée dans l'écran ; null si elle est absente, vide ou couvre l'écran entier.</summary>
    public static ZoneVue? Borner(ZoneVue? vue, int largeur, int hauteur)
    {
        if (vue is null || vue.L <= 0 || vue.H <= 0 || largeur <= 0 || hauteur <= 0)
            return null;
        int x = Math.Clamp(vue.X, 0, largeur - 1), y = Math.Clamp(vue.Y, 0, hauteur - 1);
        int l = (int)Math.Min((long)vue.X + vue.L, largeur) - x, h = (int)Math.Min((long)vue.Y + vue.H, hauteur) - y;
        if (l <= 0 || h <= 0 || (x == 0 && y == 0 && l == largeur && h == hauteur))
            return null;
        return new ZoneVue(x, y, l, h);
    }

    /// <summary>Le curseur, en fraction de la vue, ramené en fraction de l'écran entier ; (-1, -1) reste hors écran.</summary>
    public static (double X, double Y) VersEcran((double X, double Y) curseur, ZoneVue? vue, int largeur, int hauteur)
    {
        if (vue is null || curseur.X < 0 || curseur.Y < 0 || largeur <= 0 || hauteur <= 0)
            return curseur;
        return ((vue.X + curseur.X * vue.L) / largeur, (vue.Y + curseur.Y * vue.H) / hauteur);
    }

    /// <summary>Le pointeur de la fenêtre en fraction 0..1 de l'écran : sa place dans la vue plus le défilement.</summary>
    public static double Fraction(double pointeur, double position, double etendue, double vue)
        => etendue <= 0 ? 0 : Math.Clamp((pointeur + position) / etendue, 0, 1);

    /// <summary>Une position de défilement posée sur un pixel entier de l'écran.</summary>
    public static double AuPixel(double position, double facteur)
        => facteur <= 0 ? position : Math.Round(position * facteur) / facteur;

    /// <summary>Un pas du défilement au bord : la position avance de vitesse × dt sans sortir de l'étendue.</summary>
    public static double Avancer(double position, double vitesse, double dt, double etendue, double vue)
        => Math.Clamp(position + vitesse * dt, 0, Math.Max(0, etendue - vue));

    /// <summary>Le bout de l'étendue vers lequel saute la vue : le début pour un sens négatif, la fin sinon.</summary>
    public static double Bout(int sens, double etendue, double vue)
        => sens < 0 ? 0 : Math.Max(0, etendue - vue);

    /// <summary>Le bouton de saut dans ce sens sert-il : en taille réelle, quand la vue n'est pas déjà à ce bout.</summary>
    public static bool BoutonUtile(int sens, bool tailleReelle, double position, double etendue, double vue)
    {
        if (!tailleReelle || etendue <= vue)
            return false;
        return sens < 0 ? position >= 1 : position <= etendue - vue - 1;
    }

    /// <summary>La ligne (ou colonne) de l'image qui tombe sous ce pixel d'une zone de l'écran de cette taille.</summary>
    public static int DansImage(int ecran, int image, int zone)
        => zone <= 0 ? 0 : (int)Math.Min((long)ecran * image / zone, Math.Max(0, image - 1));

    /// <summary>La part du bord où se trouve le pointeur : de -1 (collé au début) à 1 (collé à la fin), 0 hors des bords.</summary>
    public static double PartBord(double pointeur, double vue)
    {
        var bande = Math.Min(Bord, vue / 4);
        if (bande <= 0)
            return 0;
        if (pointeur < bande)
            return -Math.Clamp((bande - pointeur) / bande, 0, 1);
        if (pointeur > vue - bande)
            return Math.Clamp((pointeur - (vue - bande)) / bande, 0, 1);
        return 0;
    }

    /// <summary>La zone à demander pour la vue cadrée : la vue bornée à l'écran, la zone en cours gardée si rien n'a bougé.</summary>
    public static ZoneVue? Suivre(ZoneVue? actuelle, ZoneVue brute, int largeur, int hauteur)
    {
        var zone = Borner(brute, largeur, hauteur);
        return zone == actuelle ? actuelle : zone;
    }
}
