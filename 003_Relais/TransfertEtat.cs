namespace ElneRel.Relais;

/// <summary>L'avancée d'un transfert de fichier entre le technicien et ce PC.</summary>
public sealed record TransfertEtat(long Id, bool VersCePc, string? Chemin, string? Qui, long Total, long Faits,
    TimeSpan Duree, bool Fini, string? Erreur);
