using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Drag and drop between the two file panes, and the transfer queue.
///
/// Each pane lists its own machine.
/// </summary>
public sealed partial class FenetreFichiers : Window
{
    private void GlisserDepuis(Panneau p)
    {
        // Only moves that began inside the list count. Windows keeps delivering the pointer
        // to the window that went down, so without this check a drag that starts in one
        // pane and ends inside the other would also fire the drag of that other pane.
        var depart = new System.Collections.Generic.HashSet<int>();

        void Preparer(object? _, PointerPressedEventArgs e)
        {
            if (!p.LaListeTouchee(e)) return;

            depart.Add(e.Pointer.Id);
            GlisserPresse(p, e);
        }
        p.Liste.AddHandler(PointerPressedEvent, Preparer, RoutingStrategies.Tunnel,
            handledEventsToo: true);

        async Task /* glisse */ EnvoyerGlisseAsync(PointerEventArgs e)
        {
            var ok = depart.Remove(e.Pointer.Id);
            p.Cible(null);
            if (!ok) return;

            // The sources under the pointer ; the one you grab is among them if it's
            // selected, otherwise press-to-start already made it the current one.
            var sources = p.Selection().Select(c => p.Joindre(c.Nom)).ToList();
            if (sources.Count == 0) return;

            await EnvoyerAsync(sources, p.Sous(e.GetPosition(p.Liste)).Chemin);
        }
        p.Liste.AddHandler(PointerMovedEvent, (_, e) => GlisserBouge(p, e),
            RoutingStrategies.Tunnel);

        if (p.Local) AddHandler(PointerMovedEvent,
            (_, e) => GlisserSurvol(e),
            RoutingStrategies.Tunnel, handledEventsToo: true);

        if (p.Local) AddHandler(PointerReleasedEvent, (_, e) => GlisserLache(e),
            RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Only the remote pane takes drops : see GlisserDepuis.
    ///
    /// Dropped on the list or on the path field : either is inside Zone.
    /// </summary>
    private void DeposerSur(Panneau p, Control zone)
    {
        if (p.Local) return;

        DragDrop.SetAllowDrop(zone, true);
        zone.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Copy only : a move would want to delete the source on the other machine.
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
                ? DragDropEffects.Copy : DragDropEffects.None;
            p.Cible(p.Sous(e.GetPosition(p.Liste)).Item1);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        zone.AddHandler(DragDrop.DragLeaveEvent, (_, _) => p.Cible(null),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        zone.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            p.Cible(null);
            var items = e.DataTransfer.TryGetFiles();
            if (items is null) return;

            var sources = items.Select(i => i.TryGetLocalPath()).OfType<string>().ToList();
            if (sources.Count == 0) return;

            // A drop on a folder row targets that folder ; a drop on the empty space of the
            // list targets the folder shown.
            await EnvoyerAsync(sources, RegleTransferts.Destination(_labas.Chemin,
                p.Sous(e.GetPosition(p.Liste)).Chemin));
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo:
        false);
    }

    private static TextBlock Ligne(string propriete, IBrush couleur, double taille,
        FontWeight? poids = null)
        => new()
        {
            [!TextBlock.TextProperty] = new Binding(propriete),
            Foreground = couleur,
            FontSize = taille,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = poids ?? FontWeight.Normal,
            [!ToolTip.TipProperty] = new Binding(propriete)
                { Converter = new FuncValueConverter<string?, string?>(
                    v => string.IsNullOrEmpty(v) ? null : v) },
            [!Visual.IsVisibleProperty] = new Binding(propriete)
                { Converter = new FuncValueConverter<string?, bool>(
                    v => !string.IsNullOrEmpty(v)) },
        };

    /// <summary>
    /// Stops one transfer.
    ///
    /// Once files are already moved the operator confirms first, and may pause instead.
    /// Either way what is on the other side stays.
    /// </summary>
    private async Task AnnulerAsync(Transfert t)
    {
        var traites = t.Bilan.Traites;
        var moves = Interlocked.Read(ref t.Fait);
        if (traites > 0 || moves > 0)
        {
            var nombre = RegleTransferts.Nombre(traites);
            var modale = new Dialogue.Modale(this, Icone.Attention, "Arrêter ce transfert ?",
                $"Les {nombre} fichier{(traites > 1 ? "s" : "")} déjà "
                + $"{(t.Envoi ? "envoyé" : "copié")}{(traites > 1 ? "s" : "")} "
                + "restent sur place ; vous pourrez relancer plus tard, les fichiers "
                + "identiques seront ignorés.", 460);

            // Only while it is still turning : on a pass that has stopped there is nothing
            // left to pause.
            var pause = new Button { Classes = { "Lien" }, Content = "Mettre en pause plutôt",
                HorizontalAlignment = HorizontalAlignment.Center, IsVisible = t.Actif };
            pause.Click += (_, __) => modale.Fermer("pause");
            modale.Ajouter(pause);

            modale.Boutons("Arrêter", "Continuer", () => modale.Fermer("continuer"),
                () => modale.Fermer("arreter"));
            var choix = await modale.AttendreAsync() as string;

            if (choix is "pause") MettreEnPause(t);
            if (choix is not "arreter") return;
        }

        if (t.Actif)
        {
            t.Annule = true;
            t.Jeton?.Cancel();
        }
        else t.Fini("annulé", false);
    }

    /// <summary>
    /// The pass stops. Reprendre picks it up later on.
    /// </summary>
    private static void MettreEnPause(Transfert t)
    {
        t.Pause = true;
        t.Jeton?.Cancel();
    }

    private Control ListeTransferts()
    {
        // The buttons sit in a column shared by every row, so they line up from one
        // transfer to the next.
        var liste = new ItemsControl
        {
            [Grid.IsSharedSizeScopeProperty] = true,
            ItemsSource = _transferts,
            ItemTemplate = new FuncDataTemplate<Transfert?>((t, _) =>
            {
                if (t is null) return new Panel();

                var ligne = new Grid { Margin = new Thickness(0, 4) };
                ligne.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                ligne.ColumnDefinitions.Add(new ColumnDefinition(300, GridUnitType.Pixel));
                ligne.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto)
                    { SharedSizeGroup = "BoutonsTransfert" });

                var chemin = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 1 };
                chemin.Children.Add(new TextBlock { Text = t.Sens + "  " + t.Nom,
                    FontWeight = FontWeight.SemiBold, Foreground = Encre,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [ToolTip.TipProperty] = t.Sens + "  " + t.Nom });
                chemin.Children.Add(new TextBlock { Text = t.TrajetCourt, Foreground = Encre,
                    FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
                    [ToolTip.TipProperty] = t.Trajet });
                chemin.Children.Add(Ligne(nameof(Transfert.Detail), Encre, 11));
                chemin.Children.Add(Ligne(nameof(Transfert.Courant), Gris, 11));
                ligne[!ToolTip.TipProperty] = new Binding(nameof(Transfert.Erreurs))
                    { Converter = new Avalonia.Data.Converters.FuncValueConverter<string?,
                        string?>(v => string.IsNullOrEmpty(v) ? null : v) };
                ligne.Children.Add(chemin);

                var suivi = new StackPanel { Margin = new Thickness(12, 0),
                    VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
                suivi.Children.Add(new ProgressBar { Minimum = 0, Maximum = 1, Height = 6,
                    MinHeight = 6, Foreground = Terracotta,
                    [!RangeBase.ValueProperty] = new Binding(nameof(Transfert.Progression)) });
                suivi.Children.Add(Ligne(nameof(Transfert.Etat), Encre, 11.5));
                suivi.Children.Add(Ligne(nameof(Transfert.Rythme), Gris, 11.5));
                Grid.SetColumn(suivi, 1);
                ligne.Children.Add(suivi);

                var pause = new Button { Classes = { "Lien" }, Content = "Pause",
                    [!Visual.IsVisibleProperty] = new Binding(nameof(Transfert.Actif)) };
                pause.Click += (_, _) => MettreEnPause(t);

                var reprendre = new Button { Classes = { "Lien" },
                    [!ContentProperty] = new Binding(nameof(Transfert.TexteReprendre)),
                    [!Visual.IsVisibleProperty] = new Binding(nameof(Transfert.Reprenable)) };
                reprendre.Click += (_, _) => Reprendre(t);

                var reconnecter = new Button { Classes = { "Lien" }, Content = "Se reconnecter",
                    [!Visual.IsVisibleProperty] = new Binding(nameof(Transfert.Reconnectable)) };
                reconnecter.Click += (_, _) => Reconnecter(t);

                var annuler = new Button { Classes = { "Lien" }, Content = "Annuler",
                    [!Visual.IsVisibleProperty] = new Binding(nameof(Transfert.Annulable)) };
                annuler.Click += async (_, _) => await AnnulerAsync(t);

                var actions = new StackPanel { Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center, Spacing = 12, MinWidth = 170, Margin = new Thickness(0, 0, 16, 0) };
                actions.Children.Add(pause);
                actions.Children.Add(reprendre);
                actions.Children.Add(reconnecter);
                actions.Children.Add(annuler);
                Grid.SetColumn(actions, 2);
                ligne.Children.Add(actions);

                return ligne;
            }, supportsRecycling: false),
        };

        // Shown while the list is empty.
        var vide = new TextBlock { Text = "Les transferts s'affichent ici. Glissez des fichiers "
            + "d'un côté à l'autre, ou depuis l'Explorateur vers le client.",
            Foreground = Gris, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        _transferts.CollectionChanged += (_, _) => vide.IsVisible = _transferts.Count == 0;

        var titre = new TextBlock { Text = "Transferts", FontWeight = FontWeight.Bold,
            Foreground = Encre, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(titre, Dock.Top);
        DockPanel.SetDock(vide, Dock.Top);

        return new Border
        {
            Background = Surface, BorderBrush = Trait, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10),
            Child = new DockPanel
            {
                Children =
                {
                    titre, vide,
                    new ScrollViewer { Content = liste },
                },
            },
        };
    }

    // --- transfers ------------------------------------------------------------------

    private string Pc => RegleTransferts.Pc(_client, _titre);

    /// <summary>
    /// The legend on each pane names where the selection goes.
    /// </summary>
    private void MontrerDestinations()
    {
        // Each one names what its own button will do with the selection.
        if (_ici is null || _labas is null) return;

        _ici.MontrerDestination(RegleTransferts.LibelleEnvoi(_labas.Chemin),
            $"Envoyer la sélection vers {_labas.Chemin} sur {Pc} (le dossier ouvert à droite ; "
            + "en glissant, le dossier survolé)");
        _labas.MontrerDestination(RegleTransferts.LibelleReception(_ici.Chemin),
            $"Recevoir la sélection dans {_ici.Chemin} sur ce PC (le dossier ouvert à gauche ; "
            + "en glissant, le dossier survolé)");
    }

    /// <summary>
    /// The Envoyer button and the Copier right-click item : the selection as the operator
    /// set it, not just the row the arrow is over.
    ///
    /// Selections cross machines : listed in one pane, they land in the folder open in the
    /// other, or in the hovered folder when one is given.
    /// </summary>
    private async Task TransfererSelectionAsync(Panneau source, string? survole = null)
    {
        var selection = source.Selection();

        if (source.Local)
            await EnvoyerAsync(selection.Select(c => source.Joindre(c.Nom)).ToList(),
                RegleTransferts.Destination(_labas!.Chemin, survole));
        else
        {
            var dossier = RegleTransferts.Destination(_ici!.Chemin, survole);
            foreach (var c in selection)
            {
                var labas = source.Joindre(c.Nom);
                var ici = Path.Combine(dossier, c.Nom);
                var taille = c.Taille;
                Ajouter(new Transfert(c.Nom, envoi: false, labas, ici,
                    $"{Pc} : {labas}", $"Ce PC : {ici}", dossier,
                    (t, j) => Moteur.RecevoirAsync(t, labas, ici, c.Dossier, taille, j)));
            }
        }
    }

    private Task EnvoyerAsync(List<string> sources, string dossierLabas)
    {
        foreach (var chemin in sources)
        {
            var nom = Path.GetFileName(chemin.TrimEnd(Path.DirectorySeparatorChar));
            var cible = dossierLabas.TrimEnd('\\', '/') + _separateurLabas + nom;
            Ajouter(new Transfert(nom, envoi: true, chemin, cible,
                $"Ce PC : {chemin}", $"{Pc} : {cible}", dossierLabas,
                (t, j) => Moteur.EnvoyerAsync(t, chemin, cible, j)));
        }
        return Task.CompletedTask;
    }

    private string Mode() => RegleTransferts.Mode(
        EtablissementP2P.Lien(EtablissementP2P.Cle(Serveur.Port, _client))?.Distant.Address);

    private void Ajouter(Transfert t)
    {
        t.Compte = ConnexionTechnicien.Compte;

        _transferts.Insert(0, t);
        ExecuterAsync(t);
        Signaler(true);
    }

    private MoteurTransferts Moteur => _moteur ??= new MoteurTransferts(
        async jeton => await _ouvrir(jeton),
        () => _separateurLabas, _fin.Token)
    {
        Mode = Mode,
        Depart = DepartAsync,
        MontrerArrivee = (labas, cible) => MontrerArriveeAsync(labas ? _labas : _ici, cible),
        ApresReussite = t => (t.Envoi ? _labas : _ici).AllerAsync((t.Envoi ? _labas : _ici).Chemin),
    };

    private Task ExecuterAsync(Transfert t) => Moteur.ExecuterAsync(t, j => t.Travail(t, j));

    private Task CreerDossierLabasAsync(string dossier, CancellationToken jeton)
        => Moteur.CreerDossierLabasAsync(dossier, jeton);

    /// <summary>
    /// Shows a transfer as it arrives : the pane open on the target's parent folder is
    /// reloaded when it doesn't already show the target.
    /// </summary>
    private static async Task MontrerArriveeAsync(Panneau panneau, string cible)
    {
        var parent = cible.TrimEnd('\\', '/');
        var i = parent.LastIndexOfAny(['\\', '/']);
        parent = i > 0 ? (i == 2 && parent[1] == ':' ? parent[..3] : parent[..i])
                       : parent[..Math.Max(0, i + 1)];

        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (string.Equals(panneau.Chemin.TrimEnd('\\', '/'), parent.TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase) && !panneau.Montre(cible))
                await panneau.AllerAsync(panneau.Chemin);
        });
    }

    /// <summary>
    /// Resumes an interrupted transfer with the conflict choice kept from the previous
    /// attempt.
    /// </summary>
    private void Reprendre(Transfert t)
    {
        t.PolitiqueImposee = t.PolitiqueRetenue ?? default;
        ExecuterAsync(t);
    }
}
