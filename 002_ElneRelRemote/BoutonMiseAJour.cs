using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Le contrôle de mise à jour : un bouton rond discret qui lance une recherche, un texte d'état
/// qui en donne le résultat, et un lien qui suit le téléchargement en arrière-plan et propose
/// d'installer la version visée.
/// </summary>
public sealed class BoutonMiseAJour : StackPanel
{
    /// <summary>Présente la mise à jour trouvée ; par défaut, la carte de mise à jour.</summary>
    public Func<Window, MiseAJour.Publiee, Task>? Proposer { get; set; }

    private readonly Button _bouton;
    private readonly TextBlock _etat;

    /// <summary>Le lien qui montre l'état du téléchargement en arrière-plan.</summary>
    private readonly Button _fond;

    private IDisposable? _effacer;

    public BoutonMiseAJour()
    {
        // Pas d'attente à l'ouverture : si une version nouvelle est déjà attendue, le lien
        // l'annonce à l'instant ; rien sinon, et l'onglet n'attend rien du réseau pour apparaître.
        _etat = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        _fond = new Button { Classes = { "Lien" }, Padding = new Thickness(3, 0), MinHeight = 0, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        Orientation = Orientation.Horizontal;
        Spacing = 4;
        VerticalAlignment = VerticalAlignment.Center;

        _bouton = new Button
        {
            Classes = { "Fantome" },
            Padding = new Thickness(3),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M20 11 A8 8 0 1 0 17.7 16.7 M20 5 V11 H14"),
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform,
                Stroke = (IBrush?)Application.Current!.FindResource("Gris"),
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            }
        };
        ToolTip.SetTip(_bouton, "Rechercher une mise à jour");
        AutomationProperties.SetName(_bouton, "Rechercher une mise à jour");
        _bouton.Click += async (_, _) => await ChercherAsync();

        _etat.Foreground = (IBrush?)Application.Current!.FindResource("Gris");

        Children.Add(_bouton);
        Children.Add(_etat);

        _fond.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is Window fenetre && MiseAJourFond.Visee is { } visee)
                await (Proposer ?? ((f, p) => CarteMiseAJour.ProposerAsync(f, p))).Invoke(fenetre, visee);
        };
        Children.Add(_fond);

        // L'état du téléchargement en arrière-plan est partagé : on s'y abonne à l'attache
        // et on s'en retire au détachement pour que le contrôle retiré ne soit plus mis à jour.
        AttachedToVisualTree += (_, _) => { MiseAJourFond.Change += MontrerFond; MontrerFond(); };
        DetachedFromVisualTree += (_, _) => MiseAJourFond.Change -= MontrerFond;
    }

    private void MontrerFond()
    {
        var etat = MiseAJourFond.Etat;
        var libelle = TelechargementFond.Libelle(etat);
        _fond.IsVisible = libelle is not null;
        _fond.Content = libelle;
        ToolTip.SetTip(_fond, etat.Raison ?? (MiseAJourFond.Visee is { } v ? $"Version {v.Version} : cliquez pour l'installer" : null));
    }

    private async Task ChercherAsync()
    {
        var fenetre = TopLevel.GetTopLevel(this) as Window;
        _bouton.IsEnabled = false;
        Montrer("Recherche…", null);
        try
        {
            var nouvelle = await MiseAJour.ChercherAsync();

            if (nouvelle is not null)
            {
                _etat.IsVisible = false;
                // La version trouvée devient la visée du téléchargement en arrière-plan
                // avant d'être proposée.
                MiseAJourFond.Viser(nouvelle);
                if (fenetre is not null)
                    await (Proposer ?? ((f, p) => CarteMiseAJour.ProposerAsync(f, p))).Invoke(fenetre, nouvelle);
            }
            else
            {
                Montrer($"À jour ({Identite.Libelle})", TimeSpan.FromSeconds(3));
            }
        }
        catch (MiseAJour.MiseAJourRefusee refus)
        {
            // La mise à jour est refusée : la version installée reste, et le détail va dans l'info-bulle.
            Montrer(refus.Message, TimeSpan.FromSeconds(12), alerte: true);
            ToolTip.SetTip(_etat, $"La version installée reste en place. Détail : {refus.Raison}");
        }
        catch (Exception ex)
        {
            Montrer("Recherche impossible", TimeSpan.FromSeconds(5));
            ToolTip.SetTip(_etat, ex.Message);
        }
        finally { _bouton.IsEnabled = true; }
    }

    /// <param name="duree">Quand l'affichage se retire de lui-même ; <c>null</c> le laisse.</param>
    /// <param name="alerte">Texte en rouge et en gras, quand la mise à jour a été refusée.</param>
    private void Montrer(string texte, TimeSpan? duree, bool alerte = false)
    {
        _effacer?.Dispose();
        _etat.Text = texte;
        _etat.Foreground = (IBrush?)Application.Current!.FindResource(alerte ? "Rouge" : "Gris");
        _etat.FontWeight = alerte ? FontWeight.SemiBold : FontWeight.Normal;
        ToolTip.SetTip(_etat, null); // l'info-bulle d'un message précédent ne reste pas
        _etat.IsVisible = true;
        if (duree is { } d)
            _effacer = DispatcherTimer.RunOnce(() => _etat.IsVisible = false, d);
    }
}
