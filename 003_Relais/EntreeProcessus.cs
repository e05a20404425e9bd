namespace ElneRel.Relais;

/// <summary>Un processus du PC, rendu par l'opération <c>ps</c>.</summary>
public sealed record EntreeProcessus
{
    /// <summary>Identifiant du processus.</summary>
    public int Pid { get; init; }

    /// <summary>Nom du processus.</summary>
    public string Nom { get; init; } = "";

    /// <summary>Mémoire utilisée (ensemble de travail), en Ko.</summary>
    public long MemoireKo { get; init; }
}
