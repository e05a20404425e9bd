namespace ElneRel.Relais;

/// <summary>Le tableau où le technicien dessine sur l'écran de la personne, tenu par l'interface du Remote
/// (<see cref="InterfaceClient.TableauDistant"/>) quand elle est là.</summary>
public static class Tableau
{
    public static void Effacer() => InterfaceClient.TableauDistant?.Invoke("effacer", 0, 0, 0, "");

    /// <summary>Un texte posé à la position donnée (fractions de l'écran).</summary>
    public static void Ecrire(int ecran, double x, double y, string texte)
        => InterfaceClient.TableauDistant?.Invoke("texte", ecran, x, y, texte);

    /// <summary>Un trait, ses points dans le texte.</summary>
    public static void Trait(int ecran, string points) => InterfaceClient.TableauDistant?.Invoke("trait", ecran, 0, 0, points);
}
