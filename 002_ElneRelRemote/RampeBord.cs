using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>La vitesse du défilement au bord sur un axe : elle part lente et monte tant que le
/// pointeur reste au bord, plus vite quand il est collé au bout.</summary>
public sealed class RampeBord
{
    /// <summary>Vitesse au début du bord, en pixels de l'écran par seconde.</summary>
    private const double Depart = 300;

    /// <summary>Vitesse au bout de la montée, en pixels de l'écran par seconde.</summary>
    private const double Pleine = 2400;

    /// <summary>Durée de la montée, en secondes.</summary>
    private const double Montee = 1.0;

    private double _auBord;

    /// <summary>La vitesse (pixels de la vue par seconde, signée) pour le pointeur à <paramref name="pos"/>
    /// dans une vue de <paramref name="taille"/>, <paramref name="dt"/> secondes après le pas précédent ;
    /// <paramref name="echelle"/> : pixels de l'écran par pixel de la vue. Hors du bord, la rampe repart de zéro.</summary>
    public double Vitesse(double pos, double taille, double dt, double echelle)
    {
        var part = VueEcran.PartBord(pos, taille);
        if (part == 0)
        {
            Remettre();
            return 0;
        }
        _auBord += dt;
        var vitesse = Depart + (Pleine - Depart) * Math.Min(1, _auBord / Montee);
        return part * vitesse / (echelle > 0 ? echelle : 1);
    }

    /// <summary>La rampe repart de zéro (le pointeur a quitté le bord).</summary>
    public void Remettre() => _auBord = 0;
}
