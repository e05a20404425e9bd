namespace ElneRel.Remote;

/// <summary>Une cadence : au plus un passage toutes les <c>ms</c> millisecondes.</summary>
public sealed class Cadence(int ms)
{
    private long? _dernier;

    /// <summary>Vrai quand au moins <c>ms</c> se sont écoulées depuis le dernier passage permis
    /// (toujours le premier) ; l'instant <paramref name="maintenant"/> (ms) devient alors le dernier.</summary>
    public bool Permis(long maintenant)
    {
        if (_dernier is { } d && maintenant - d < ms) return false;
        _dernier = maintenant;
        return true;
    }
}
