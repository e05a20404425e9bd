/*
 * After Activer, class handlers watch every TextBox whose PasswordChar is set: a keystroke marks
 * Frappe, and each text, PasswordChar or load change feeds the field's RegleOeil, whose Visible
 * flag toggles the reveal-button class. Shown fields sit in a weak list that a 250 ms timer polls
 * to hide them, and per-field state is weakly keyed, so it goes away with its field.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

// L'oeil des champs mot de passe: montre selon la regle de l'oeil, puis replie tout seul.
public static class OeilMotDePasse
{
    private const string ClasseOeil = "revealPasswordButton";

    private static readonly ConditionalWeakTable<TextBox, Etat> Etats = [];
    private static readonly List<WeakReference<TextBox>> Montres = [];
    private static readonly DispatcherTimer Minuteur = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private static bool _active;

    private sealed class Etat
    {
        public bool Frappe;
        public readonly RegleOeil Regle = new();
    }

    public static void Activer()
    {
        // Class handlers are global, so a second call would register each one again.
        if (_active)
            return;
        _active = true;

        TextBox.TextInputEvent.AddClassHandler<TextBox>((champ, _) =>
        {
            if (EstMotDePasse(champ))
                Etats.GetOrCreateValue(champ).Frappe = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        TextBox.TextProperty.Changed.AddClassHandler<TextBox>((champ, _) => Changer(champ));
        TextBox.PasswordCharProperty.Changed.AddClassHandler<TextBox>((champ, _) => Changer(champ));
        Control.LoadedEvent.AddClassHandler<TextBox>((champ, _) => Changer(champ));

        Minuteur.Tick += (_, _) => Tic();
    }

    private static bool EstMotDePasse(TextBox champ) => champ.PasswordChar != default;

    private static void Changer(TextBox champ)
    {
        if (!EstMotDePasse(champ))
            return;
        var etat = Etats.GetOrCreateValue(champ);
        // Read and clear: only the first change after a keystroke counts as typed, and changes
        // made from code arrive with false.
        var frappe = etat.Frappe;
        etat.Frappe = false;

        var maintenant = DateTime.UtcNow;
        etat.Regle.Tic(maintenant);
        // When Change returns true, RevealPassword is reset so the text is masked again before
        // visibility is applied.
        if (etat.Regle.Change(champ.Text, frappe, maintenant))
            champ.RevealPassword = false;
        Montrer(champ, etat.Regle.Visible);
    }

    private static void Montrer(TextBox champ, bool visible)
    {
        champ.Classes.Set(ClasseOeil, visible);
        if (!visible)
        {
            champ.RevealPassword = false;
            return;
        }
        // Tracks each field once, however often it is shown.
        if (!Montres.Any(r => r.TryGetTarget(out var t) && t == champ))
            Montres.Add(new WeakReference<TextBox>(champ));
        Minuteur.Start();
    }

    private static void Tic()
    {
        var maintenant = DateTime.UtcNow;
        // A copy, because entries are removed during the loop.
        foreach (var reference in Montres.ToArray())
        {
            if (!reference.TryGetTarget(out var champ) || !Etats.TryGetValue(champ, out var etat))
            {
                // Champ libere: on l'oublie.
                Montres.Remove(reference);
                continue;
            }
            etat.Regle.Tic(maintenant);
            if (!etat.Regle.Visible)
            {
                Montrer(champ, false);
                Montres.Remove(reference);
            }
        }
        // The timer runs only while some field is shown, and Montrer starts it again.
        if (Montres.Count == 0)
            Minuteur.Stop();
    }
}
