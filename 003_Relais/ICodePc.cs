namespace ElneRel.Relais;

/// <summary>Le code d'assistance du PC, tel que la personne d'assistance le fait tourner.</summary>
public interface ICodePc
{
    /// <summary>Le code du moment, null quand il n'y en a pas.</summary>
    string? Code { get; }

    /// <summary>Le motif du blocage du code, null sans blocage.</summary>
    string? Blocage { get; }

    bool InterventionEnCours { get; }

    /// <summary>Tire un nouveau code ; à la main, les gardes sont coupées et les essais repartent.</summary>
    void Tirer(bool codeManuel = false, bool forcerPalier = false);

    /// <summary>Prend le code choisi par la personne ; faux s'il est refusé.</summary>
    bool Choisir(string chiffres);

    void Retirer();
}
