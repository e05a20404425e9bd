namespace ElneRel.Relais;

/// <summary>
/// Décide si les raccourcis clavier du conducteur partent vers le poste distant. Ils ne le font que
/// lorsque l'option est active, que la fenêtre a le focus, que la session n'est ni en lecture seule
/// ni rendue, que le conducteur a le contrôle et que le focus n'est pas dans un champ de texte.
/// </summary>
public static class RegleRaccourcis
{
    /// <param name="fenetreActive">La fenêtre Relais a le focus.</param>
    /// <param name="rendus">La session est rendue : les touches reprennent leur cours normal.</param>
    /// <param name="controle">Le conducteur peut agir ; sans contrôle, seul le rendu reste possible.</param>
    /// <param name="saisie">Le focus est dans un champ de texte : les raccourcis d'édition y restent.</param>
    public static EtatRaccourcis Etat(
        bool raccourcisDistants, bool fenetreActive, bool voirSeulement, bool rendus,
        bool controle, bool saisie)
    {
        if (!raccourcisDistants || !fenetreActive || voirSeulement || rendus)
            return EtatRaccourcis.Inactif;
        if (!controle || saisie) return EtatRaccourcis.RendreSeulement;
        return EtatRaccourcis.Detourner;
    }
}
