/*
 * Declares data-only records nested in AnnuaireConcentrateur with no behaviour of their own;
 * AccesAuPc nests lists of CompteAuPc and SeancePc, and DemandeAAviser wraps a DemandePc.
 */
namespace ElneRel.Relais;

public sealed partial class AnnuaireConcentrateur
{
    public sealed record SeancePc(string Technicien, DateTime Quand, int? Duree, bool ParCode = false);

    /// <summary>
    /// Comptes and Seances are mutable lists, so copies made with "with" share them, and record
    /// equality compares them by reference, not by content.
    /// </summary>
    public sealed record AccesAuPc(string Fiche, string Titre, string Entreprise, string Dossier,
        string Machine, List<CompteAuPc> Comptes, List<SeancePc> Seances,
        string? Id = null, string? Notes = null, string? Nom = null, string? Accord = null,
        DateTime? Occupe = null);

    public sealed record RecentCode(string Id, string Nom, DateTime Fin, DateTime? Occupe = null, DateTime? Libere = null);

    public sealed record DemandePc(string Entreprise, string Par, string ParNom, string Message,
        DateTime Date, bool Avise = false, bool Acceptee = false, bool Connexion = false);

    /// <summary>
    /// Administrateurs is exposed read-only through this record, and Proprietaire is null unless
    /// given.
    /// </summary>
    public sealed record DemandeAAviser(string Fiche, string Titre, DemandePc Demande,
        IReadOnlyList<string> Administrateurs, string? Proprietaire = null);

    /// <summary>
    /// Only Erreur and Titre must be passed; the other members default to null or false.
    /// </summary>
    public sealed record ResultatDemande(string? Erreur, string? Titre, string? Fiche = null,
        string? Proprietaire = null, bool Acceptee = false);
}
