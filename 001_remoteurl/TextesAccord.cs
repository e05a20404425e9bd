namespace ElneRel.Remote;

/// <summary>Le compte à rebours de l'accord, tel que la carte d'attente l'affiche.</summary>
public static class TextesAccord
{
    /// <summary>Ce qui reste du délai reçu, le temps écoulé depuis retiré ; jamais négatif.</summary>
    public static TimeSpan Restant(TimeSpan recu, TimeSpan ecoule)
        => recu > ecoule ? recu - ecoule : TimeSpan.Zero;
}
