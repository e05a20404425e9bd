namespace ElneRel.Remote;

/// <summary>Le mode de capture demandé au client qui envoie ses images en tuiles.</summary>
public static class RegleCapture
{
    /// <summary>
    /// « tuiles » pour un seul écran, « tuiles-ecrans » quand il en a plusieurs ;
    /// « -dehors » quand l'écran suivi est hors du bureau visible.
    /// </summary>
    public static string Commande(int ecrans, bool dehors = false)
        => (ecrans > 1 ? "tuiles-ecrans" : "tuiles") + (dehors ? "-dehors" : "");
}
