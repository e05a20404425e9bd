namespace ElneRel.Relais;

/// <summary>Le sort d'une touche vue par le crochet clavier.</summary>
public enum DecisionTouche
{
    /// <summary>Détournée : elle part vers le poste distant, pas ici.</summary>
    Envoyer,
    /// <summary>Laissée ici, et son relâchement est aussi rendu au distant (modificateur accompagné).</summary>
    LaisserEtRelacher,
    /// <summary>Laissée ici.</summary>
    Laisser,
    /// <summary>Ctrl+Alt+Origine : les raccourcis sont rendus à ce PC.</summary>
    Rendre,
    /// <summary>Répétition d'une touche détournée : ni ici, ni là-bas.</summary>
    Avaler,
}
