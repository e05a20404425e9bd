namespace ElneRel.Relais;

/// <summary>Un technicien connecté à ce PC : sa clé de session, son nom, depuis quand, par code ou non.</summary>
public sealed record TechnicienConnecte(string Cle, string Nom, string? Entreprise, DateTime Depuis, bool Voir,
    bool ParCode, string? Avatar)
{
    /// <summary>La photo reçue pour son avatar, s'il y en a une.</summary>
    public byte[]? Photo => Avatar is null ? null : TechniciensConnectes.Photo(Avatar);
}
