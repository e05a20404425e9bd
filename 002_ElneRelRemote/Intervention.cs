namespace ElneRel.Remote;

/// <summary>Une intervention lue dans l'historique du relais : quand, qui, de quelle entreprise, quoi, combien de temps.</summary>
public sealed record Intervention(DateTime Quand, string Qui, string Entreprise, string Action, string? Duree);
