namespace ElneRel.Relais;

/// <summary>Ce que le crochet clavier fait des raccourcis du conducteur.</summary>
public enum EtatRaccourcis
{
    /// <summary>Pas de crochet du tout.</summary>
    Libre,
    /// <summary>Crochet posé, mais les touches suivent leur cours normal.</summary>
    Inactif,
    /// <summary>Les raccourcis système partent vers le poste distant.</summary>
    Detourner,
    /// <summary>Seul Ctrl+Alt+Origine est guetté, pour rendre les raccourcis.</summary>
    RendreSeulement,
}
