namespace ElneRel.Relais;

/// <summary>
/// Le nombre de connexions accueillies à la fois, plafonné par source et au total.
/// </summary>
/// <remarks>
/// Quand le total est atteint, une source qui tient moins de <see cref="Garanties"/> places
/// en obtient encore une.
/// </remarks>
public sealed class PlacesAccueil
{
    private readonly Lock _verrou = new();
    private readonly Dictionary<string, int> _parAdresse = new(StringComparer.Ordinal);
    private int _total;

    /// <param name="parAdresse">Le plafond par source.</param>
    /// <param name="total">Le plafond total.</param>
    /// <param name="garanties">Les places qu'une source obtient encore quand le total est atteint.</param>
    public PlacesAccueil(int parAdresse = 32, int total = 1024, int garanties = 4)
    {
        ParAdresse = parAdresse;
        Total = total;
        Garanties = garanties;
    }

    /// <summary>Le plafond par source.</summary>
    public int ParAdresse { get; }
    /// <summary>Le plafond total.</summary>
    public int Total { get; }
    /// <summary>Les places garanties à chaque source au-delà du total.</summary>
    public int Garanties { get; }

    /// <summary>La clé sous laquelle on compte une source.</summary>
    public static string Cle(string adresse) => AideTelegram.CleAdresse(adresse);

    /// <summary>Le nombre de places prises.</summary>
    public int EnCours
    {
        get { using var _ = _verrou.EnterScope(); return _total; }
    }

    /// <summary>
    /// Réserver une place, ou <c>null</c> s'il n'y en a plus pour cette source.
    /// </summary>
    /// <param name="adresse">L'adresse de la source.</param>
    /// <remarks>
    /// La place se rend en disposant l'objet rendu.
    /// </remarks>
    public IDisposable? Prendre(string adresse)
    {
        adresse = Cle(adresse);
        using (_verrou.EnterScope())
        {
            var dejaLa = _parAdresse.GetValueOrDefault(adresse);
            if (dejaLa >= ParAdresse || (_total >= Total && dejaLa >= Garanties))
            {
                return null;
            }
            _parAdresse[adresse] = dejaLa + 1;
            _total++;
        }
        return new Place(this, adresse);
    }

    private void Rendre(string adresse)
    {
        using var _ = _verrou.EnterScope();
        _total--;
        var restantes = _parAdresse.GetValueOrDefault(adresse) - 1;
        if (restantes <= 0)
        {
            _parAdresse.Remove(adresse);
            return;
        }
        _parAdresse[adresse] = restantes;
    }

    private sealed class Place(PlacesAccueil places, string adresse) : IDisposable
    {
        private int _rendue; // la place n'est rendue qu'une fois, même si Dispose revient

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _rendue, 1) == 0)
            {
                places.Rendre(adresse);
            }
        }
    }
}
