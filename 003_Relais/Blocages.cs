namespace ElneRel.Relais;

/// <summary>
/// Compteur de verrouillage : chaque tentative sur une clé (un identifiant) est comptée ; au-delà
/// du maximum dans la fenêtre, la clé est bloquée pour la durée donnée et on prévient une fois.
/// Une réussite remet le compte à zéro.
/// </summary>
public sealed class Blocages(IEqualityComparer<string> comparateur)
{
    /// <summary>Tentatives comptées depuis <c>Debut</c>, et fin du blocage en cours.</summary>
    private sealed record Etat(int Tentatives, DateTime Debut, DateTime? Jusque);

    private readonly Dictionary<string, Etat> _etats = new(comparateur);

    /// <summary>Vrai si la clé est bloquée à cet instant.</summary>
    public bool Bloque(string cle, DateTime maintenant)
    {
        lock (_etats)
            return _etats.TryGetValue(cle, out var etat) && etat.Jusque > maintenant;
    }

    /// <summary>Compte une tentative ; faux si la clé est bloquée ou le devient (<paramref name="avertir"/> est alors appelé).</summary>
    public bool Essayer(string cle, int maximum, TimeSpan duree, DateTime maintenant, Action avertir)
        => Essayer(cle, maximum, duree, maintenant, out _, avertir);

    /// <summary>Même chose ; <paramref name="compte"/> dit si la tentative a été comptée (à <see cref="Rendre"/> si elle ne doit pas l'être).</summary>
    public bool Essayer(string cle, int maximum, TimeSpan duree, DateTime maintenant, out bool compte, Action avertir)
    {
        compte = false;
        lock (_etats)
        {
            Nettoyer(maintenant);
            _etats.TryGetValue(cle, out var etat);
            if (etat?.Jusque > maintenant) return false;
            // Les tentatives plus vieilles que la fenêtre ne comptent plus.
            if (etat is null || etat.Jusque is not null || maintenant - etat.Debut >= duree) etat = new Etat(0, maintenant, null);
            if (etat.Tentatives >= maximum)
            {
                _etats[cle] = new Etat(0, maintenant, maintenant + duree);
                avertir();
                return false;
            }
            _etats[cle] = etat with { Tentatives = etat.Tentatives + 1 };
            compte = true;
            return true;
        }
    }

    /// <summary>Rend une tentative comptée qui ne devait pas l'être.</summary>
    public void Rendre(string cle, bool compte)
    {
        if (!compte) return;
        lock (_etats)
            if (_etats.TryGetValue(cle, out var etat) && etat.Tentatives > 0)
                _etats[cle] = etat with { Tentatives = etat.Tentatives - 1 };
    }

    /// <summary>Une réussite : la clé repart de zéro.</summary>
    public void Reussir(string cle)
    {
        lock (_etats) _etats.Remove(cle);
    }

    /// <summary>Oublie les clés sans tentative récente ni blocage en cours, pour que la table ne grossisse pas.</summary>
    private void Nettoyer(DateTime maintenant)
    {
        if (_etats.Count < 10000) return;
        foreach (var (cle, etat) in _etats.Where(e => e.Value.Jusque is { } j ? j <= maintenant : maintenant - e.Value.Debut >= TimeSpan.FromDays(1)).ToList())
            _etats.Remove(cle);
    }
}
