namespace ElneRel.Remote;

// Ce qui se passe quand la connexion à un PC finit, et ce qu'on en dit à l'utilisateur : la fenêtre (titre, état,
// message) comme le journal. Pur : heures passées en paramètre, rien du cycle de vie client.
public sealed class ControleVue(Func<DateTime> heureLocale, Func<DateTime> heureUtc) {
    public enum Fin {
        Aucune,
        Terminee,
        Bloquee,
        Refus,
    }

    public sealed record Annonce(Fin Fin, string Etat, string Message, string Titre);

    // Nombre de lignes gardées au plus dans le journal.
    public const int MessagesMax = 200;

    // La fin que décrit le message du relais, s'il en décrit une.
    public static Fin LireFin(string? message) => message switch {
        null => Fin.Aucune,
        _ when message.Contains("connexions bloquees par la personne devant le PC", StringComparison.Ordinal) => Fin.Bloquee,
        _ when message.Contains("La personne utilise ce PC", StringComparison.Ordinal) || message.Contains("Connexion refusée par la personne", StringComparison.Ordinal) => Fin.Refus,
        _ when message.Contains("session terminee par la personne devant le PC", StringComparison.Ordinal) => Fin.Terminee,
        _ => Fin.Aucune,
    };

    // Annonce pour une fin donnée. Null quand la connexion n'a pas fini mal.
    public static Annonce? Annoncer(string? message, bool parId) {
        switch (LireFin(message)) {
            case Fin.Bloquee: {
                var marque = message!.IndexOf("jusqu'a ", StringComparison.Ordinal);
                var delai = marque >= 0 ? " jusqu'à " + message![(marque + "jusqu'a ".Length)..].Trim() : " pendant 15 minutes";
                return new Annonce(Fin.Bloquee, "connexions bloquées par la personne devant le PC" + delai,
                    "La personne devant le PC a bloqué toutes les connexions" + delai + ", par sécurité. Personne ne peut entrer avant, même avec le code.",
                    "Connexions bloquées");
            }
            case Fin.Refus: {
                var marque = message!.IndexOf("La personne utilise ce PC", StringComparison.Ordinal);
                var motif = marque >= 0 ? message![marque..] : "Connexion refusée par la personne";
                return new Annonce(Fin.Refus, motif, marque >= 0 ? motif + "." : "La personne devant le PC a refusé la connexion.", marque >= 0 ? "La personne utilise ce PC" : "Connexion refusée par la personne");
            }
            case Fin.Terminee:
                return new Annonce(Fin.Terminee, "session terminée par la personne devant le PC",
                    parId
                        ? "La personne devant le PC a terminé la session. Pour revenir, demandez-lui l'ID et le nouveau code."
                        : "La personne devant le PC a terminé la session. Vous pouvez vous reconnecter : selon le réglage de ce PC, elle devra peut-être accepter.",
                    "Session terminée");
            default:
                return null;
        }
    }

    public static readonly TimeSpan AttenteReconnexion = TimeSpan.FromSeconds(22);

    // Temps restant avant de se reconnecter, depuis l'heure de fin.
    public TimeSpan AvantReconnexion(DateTime fin) => AttenteReconnexion - (heureUtc() - fin);

    public static string TexteReconnexion(TimeSpan attente) => $"reconnexion dans {Math.Ceiling(attente.TotalSeconds)} s...";

    // Le journal : les lignes gardées, horodatées.
    public IReadOnlyList<string> Messages => _messages;

    // Garde un message dans le journal, sauf s'il est vide, contient « ░ » ou répète la dernière ligne.
    public void Garder(string? message) {
        if (string.IsNullOrWhiteSpace(message) || message.Contains('░') || (_messages.Count > 0 && _messages[^1].EndsWith("  " + message, StringComparison.Ordinal))) {
            return;
        }
        _messages.Add($"{heureLocale():HH:mm:ss}  {message}");
        if (_messages.Count > MessagesMax) {
            _messages.RemoveAt(0);
        }
    }

    // Le journal mis en texte, avec un en-tête.
    public string TexteMessages(string titrePc) => $"ElneRel Remote - {titrePc} - {heureLocale():dd/MM/yyyy HH:mm}\n{string.Join("\n", _messages)}\n";

    // Position relative d'un point dans une surface, bornée entre 0 et 1.
    public static (double X, double Y) Position(double x, double y, double largeur, double hauteur) =>
        (Math.Clamp(x / largeur, 0d, 1d), Math.Clamp(y / hauteur, 0d, 1d));

    // Texte de la carte d'attente dans la fenêtre de contrôle, toujours à jour au moment d'être lu.
    public string TitreAccord => $"En attente de l'accord de la personne : connexion dans {(int)Math.Ceiling(Accord.Reste.TotalSeconds)} s";

    public CarteAccordVue Accord { get; } = new(heureUtc);

    private readonly Func<DateTime> heureLocale = heureLocale;
    private readonly Func<DateTime> heureUtc = heureUtc;
    private readonly List<string> _messages = [];

    // Badge de session limitée, avec le temps restant des outils admin sur ce PC quand ils sont ouverts.
    public static string Badge(TimeSpan? resteAdmin) => resteAdmin is { } reste
        ? $"Session limitée · outils admin sur ce PC (expire dans {Math.Max(1, (int)Math.Ceiling(reste.TotalMinutes))} min)"
        : "Session limitée";

    // Infobulle du badge, selon que les outils admin sont ouverts ou non.
    public static string InfobulleBadge(bool adminOuvert) => adminOuvert
        ? "Les outils d'administration de ce PC sont ouverts pour cette session ; ils se ferment après 30 min sans usage, ou avec la session. Les autres PC demandent à nouveau le code."
        : "Support par ID et code : écran, fichiers, chat. Les outils d'administration (commandes, services...) demandent le code de l'application d'authentification, pour ce PC seulement.";
}
