namespace ElneRel.Relais;

/// <summary>Une entrée d'un dossier du PC, rendue par l'opération <c>ls</c>.</summary>
public sealed record EntreeFichier
{
    /// <summary>Nom, sans le chemin.</summary>
    public string Nom { get; init; } = "";

    /// <summary><c>dossier</c> ou <c>fichier</c>.</summary>
    public string Type { get; init; } = "";

    /// <summary>Taille en octets (0 pour un dossier).</summary>
    public long Taille { get; init; }

    /// <summary>Date de modification, lisible.</summary>
    public string Modifie { get; init; } = "";

    /// <summary>Date de modification, ISO 8601 UTC ; nulle si le PC ne la donne pas.</summary>
    public string? ModifieUtc { get; init; }
}
