/*
 * Holds the state of the prompt shown before a technician connects. Avancer is called repeatedly:
 * it refreshes Reste and Barre from the injected clock, and it settles the answer as SansReponse
 * once the deadline passes. Accepter, Refuser and PasMaintenant also settle the one answer. Only
 * the first of these calls counts, and Termine is raised for that one only. The static helpers
 * build the texts for the confirmation and for durations.
 */
using ElneRel.Relais;

namespace ElneRel.Remote;

public sealed class AccordVue : Observable
{
    private readonly Func<DateTime> _horloge;
    private readonly DateTime _fin;
    private readonly TimeSpan _duree;
    /// <summary>
    /// Continuations of Reponse do not run inline on the thread that calls Finir.
    /// </summary>
    private readonly TaskCompletionSource<ReponseAccord> _reponse = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private double _barre;
    private string _reste = "";

    public AccordVue(string technicien, TimeSpan duree, bool refuserSansReponse, Func<DateTime> horloge)
    {
        Technicien = technicien.Length > 0 ? technicien : "Un technicien";
        RefuserSansReponse = refuserSansReponse;
        _horloge = horloge;
        _duree = duree;
        // The deadline is fixed once, here. Every later clock reading is compared with it.
        _fin = horloge() + duree;
    }

    public string TitreFenetre => "ElneRel - connexion d'un technicien";
    public string Technicien { get; }
    public bool RefuserSansReponse { get; }
    public string Titre => Technicien + " va se connecter à ce PC";
    public string Explication => RefuserSansReponse
        ? "Il verra votre écran et pourra agir sur ce PC. Sans réponse, la connexion sera refusée."
        : "Il verra votre écran et pourra agir sur ce PC. Sans réponse, la connexion se fait à la fin du compte à rebours.";
    public string Reste { get => _reste; private set => Changer(ref _reste, value); }
    public double Barre { get => _barre; private set => Changer(ref _barre, value); }

    /// <summary>Le choix de la personne, ou SansReponse quand plus personne n'y est.</summary>
    public Task<ReponseAccord> Reponse => _reponse.Task;
    public bool Fini => _reponse.Task.IsCompleted;
    public event Action? Termine;

    public void Avancer()
    {
        if (Fini) return;
        var reste = _fin - _horloge();
        if (reste <= TimeSpan.Zero) { SansReponse(); return; }
        // Rounding up keeps the label above zero while time remains. For example, 2.3 s left shows
        // "dans 3 s".
        Reste = $"dans {(int)Math.Ceiling(reste.TotalSeconds)} s";
        // The bar falls from 1 to 0. For example, 12 s left out of 30 gives 0.4. A zero duration
        // gives 0 and avoids dividing by zero.
        Barre = _duree.TotalMilliseconds > 0 ? reste.TotalMilliseconds / _duree.TotalMilliseconds : 0;
    }

    public void Accepter() => Finir(new ReponseAccord(ChoixAccord.Accepter));
    public void Refuser() => Finir(new ReponseAccord(ChoixAccord.Refuser));
    public void PasMaintenant(TimeSpan duree) => Finir(new ReponseAccord(ChoixAccord.PasMaintenant, duree));

    /// <summary>"30" pour la zone libre de la fenêtre : une durée, ou rien si ce n'est pas un nombre.</summary>
    public bool PasMaintenantEnMinutes(string texte)
    {
        // Text that is not a number, zero and negative values are rejected, and no answer is set.
        if (!int.TryParse(texte, out var minutes) || minutes <= 0) return false;
        // The delay is capped at 1440 minutes, so "2000" becomes 24 h.
        PasMaintenant(TimeSpan.FromMinutes(Math.Min(minutes, 1440)));
        return true;
    }

    public void SansReponse() => Finir(new ReponseAccord(ChoixAccord.SansReponse));

    private void Finir(ReponseAccord reponse)
    {
        // TrySetResult fails once an answer exists, so later clicks or a late timeout change
        // nothing.
        if (!_reponse.TrySetResult(reponse)) return;
        Termine?.Invoke();
    }

    /// <summary>Ce qu'on confirme après un refus : un simple refus, ou un blocage jusqu'à une heure.</summary>
    public static string TexteConfirmation(string technicien, ReponseAccord reponse, DateTime? fin)
        => fin is { } d
            ? $"Vous avez bloqué l'assistance jusqu'à {d.ToLocalTime():H' h 'mm} ({Duree(reponse.Duree)}). Pendant ce temps, aucun technicien ne peut se connecter à ce PC, même en cas d'urgence."
            : "Vous avez refusé la connexion de " + (technicien.Length > 0 ? technicien : "ce technicien") + ". Il peut redemander, ou vous pouvez le prévenir qu'il peut revenir.";

    /// <summary>
    /// 90 min gives "1 h 30" and 2 h gives "2 h". Anything under a minute, such as 20 s, shows as
    /// "1 min".
    /// </summary>
    public static string Duree(TimeSpan d)
        => d.TotalHours >= 1
            ? $"{(int)d.TotalHours} h{(d.Minutes > 0 ? $" {d.Minutes:00}" : "")}"
            : $"{Math.Max(1, (int)d.TotalMinutes)} min";

    public static readonly IReadOnlyList<(string, TimeSpan)> AutresDurees =
    [
        ("30 min", TimeSpan.FromMinutes(30)),
        ("1 h", TimeSpan.FromHours(1)),
        ("2 h", TimeSpan.FromHours(2)),
        ("4 h", TimeSpan.FromHours(4)),
        ("8 h", TimeSpan.FromHours(8)),
        ("24 h", TimeSpan.FromHours(24)),
    ];
}
