namespace ElneRel.Relais;

// Droits de reconnexion d'un compte sur une machine, pour une duree limitee. Memoire locale
// seule. L'horloge est injectable pour pouvoir tester l'expiration, et l'etat est protege par
// son propre verrou.
public sealed class AutorisationsReconnexion(Func<long>? horloge = null)
{
    // Motif de refus d'un code expire.
    public const string Refus = "Code expiré : demandez un nouveau code";
    // Duree de vie d'une autorisation.
    public static readonly TimeSpan Duree = TimeSpan.FromHours(4);

    private readonly List<Autorisation> _liste = [];
    private readonly Func<long> _ms = horloge ?? (() => Environment.TickCount64);
    private readonly Lock _verrou = new();

    // L'instance partagee du relais.
    public static AutorisationsReconnexion Courant { get; } = new();

    internal void Creer(string login, string machine, string code, long emiseServeur)
    {
        lock (_verrou)
        {
            _liste.RemoveAll(a => Meme(a, login, machine));
            _liste.Add(new Autorisation(login, machine, code,
                emiseServeur, _ms() + (long)Duree.TotalMilliseconds));
        }
    }

    // Ce qui reste de l'autorisation de ce compte sur cette machine, ou null s'il n'y en a pas
    // ou si elle a ete emise avant la revocation indiquee.
    public TimeSpan? Accepter(string login, string machine, long revoqueAvant)
    {
        lock (_verrou)
        {
            Nettoyer();
            var a = _liste.FirstOrDefault(x => Meme(x, login, machine));
            if (a is null)
            {
                return null;
            }
            if (revoqueAvant > 0 && a.CreeServeur <= revoqueAvant)
            {
                // Emise avant la revocation : elle ne sert plus.
                _liste.Remove(a);
                return null;
            }
            return TimeSpan.FromMilliseconds(a.FinMs - _ms());
        }
    }

    // Retire toutes les autorisations d'un compte, sans tenir compte de la casse.
    public void Revoquer(string login)
    {
        lock (_verrou)
        {
            _liste.RemoveAll(a => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase));
        }
    }

    // Retire les autorisations liees a ce code seulement ; les autres restent.
    public void RevoquerCode(string code)
    {
        lock (_verrou)
        {
            _liste.RemoveAll(a => a.Code == code);
        }
    }

    public void ToutRevoquer()
    {
        lock (_verrou)
        {
            _liste.Clear();
        }
    }

    // Nombre d'autorisations encore valides.
    public int Nombre
    {
        get
        {
            lock (_verrou)
            {
                Nettoyer();
                return _liste.Count;
            }
        }
    }

    private void Nettoyer() => _liste.RemoveAll(a => a.FinMs <= _ms());

    private static bool Meme(Autorisation a, string login, string machine)
        => string.Equals(a.Login, login, StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.Machine, machine, StringComparison.OrdinalIgnoreCase);

    private sealed record Autorisation(string Login, string Machine, string Code, long CreeServeur, long FinMs);
}
