namespace ElneRel.Relais;

// Un compteur quotidien plafonne, remis a zero au premier comptage d'un nouveau jour
// (calendrier UTC par defaut). Methodes synchrones uniquement.
public sealed class PlafondJour(int max, Func<DateTime>? maintenant = null)
{
    private readonly Func<DateTime> _maintenant = maintenant ?? (() => DateTime.UtcNow);
    private readonly Lock _verrou = new();
    private DateOnly _jour;
    private int _nombre;

    public int Max => max;

    // Atteint lorsque le compte du jour courant a rejoint le plafond ; un compte d'un autre jour ne compte plus.
    public bool Atteint
    {
        get
        {
            using (_verrou.EnterScope())
                return _jour == DateOnly.FromDateTime(_maintenant()) && _nombre >= max;
        }
    }

    // Compte une demande ; le changement de jour remet d'abord le compte a zero.
    public void Compter()
    {
        using (_verrou.EnterScope())
        {
            var j = DateOnly.FromDateTime(_maintenant());
            if (_jour != j)
            {
                _jour = j;
                _nombre = 0;
            }
            _nombre++;
        }
    }
}
