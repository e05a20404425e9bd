namespace ElneRel.Relais;

/// <summary>
/// Ce que le relais montre à qui le regarde : la console (<see cref="AffichageConsole"/>), le
/// journal du service (<see cref="AffichageJournal"/>) ou le panneau d'aide du client.
/// </summary>
public interface IAffichage
{
    /// <summary>Le tableau de démarrage : titre, explication, une ligne par adresse, consigne.</summary>
    void Demarrage(string titre, IReadOnlyList<string> explication,
        IReadOnlyList<(string Role, string Adresse, string Detail)> lignes, string consigne);

    void Pret(string message);
    void Probleme(string message);
    void Info(string message);
    void Detail(string message);
}
