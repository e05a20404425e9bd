namespace ElneRel.Remote;

/// <summary>L'icône en pastille au-dessus du titre d'un dialogue.</summary>
public enum Icone
{
    Info,
    Question,
    Avertissement,
    Bouclier,
    Telechargement,
    Succes,
    /// <summary>Le même triangle que l'avertissement.</summary>
    Attention = Avertissement,
}
