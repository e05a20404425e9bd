namespace ElneRel.Relais;

/// <summary>
/// Le souvenir des pannes de carte graphique et la lenteur constatée à l'essai d'image.
/// Après <see cref="PannesMax"/> pannes rapprochées, la carte est bloquée pendant l'heure
/// qui suit la dernière ; un seul accroc ne bloque rien.
/// </summary>
public static class PannesCarte
{
    /// <summary>Pannes rapprochées tolérées avant l'abandon.</summary>
    public const int PannesMax = 3;
    /// <summary>Première image plus lente que ceci : carte trop lente.</summary>
    public const int PremiereMaxMs = 90;
    /// <summary>Une image en régime qui dépasse ceci en valeur médiane : la carte suit mal.</summary>
    public const int ImageMaxMs = 30;
    /// <summary>Images mesurées en régime, la première exclue.</summary>
    public const int ImagesEssai = 10;

    private static readonly TimeSpan Oubli = TimeSpan.FromHours(1);
    private static readonly Lock Verrou = new();
    private static int _pannes;
    private static long _derniere;

    /// <summary>Noter une panne : au-delà de l'oubli, on repart d'un souvenir neuf.</summary>
    public static void Noter(long maintenantMs)
    {
        using var _ = Verrou.EnterScope();
        _pannes = maintenantMs - _derniere > Oubli.TotalMilliseconds ? 1 : _pannes + 1;
        _derniere = maintenantMs;
    }

    /// <summary>Vrai si les pannes rapprochées ont atteint le maximum et ne sont pas encore oubliées.</summary>
    public static bool Bloquee(long maintenantMs)
    {
        using var _ = Verrou.EnterScope();
        return _pannes >= PannesMax && maintenantMs - _derniere <= Oubli.TotalMilliseconds;
    }

    /// <summary>Effacer le souvenir.</summary>
    internal static void Oublier()
    {
        using var _ = Verrou.EnterScope();
        _pannes = 0;
        _derniere = 0;
    }

    /// <summary>Le motif de l'abandon, null = carte acceptable ou mesures insuffisantes.</summary>
    public static string? Lenteur(IReadOnlyList<long> durees)
    {
        if (durees.Count >= 1 && durees[0] > PremiereMaxMs)
        {
            return $"carte graphique trop lente : {durees[0]} ms pour l'image-cle";
        }
        if (durees.Count < 1 + ImagesEssai)
        {
            return null;
        }
        long[] regime = durees.Skip(1).Take(ImagesEssai).Order().ToArray();
        long moyenne = (regime[ImagesEssai / 2 - 1] + regime[ImagesEssai / 2]) / 2;
        return moyenne > ImageMaxMs ? $"carte graphique trop lente : {moyenne} ms par image" : null;
    }
}
