using System.Text.Json.Serialization;

namespace ElneRel.Relais;

/// <summary>
/// Un PC de l'annuaire du concentrateur, envoyé au technicien dans <see cref="Reponse.Fiches"/>.
/// <see cref="Pc"/> est la clé de la fiche dans l'annuaire ; <see cref="NomEntreprise"/> et
/// <see cref="DossierEntreprise"/> gardent le nom et le dossier de l'entreprise quand le carnet
/// personnel du compte les remplace (<see cref="Personnel"/>).
/// </summary>
public sealed record FicheClient(string Pc, string? Nom, string? Dossier, string? Notes, bool Connecte,
    string Vu, string Entreprise, string? Id, string? Machine, string? NomEntreprise, string? DossierEntreprise,
    bool EstBloquee = false, string? Accord = null, string? AncienId = null, DateTime? IdChange = null,
    string? Demande = null)
{
    /// <summary>Dossier des PC joints par ID et code (même valeur que <c>AnnuaireConcentrateur.DossierParId</c>).</summary>
    private const string DossierParId = "Assistance par ID";

    /// <summary>Le nom et le dossier viennent du carnet personnel du compte.</summary>
    public bool Personnel { get; init; }

    /// <summary>Fin du refus de connexion de la personne, s'il court encore (UTC).</summary>
    public DateTime? Occupe { get; init; }

    /// <summary>Dernier déblocage de l'assistance par la personne (UTC).</summary>
    public DateTime? Libere { get; init; }

    /// <summary>Nom affiché : le nom donné, sinon le nom de la machine, sinon la fiche.</summary>
    [JsonIgnore]
    public string Titre => string.IsNullOrWhiteSpace(Nom) ? Machine ?? Pc : Nom;

    /// <summary>Clé de la fiche dans l'annuaire du concentrateur, pour ne pas la lister deux fois.</summary>
    [JsonIgnore]
    public string AncreLocale => Pc;

    /// <summary>
    /// L'ID d'un PC récent joint par ID et code (rangé dans le dossier virtuel de l'assistance par ID),
    /// null pour un PC de l'annuaire.
    /// </summary>
    public string? IdParCode() => (Personnel ? DossierEntreprise : Dossier) == DossierParId ? Id : null;
}
