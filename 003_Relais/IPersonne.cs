namespace ElneRel.Relais;

/// <summary>La personne d'assistance du PC, telle que le tube du service la sert à l'interface.</summary>
public interface IPersonne
{
    EtatAide Etat();
    void NouveauCode();
    bool ChoisirCode(string chiffres);
    void Revoquer(string code);
    void Bloquer(TimeSpan duree);
    void Debloquer();
    void LeverRefus();
    void Terminer(string cle);
    void Accord(bool actif, int secondes, bool refuserSansReponse = false);
}
