namespace ElneRel.Relais;

/// <summary>Partie de l'écran que le technicien regarde, en pixels de l'écran du PC.</summary>
public sealed record ZoneVue(int X, int Y, int L, int H);
