namespace OngletsFenetre;

/// <summary>Un séparateur (onglet) d'une fenêtre du PC, placé en pixels de la fenêtre.</summary>
/// <param name="Texte">Le libellé du séparateur.</param>
/// <param name="Classe">La classe de fenêtre du contrôle qui porte les séparateurs.</param>
/// <param name="Controle">Le nom du contrôle qui porte les séparateurs.</param>
/// <param name="Actif">Vrai pour le séparateur sélectionné.</param>
public sealed record Onglet(string Texte, string Classe, string Controle, bool Actif, int X, int Y, int Largeur, int Hauteur);
