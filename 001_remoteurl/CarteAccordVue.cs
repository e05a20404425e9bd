using ElneRel.Relais;

namespace ElneRel.Remote;

// Carte d'attente d'accord, dans la fenêtre de contrôle.
public sealed class CarteAccordVue(Func<DateTime> horloge) {
    public const string TitreAttente = "En attente de l'accord de la personne";

    public const string DetailAttente =
        "La personne voit une fenêtre et peut accepter, refuser ou reporter. La liaison fonctionne : rien ne passe avant sa réponse.";

    private readonly Func<DateTime> _horloge = horloge;
    private TimeSpan _recu;
    private TimeSpan _total;
    private DateTime _recuA;

    // Vrai quand la personne a refusé, jusqu'à Fermer ou une nouvelle demande.
    public bool Refus { get; private set; }

    // Une nouvelle demande annonce sa durée ; la suivante fait le compte à rebours. Le restant est lu à
    // l'affichage à partir de l'heure d'arrivée, pour que la barre avance entre deux relectures.
    public void Recevoir(TimeSpan reste, bool nouvelle) {
        if (nouvelle) {
            Refus = false;
            _total = default;
        }
        _recu = reste;
        _recuA = _horloge();
        if (reste > _total) {
            _total = reste;
        }
    }

    // Ce qui reste d'après le relais, recalculé depuis la dernière lecture reçue.
    public TimeSpan Reste => TextesAccord.Restant(_recu, _horloge() - _recuA);
    public string TexteReste => $"connexion dans {(int)Math.Ceiling(Reste.TotalSeconds)} s";

    public double Barre => _total.TotalMilliseconds <= 0 ? 0 : Reste.TotalMilliseconds / _total.TotalMilliseconds;

    // On n'accepte que les textes reconnus ; dans le doute, une connexion refusée.
    public (string Titre, string Detail) Refuser(string? message) {
        Refus = true;
        var etat = message is null || message.StartsWith("Refusé par la personne", StringComparison.Ordinal)
            ? "Refusé par la personne"
            : message.StartsWith("Pas de réponse de la personne : connexion refusée", StringComparison.Ordinal)
                ? "Pas de réponse de la personne : connexion refusée"
                : message.StartsWith("La personne utilise ce PC", StringComparison.Ordinal)
                    ? message
                    : "Refusé par la personne";
        var detail = message is not null && message.StartsWith("La personne utilise ce PC", StringComparison.Ordinal)
            ? "La personne a demandé à ne pas être dérangée : aucune connexion n'est possible avant cette heure."
            : message ?? "";
        return (etat, detail);
    }

    // On cesse d'attendre : on rend la main à l'utilisateur.
    public void Fermer() => Refus = false;
}
