namespace ElneRel.Remote;

/// <summary>La forme du panneau latéral réduit : une fine languette, ou la carte compacte.</summary>
public enum FormatReduit
{
    Languette,
    Compact,
}
