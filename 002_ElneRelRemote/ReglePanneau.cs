namespace ElneRel.Remote;

/// <summary>Le format réduit du panneau tel que les préférences l'écrivent : « languette » ou « compact ».</summary>
public static class ReglePanneau
{
    /// <summary>Le format écrit ; la carte compacte quand rien (ou autre chose) n'est écrit.</summary>
    public static FormatReduit LireFormat(string? texte)
        => string.Equals(texte, "languette", StringComparison.OrdinalIgnoreCase) ? FormatReduit.Languette : FormatReduit.Compact;

    public static string EcrireFormat(FormatReduit format) => format == FormatReduit.Languette ? "languette" : "compact";
}
