/*
 * Collapsible header record: Compte puts Nombre in parentheses after two spaces, and Chevron picks
 * the closed or open arrow geometry from Replie.
 */
using Avalonia.Media;

namespace ElneRel.Remote;

// Le titre d'une bande du carnet, repliable.
public sealed record EnTeteDossier(string Nom, int Nombre, bool Replie = false)
{
    static readonly Geometry Ouvert = Geometry.Parse("M6 9 L12 15 L18 9");
    static readonly Geometry Ferme = Geometry.Parse("M9 6 L15 12 L9 18");
    public string Compte => $"  ({Nombre})";
    public Geometry Chevron => Replie ? Ferme : Ouvert;
}
