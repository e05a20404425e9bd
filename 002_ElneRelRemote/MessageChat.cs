namespace ElneRel.Remote;

/// <summary>Un message du chat de la fenêtre de contrôle : son texte, s'il vient de moi, et qui l'a écrit.</summary>
public sealed record MessageChat(string Texte, bool DeMoi, string Qui);
