namespace ElneRel.Relais;

/// <summary>
/// Affichage par défaut hors console : les lignes partent dans le journal (`--log`), sans mise en
/// forme. C'est le service installé qui s'en sert : `journalctl -u elnerel-relais -f` remplace la
/// fenêtre console absente.
/// </summary>
public sealed class AffichageJournal(Action<string> ecrire) : IAffichage
{
    public void Demarrage(string titre, IReadOnlyList<string> explication,
        IReadOnlyList<(string Role, string Adresse, string Detail)> lignes, string consigne)
    {
        ecrire(titre);
        foreach (var e in explication) ecrire(e);
        foreach (var (role, adresse, detail) in lignes) ecrire($"{role} : {adresse} {detail}");
        ecrire(consigne);
    }

    public void Pret(string message) => ecrire("PRET : " + message);
    public void Probleme(string message) => ecrire("PROBLEME : " + message);
    public void Info(string message) => ecrire(message);
    public void Detail(string message) => ecrire(message);
}
