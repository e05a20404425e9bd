/*
 * Shows each file transfer as one card in the activity list, keyed by the transfer's Id. The first
 * state seen for an Id builds a title line and a thin progress bar and stores them. Later states
 * only rewrite that title and bar. A finished state writes the final line, hides the bar and drops
 * the Id.
 */
using Avalonia.Controls.Primitives;
using System.Threading.Channels;
using ElneRel.Relais;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
namespace ElneRel.Remote;

public partial class PanneauAide : UserControl
{
    private void Transfert(TransfertEtat etat)
    {
        if (!_transferts.TryGetValue(etat.Id, out var t))
        {
            var titre = Copie.Ligne("", TexteActivite);
            titre.FontSize = 12;
            titre.TextWrapping = TextWrapping.Wrap;
            var barre = new ProgressBar { Minimum = 0, Maximum = 1, Height = 4, MinHeight = 4, Margin = new Thickness(0, 3, 0, 2), Foreground = (IBrush)Application.Current!.FindResource("TerracottaFonce")! };
            var haut = new StackPanel();
            haut.Children.Add(titre);
            haut.Children.Add(barre);
            var carte = Copie.Datee(haut);
            Activite.Children.Add(carte);
            while (Activite.Children.Count > 100) Activite.Children.RemoveAt(0);
            ActiviteVide.IsVisible = false;
            // Holds the title, the bar, the start time used as the line prefix, and the byte count
            // at first sight, which is later passed to Tailles.Avance.
            t = (titre, barre, DateTime.Now.ToString("HH:mm"), etat.Faits);
            _transferts[etat.Id] = t;
        }
        var qui = Tuga.Affiche(etat.Qui is { Length: > 0 } ? etat.Qui : "Le technicien");
        var sens = etat.VersCePc ? "envoie un fichier" : "récupère un fichier";
        if (etat.Fini)
        {
            // Once removed, a later state with the same Id starts a new card.
            _transferts.Remove(etat.Id);
            t.Item2.IsVisible = false;
            var quoi = etat.VersCePc ? "reçu" : "envoyé";
            var avance = etat.Erreur is { } err ? $"{err} ({Tailles.Lisible(etat.Faits)} sur {Tailles.Lisible(etat.Total)})"
                : $"{quoi} ({Tailles.Lisible(etat.Total)} en {Tailles.Duree(etat.Duree)})";
            Tuga.Ecrire(t.Item1, $"{t.Item3}  {qui} {sens} : {etat.Chemin} : {avance}");
        }
        else
        {
            // For example, 750 of 1000 bytes gives 0.75; a Total of 0 leaves the bar at 0, and
            // overshoot is clamped to 1.
            t.Item2.Value = etat.Total > 0 ? Math.Min(1, etat.Faits / (double)etat.Total) : 0;
            var avance = Tailles.Avance(etat.Faits, etat.Total, etat.Duree, t.Item4);
            Tuga.Ecrire(t.Item1, $"{t.Item3}  {qui} {sens} : {etat.Chemin} : {avance}");
        }
        Defiler();
    }
}
