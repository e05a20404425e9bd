namespace ElneRel.Relais;

/// <summary>
/// Le code s'affiche un instant pendant la frappe puis se masque : on vérifie ce qu'on a tapé sans le
/// laisser à l'écran toute la connexion. L'horloge est passée en argument.
/// </summary>
public sealed class RegleOeil
{
    /// <summary>Durée d'affichage après la dernière frappe.</summary>
    public static readonly TimeSpan Duree = TimeSpan.FromSeconds(5);

    private DateTime _fin;
    private bool _epuise;

    public bool Visible { get; private set; }

    /// <summary>
    /// Recalcule depuis le texte de la case. Une frappe montre le code et relance le compte, tant que
    /// l'affichage n'a pas déjà pris fin ; vider la case remet tout à zéro. Vrai seulement quand un
    /// texte vidé masque un code visible.
    /// </summary>
    public bool Change(string texte, bool frappe, DateTime maintenant)
    {
        if (string.IsNullOrEmpty(texte))
        {
            var avant = Visible;
            Visible = false;
            _epuise = false;
            return avant;
        }
        if (frappe && !_epuise)
        {
            Visible = true;
            _fin = maintenant + Duree;
            return false;
        }
        if (!Visible) _epuise = true;
        return false;
    }

    /// <summary>Masque quand l'instant atteint la fin du compte. Faux si rien n'a changé.</summary>
    public bool Tic(DateTime maintenant)
    {
        if (!Visible || maintenant < _fin) return false;
        Visible = false;
        _epuise = true;
        return true;
    }
}
