/*
 * Limits per address using two counters, one windowed over 15 minutes for failures and one over an
 * hour for new entries. Echec only counts a failure, and Bloquee tests it against EchecsMax.
 * SessionsMax is only stored here.
 */
namespace ElneRel.Relais;

public sealed class LimitesAdresse
{
    readonly CompteurFenetre _echecs;
    readonly CompteurFenetre _nouveaux;

    public LimitesAdresse(int echecsMax = 20, int nouveauxMax = 30, int sessionsMax = 400)
    {
        EchecsMax = echecsMax;
        NouveauxMax = nouveauxMax;
        SessionsMax = sessionsMax;
        _echecs = new CompteurFenetre(TimeSpan.FromMinutes(15));
        _nouveaux = new CompteurFenetre(TimeSpan.FromHours(1));
    }

    public int EchecsMax { get; }
    public int NouveauxMax { get; }
    public int SessionsMax { get; }

    public int Echec(string adresse) => _echecs.Ajouter(adresse);
    public bool Bloquee(string adresse) => _echecs.Atteint(adresse, EchecsMax);

    /// <summary>
    /// A refused request is not recorded, so only accepted ones count toward NouveauxMax.
    /// </summary>
    public bool NouveauPermis(string adresse)
    {
        if (_nouveaux.Atteint(adresse, NouveauxMax)) return false;
        _nouveaux.Ajouter(adresse);
        return true;
    }

    public void Nettoyer() { _echecs.Nettoyer(); _nouveaux.Nettoyer(); }
}
