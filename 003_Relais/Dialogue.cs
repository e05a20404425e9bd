namespace ElneRel.Relais;

/// <summary>Le dialogue de la console avec la personne devant le PC, quand aucune interface distante n'est
/// branchée : réponses au technicien et écran noir.</summary>
public static class Dialogue
{
    /// <summary>Une réponse de la personne au technicien (texte, clé de sa session ou null pour tous).</summary>
    public static event Action<string, string?>? Reponse;

    public static bool ConfidentialiteActive { get; private set; }

    public static void Repondre(string texte, string? cle) => Reponse?.Invoke(texte, cle);

    /// <summary>Allume ou éteint l'écran noir demandé par le technicien.</summary>
    public static void Confidentialite(bool actif)
    {
        ConfidentialiteActive = actif;
        FenetresEcranNoir(actif);
    }

    /// <summary>Les fenêtres de l'écran noir, tenues par l'interface quand elle en a.</summary>
    public static void FenetresEcranNoir(bool actif) => InterfaceClient.EcranNoirDistant?.Invoke(actif);
}
