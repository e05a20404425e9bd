namespace ElneRel.Remote;

/// <summary>L'outil de dessin sur l'écran du client.</summary>
public enum Outil
{
    Main,
    Fleche,
    Rectangle,
    Cercle,
    Texte,
}
