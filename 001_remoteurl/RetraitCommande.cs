namespace ElneRel.Remote;

/// <summary>Ce que fait le bouton de retrait sur la commande choisie.</summary>
public enum RetraitCommande
{
    /// <summary>Rien à retirer : pas une commande, ou pas le droit.</summary>
    Aucun,
    Supprimer,
    /// <summary>Livrée avec l'application : elle se masque sur ce poste.</summary>
    Masquer,
    /// <summary>Livrée et masquée : elle se montre de nouveau.</summary>
    Montrer,
    Reafficher = Montrer,
}
