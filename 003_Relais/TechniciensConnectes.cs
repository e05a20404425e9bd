namespace ElneRel.Relais;

/// <summary>Les techniciens connectés à ce PC, les photos de leurs avatars et le blocage des connexions.</summary>
public static class TechniciensConnectes
{
    /// <summary>Durée d'un blocage des connexions demandé par la personne.</summary>
    public static readonly TimeSpan Blocage = TimeSpan.FromMinutes(15);

    private static readonly Lock Verrou = new();
    private static IReadOnlyList<TechnicienConnecte> _liste = [];
    private static Action<string, bool>? _renvoi;
    private static readonly Dictionary<string, byte[]> Photos = [];
    private static DateTime? _bloqueJusque;

    /// <summary>La liste a changé.</summary>
    public static event Action? Change;

    public static IReadOnlyList<TechnicienConnecte> Liste() { lock (Verrou) return _liste; }

    /// <summary>Prend la liste tenue ailleurs (l'agent), avec le renvoi des coupures et des blocages vers lui.</summary>
    public static void Refleter(IReadOnlyList<TechnicienConnecte> liste, Action<string, bool> renvoi)
    {
        lock (Verrou) { _liste = liste; _renvoi = renvoi; }
        Change?.Invoke();
    }

    public static byte[]? Photo(string empreinte) { lock (Verrou) return Photos.GetValueOrDefault(empreinte); }

    public static void RecevoirPhoto(string empreinte, byte[] png)
    {
        lock (Verrou) Photos[empreinte] = png;
        Change?.Invoke();
    }

    /// <summary>Fin du blocage en cours (UTC), null sans blocage.</summary>
    public static DateTime? BloqueJusque
    {
        get { lock (Verrou) return _bloqueJusque is { } fin && fin > DateTime.UtcNow ? fin : null; }
    }

    /// <summary>Bloque les connexions : les techniciens présents sont coupés.</summary>
    public static void Bloquer(TimeSpan? duree = null)
    {
        Action<string, bool>? renvoi;
        lock (Verrou) { _bloqueJusque = DateTime.UtcNow + (duree ?? Blocage); renvoi = _renvoi; }
        renvoi?.Invoke("", true);
        Change?.Invoke();
    }

    public static void Debloquer()
    {
        lock (Verrou) _bloqueJusque = null;
        Change?.Invoke();
    }

    /// <summary>Coupe la session du technicien de cette clé.</summary>
    public static void Couper(string? cle)
    {
        Action<string, bool>? renvoi;
        lock (Verrou) renvoi = _renvoi;
        if (cle is not null) renvoi?.Invoke(cle, false);
    }
}
