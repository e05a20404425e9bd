namespace ElneRel.Relais;

/// <summary>Les transferts de fichiers entre le technicien et ce PC, tels que le panneau d'aide les montre.</summary>
public static class Transferts
{
    /// <summary>L'avancée d'un transfert.</summary>
    public static event Action<TransfertEtat>? Change;

    /// <summary>Passe l'avancée reçue de l'agent au panneau.</summary>
    public static void Relayer(TransfertEtat etat) => Change?.Invoke(etat);
}
