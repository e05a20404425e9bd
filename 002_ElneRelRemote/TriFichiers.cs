namespace ElneRel.Remote;

/// <summary>La colonne de tri d'un panneau de l'explorateur, telle que les préférences la gardent.</summary>
public static class TriFichiers
{
    private static readonly string[] Colonnes = ["Nom", "Type", "Taille", "Modifie"];

    /// <summary>La colonne gardée si elle existe ; le nom sinon.</summary>
    public static string Valide(string? colonne) => Colonnes.Contains(colonne) ? colonne! : "Nom";
}
