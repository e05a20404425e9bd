using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Le cœur de la fenêtre d'aide, pur pour être testé sans la fenêtre :
/// le compte à rebours du code, le message de la case attente et le parti qu'on en tire,
/// le bouton d'envoi au technicien, et les actions enregistrées.
/// </summary>
public sealed class AideVue(Func<DateTime> utc, Func<DateTime> locale)
{
    public static readonly TimeSpan Rotation = TimeSpan.FromMinutes(15);

    public DateTime ProchainCode { get; private set; } = utc() + Rotation;

    public TimeSpan Reste => ProchainCode - _utc();

    /// <summary>La fenêtre est restée ouverte plus de 15 min : tourner au lieu d'afficher un code déjà mort.</summary>
    public bool Tourner() // true quand il faut redessiner
    {
        if (Reste > TimeSpan.Zero) return false;
        Recommencer();
        return true;
    }

    public void Recommencer() => ProchainCode = _utc() + Rotation;

    /// <summary>Le compte à rebours jusqu'au prochain code du service, ou la raison de l'absence de code.</summary>
    public string TexteRotationService(string? code, DateTime prochainUtc, bool intervention, string? raison)
    {
        var reste = prochainUtc - _utc();
        if (reste < TimeSpan.Zero) reste = TimeSpan.Zero;
        return code is null ? raison ?? "Pas de code pour le moment." : TexteRotation(reste, intervention);
    }

    public static string TexteRotation(TimeSpan reste, bool intervention)
        => $"Nouveau code dans {(int)reste.TotalMinutes:00}:{reste.Seconds:00}" + (intervention ? " · intervention en cours" : "");

    public static string TexteBloque(DateTime finLocale)
        => $"Connexions bloquées jusqu'à {finLocale:HH:mm} : aucun technicien ne peut entrer.";

    public static string TexteRefus(DateTime finUtc)
        => $"Assistance bloquée jusqu'à {finUtc.ToLocalTime():H' h 'mm}";

    public string ResteRefus(DateTime finUtc)
    {
        var reste = finUtc - _utc();
        return "Encore " + (reste.TotalHours >= 1 ? $"{(int)reste.TotalHours} h {reste.Minutes:00} min" : $"{reste.Minutes} min {reste.Seconds:00} s")
            + " : aucun technicien ne peut se connecter à ce PC, même en cas d'urgence.";
    }

    public string TexteBlocage(TimeSpan blocage) => $"Tous les techniciens sont déconnectés et aucun ne peut entrer avant {_locale() + blocage:HH:mm}, même avec le code.";

    public static string Duree(TimeSpan d)
        => d.TotalHours >= 1
            ? d.Minutes == 0 ? $"{(int)d.TotalHours} h" : $"{(int)d.TotalHours} h {d.Minutes:00}"
            : $"{(int)d.TotalMinutes} min";

    /// <summary>
    /// La phrase du garde-fou : elle dit tout ce qui compte, durée et destinataire, parce qu'elle est toute seule
    /// (la personne la lit sans savoir dans quel écran elle est).
    /// </summary>
    public static string LigneGarde(string code, string technicien, DateTime? fin, TimeSpan garde)
        => $"Le code {TextesCommuns.Lisible(code)} reste valable tant qu'il sert, puis {Duree(garde)}"
           + (fin is { } d ? $" (jusqu'à {d.ToLocalTime():HH:mm} si plus personne ne s'en sert)" : "")
           + (technicien.Length > 0 ? $" pour {technicien}" : "");

    public static string SignatureGardes(IEnumerable<(string Code, string Technicien, DateTime? Fin)> gardes)
        => string.Join(";", gardes.Select(g => $"{g.Code}|{g.Technicien}|{g.Fin:HH:mm}"));

    /// <summary>Le réglage de l'accord tout seul, comme l'affiche l'aide dans la fenêtre des réglages.</summary>
    public static string LibelleAccord(ReglageAccord reglage)
        => "Avertissement avant connexion : " + (reglage.Actif ? $"{reglage.Secondes} s" : "désactivé")
           + (reglage.RefuserSansReponse ? ", refusée sans réponse" : "");

