namespace ElneRel.Relais;

/// <summary>
/// Une tuile d'une capture : sa place dans l'image, la taille de ses octets dans le bloc qui
/// suit la réponse, et leur format (PNG ou JPEG).
/// </summary>
public sealed record Tuile(int X, int Y, int L, int H, int Taille, bool Png);
