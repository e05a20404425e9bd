namespace ElneRel.Relais;

/// <summary>La réponse à une demande d'accord : le choix, sa durée, et un mot de la personne.</summary>
public sealed record ReponseAccord(ChoixAccord Choix, TimeSpan Duree = default, string? Message = null);