    /// <summary>Si le bouton d'envoi se montre : il faut un code, et pas de blocage.</summary>
    public static bool EnvoiVisible(string? code, bool bloque) => code is not null && !bloque;

    public bool EnvoiEnCours { get; private set; }
    private (string Texte, string Couleur, string? Code)? _resultatEnvoi; // code pour qu'il ne traîne pas après un nouveau code

    /// <summary>La phrase du bouton : rien pendant un envoi, puis son résultat tant que le code est le même, sinon l'invitation à envoyer.</summary>
    public Libelle? LibelleEnvoi(string appartenance, string? code)
    {
        if (EnvoiEnCours) return null;
        if (_resultatEnvoi is (var texte, var couleur, var signe) && signe == code) return new(texte, couleur, "Cliquer pour envoyer encore l'ID et le code aux techniciens");
        _resultatEnvoi = null;
        return new("Envoyer l'ID et le code au technicien " + TextesCommuns.DestinataireAide(appartenance), null, "Envoie l'ID et le code de ce PC aux techniciens par Telegram, avec un message si vous voulez");
    }

    public void DebutEnvoi() => EnvoiEnCours = true;
    public void FinEnvoi() => EnvoiEnCours = false;
    public void EnvoiReussi(string qui, DateTime heureUtc, bool deja, string? code) => _resultatEnvoi = ($"Envoyé au technicien {qui} à {TextesCommuns.Heure(heureUtc.ToLocalTime())}{(deja ? " (déjà envoyé)" : "")}", "Vert", code);
    public void EnvoiEchoue(Exception ex, string? code) => _resultatEnvoi = ("Pas envoyé : " + (ex is OperationCanceledException ? "le serveur ne répond pas" : ex.Message), "Rouge", code);

    /// <summary>Le label du bouton, avec l'infobulle : Envoyer l'ID et le code au technicien.</summary>
    public record Libelle(string Texte, string? Couleur, string Infobulle);

    public static string NomService(string nom, string entreprise)
        => TextesCommuns.NomTechnicien(nom) + (entreprise is { Length: > 0 } e ? $" ({e})" : "");

    /// <summary>Le délai dans lequel une même action se compte avec la précédente.</summary>
    public static readonly TimeSpan Regroupement = TimeSpan.FromMinutes(30);

    private readonly Func<DateTime> _utc = utc;
    private readonly Func<DateTime> _locale = locale;

    /// <summary>
    /// La phrase d'une action de l'utilisateur, avec son heure : la même phrase, encore affichée et dans les 30 minutes
    /// qui suivent la précédente, est comptée une fois de plus au lieu de repartir à un.
    /// </summary>
    public Note? Action(string texte, Func<string, string?> phrase, Func<string, bool> affichee)
    {
        // Une heure HH:mm suivie de deux espaces en tête : on garde cette heure.
        var avec = texte.Length > 7 && texte[2] == ':';
        var heure = avec ? texte[..5] : _locale().ToString("HH:mm");
        var sans = avec ? texte[7..] : texte;
        var ligne = phrase(sans);
        if (ligne is null) return null;
        if (_phrases.TryGetValue(ligne, out var avant) && _locale() - avant.Heure < Regroupement && affichee(ligne))
        {
            _phrases[ligne] = avant with { Fois = avant.Fois + 1 };
            return new Note(ligne, heure, avant.Fois + 1);
        }
        _phrases[ligne] = (1, _locale());
        return new Note(ligne, heure, 1);
    }

    /// <summary>L'action du journal : sa phrase, son heure, et combien de fois on l'a faite.</summary>
    public record Note(string Phrase, string Heure, int Fois)
    {
        /// <summary>Après un regroupement : l'ancienne ligne dit l'heure de la première fois et combien de fois.</summary>
        public string Recompte(string heurePremiere) => $"{heurePremiere}  {Phrase}  ×{Fois} (dernière fois {Heure})";

        public string Ligne => Heure + "  " + Phrase;
    }

    /// <summary>Oublier les actions déjà comptées : chaque phrase repart à un.</summary>
    public void Effacer() => _phrases.Clear();

    private readonly Dictionary<string, (int Fois, DateTime Heure)> _phrases = new();
}
