/*
 * Builds the interactive parts of one file column: the side lists of quick-access places and
 * favourites, the favourite toggle, header buttons, the list's context menu, and folder creation
 * and deletion. Every action branches on Local. The local side works through System.IO directly,
 * and the remote side goes through the owning window _f with CreerDossierLabasAsync or a
 * DemanderAsync request. Favourites are stored in _f, keyed by side and path. After a change,
 * RemplirLateral rebuilds the side column, or AllerAsync reloads the current folder, so the
 * display follows the change.
 */
using Avalonia.Controls;
using ElneRel.Relais;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using System.IO;

namespace ElneRel.Remote;

/// <summary>Transfert de fichiers dans une fenêtre indépendante, en panneaux Ici / Labas : accès
/// rapides, favoris retenus, et envoi ou réception de la sélection du panneau courant dans l'autre.</summary>
public sealed partial class FenetreFichiers : Window
{
    /// <summary>Une colonne : sa propre ligne de chemin, sa liste et sa ligne d'état.</summary>
    private sealed partial class Panneau
    {
        /// <summary>Une colonne de favoris ou d'accès rapides : nom au-dessus du chemin, un clic va là.
        /// Pour un favori, un clic droit propose de renommer ou de retirer, ce qui n'a pas de sens
        /// pour un accès rapide.</summary>
        private void Remplir(StackPanel cible, IEnumerable<RegleTransferts.AccesDistant> entrees, bool favori, string vide)
        {
            // Clearing first lets RemplirLateral call this again after a rename or removal without
            // duplicating buttons.
            cible.Children.Clear();
            // Only nom and chemin are always used; libre, total and erreur are optional, so a row
            // can show just a name.
            foreach (var (nom, chemin, libre, total, erreur) in entrees)
            {
                var contenu = new StackPanel();
                contenu.Children.Add(new TextBlock
                {
                    Text = nom,
                    Foreground = Encre,
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                if (libre is not null)
                    contenu.Children.Add(new TextBlock
                    {
                        Text = libre,
                        Foreground = Gris,
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    });
                // total is a fill ratio on a 0 to 1 bar that turns red from 0.9 up, so 0.95 is red
                // and 0.5 is terracotta.
                if (total is { } ratio)
                    contenu.Children.Add(new ProgressBar
                    {
                        Minimum = 0, Maximum = 1, Value = ratio,
                        Height = 3, MinHeight = 3,
                        Margin = new Thickness(0, 3, 0, 1),
                        Foreground = ratio >= 0.9 ? Rouge : Terracotta,
                        Background = Trait
                    });
                var bouton = new Button
                {
                    Classes = { "Fantome" },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8, 4),
                    Content = contenu
                };
                // An error message takes precedence in the tip. Otherwise the path alone is shown
                // when it equals the name, so "C:\" shows "C:\", while "Docs" at "C:\Users\Docs"
                // shows "Docs : C:\Users\Docs".
                ToolTip.SetTip(bouton, erreur ?? (nom == chemin ? chemin : nom + " : " + chemin));
                AutomationProperties.SetName(bouton, nom);
                // The navigation task is discarded, so the click handler returns without waiting
                // for the folder to load.
                bouton.Click += (_, _) => _ = AllerAsync(chemin);
                if (favori)
                {
                    var ren = new MenuItem { Header = "Renommer" };
                    ren.Click += async (_, _) =>
                    {
                        var n = await Dialogue.TexteAsync(_f, "Renommer le favori", "Nom", nom);
                        // A null or empty answer, from cancelling or clearing the field, leaves
                        // the favourite unchanged.
                        if (n is { Length: > 0 })
                        {
                            _f.RenommerFavori(Local, chemin, n);
                            RemplirLateral();
                        }
                    };
                    var retirer = new MenuItem { Header = "Retirer des favoris" };
                    retirer.Click += (_, _) =>
                    {
                        _f.RetirerFavori(Local, chemin);
                        RemplirLateral();
                        // Removal also calls Fil, as BasculerFavori does, while renaming only
                        // rebuilds the side column.
                        Fil();
                    };
                    bouton.ContextMenu = new ContextMenu { Items = { ren, retirer } };
                }
                cible.Children.Add(bouton);
            }
            // The placeholder text appears only when the sequence yielded no entries.
            if (cible.Children.Count == 0)
                cible.Children.Add(new TextBlock
                {
                    Text = vide,
                    Foreground = Gris,
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8, 2, 4, 6)
                });
        }

        /// <summary>Ajoute ou retire le dossier courant des favoris du panneau.</summary>
        private void BasculerFavori()
        {
            // An existing favourite is removed; otherwise adding is skipped for an empty Chemin,
            // so an empty path is never stored as a favourite.
            if (_f.EstFavori(Local, Chemin))
                _f.RetirerFavori(Local, Chemin);
            else if (Chemin.Length > 0)
                _f.AjouterFavori(Local, NomCourt(Chemin), Chemin);
            RemplirLateral();
            Fil();
        }

        /// <summary>Nom court d'un chemin, le dernier segment ou le chemin tel quel s'il n'y en a pas.</summary>
        private static string NomCourt(string chemin)
        {
            // For "C:\Users\Docs\", trimming gives "C:\Users\Docs" and the text after the last
            // separator is "Docs". For "C:\", trimming leaves "C:" with no separator, so the full
            // "C:\" is returned. For "/", trimming leaves "", i is -1, and "/" is returned.
            var nu = chemin.TrimEnd('\\', '/');
            var i = nu.LastIndexOfAny(['\\', '/']);
            return i >= 0 && i < nu.Length - 1 ? nu[(i + 1)..] : chemin;
        }

        /// <summary>Le menu contextuel de la liste du panneau : envoi ou réception de la sélection,
        /// ouverture, renommage, suppression, nouveau dossier, copie du chemin et ajout aux favoris.</summary>
        private ContextMenu Menu()
        {
            var menu = new ContextMenu();
            // Each item awaits its action inside the click handler, so an exception from the
            // action surfaces in that handler.
            MenuItem Entree(string titre, Func<Task> action)
            {
                var it = new MenuItem { Header = titre };
                it.Click += async (_, _) => await action();
                return it;
            }
            // Both sides use the same call with this panel, and only the label tells the user the
            // direction.
            menu.Items.Add(Entree(Local ? "Envoyer au client" : "Recevoir sur ce PC", () => _f.TransfererSelectionAsync(this)));
            menu.Items.Add(Entree("Ouvrir", OuvrirAsync));
            menu.Items.Add(new Separator());
            menu.Items.Add(Entree("Renommer (F2)", RenommerAsync));
            menu.Items.Add(Entree("Supprimer (Suppr)", SupprimerAsync));
            menu.Items.Add(Entree("Nouveau dossier", NouveauDossierAsync));
            menu.Items.Add(new Separator());
            menu.Items.Add(Entree("Copier le chemin", async () =>
            {
                // Selected entries are joined one full path per line. With nothing selected,
                // DefaultIfEmpty falls back to the current folder's path.
                var texte = string.Join(Environment.NewLine, Selection().Select(e => Joindre(e.Nom)).DefaultIfEmpty(Chemin));
                // Without a top-level or a clipboard, nothing is copied and nothing is reported.
                var presse = TopLevel.GetTopLevel(_f)?.Clipboard;
                if (presse is not null)
                    await presse.SetTextAsync(texte);
            }));
            menu.Items.Add(Entree("Ajouter aux favoris", () =>
            {
                // Only the single SelectedItem is considered, and only when it is a folder. Files
                // and any further selected items are ignored.
                if (Liste.SelectedItem is Element e && e.Dossier)
                {
                    _f.AjouterFavori(Local, e.Nom, Joindre(e.Nom));
                    RemplirLateral();
                }
                return Task.CompletedTask;
            }));
            return menu;
        }

        private async Task NouveauDossierAsync()
        {
            var nom = await Dialogue.TexteAsync(_f, "Nouveau dossier", "Nom du dossier", "Nouveau dossier");
            // Cancelling or entering an empty name creates nothing.
            if (nom is not { Length: > 0 })
                return;
            try
            {
                if (Local)
                    Directory.CreateDirectory(Joindre(nom));
                else
                    await _f.CreerDossierLabasAsync(Joindre(nom), _f._fin.Token);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught. The message goes to the status line, and
                // the listing is not reloaded.
                _etat.Text = e.Message;
                return;
            }
            // Reloading the current folder makes the new folder appear in the list.
            await AllerAsync(Chemin);
        }

        /// <summary>Supprime la sélection, dossiers compris et avec leur contenu, après confirmation.</summary>
        private async Task SupprimerAsync()
        {
            var choisis = Selection();
            if (choisis.Count == 0)
                return;
            // One item gives « name », and three give "ces 3 éléments".
            var libelle = choisis.Count == 1 ? "« " + choisis[0].Nom + " »" : $"ces {choisis.Count} éléments";
            if (!await Dialogue.ConfirmerAsync(_f, "Supprimer " + libelle + (Local ? "" : " sur le PC du client") + " ?\nLes dossiers sont supprimés avec tout leur contenu.", "Supprimer", "Annuler", Icone.Question, "Supprimer"))
                return;
            // Only the last failure is kept. The loop goes on after a failure, so every remaining
            // item is still attempted.
            string? erreur = null;
            foreach (var e in choisis)
                try
                {
                    if (Local)
                    {
                        if (e.Dossier)
                            Directory.Delete(Joindre(e.Nom), true);
                        else
                            File.Delete(Joindre(e.Nom));
                    }
                    else
                    {
                        // The remote side is asked for a recursive "rm" on every item, files
                        // included. A null reply does not match { Ok: false }, so it records no
                        // error.
                        var rep = await _f.DemanderAsync(new Requete { Op = "rm", Chemin = Joindre(e.Nom), Recursif = true });
                        if (rep is { Ok: false })
                            erreur = e.Nom + " : " + rep.Erreur;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    erreur = e.Nom + " : " + ex.Message;
                }
            // The listing is reloaded even after failures, so items that were deleted disappear,
            // and the last error is shown afterwards.
            await AllerAsync(Chemin);
            if (erreur is not null)
                _etat.Text = erreur;
        }

        /// <summary>Un bouton d'en-tête du panneau, icône line art et aide-bulle de nom explicite.</summary>
        private Button Bouton(string icone, string aide, Action action)
        {
            var b = new Button
            {
                Classes = { "Fantome" },
                Content = IconeTrait(icone, Gris, 16),
                Padding = new Thickness(7)
            };
            ToolTip.SetTip(b, aide);
            AutomationProperties.SetName(b, aide);
            // The id is the side prefix plus the first word of the tip, so "Ajouter aux favoris"
            // on the local side gives "ici:Ajouter".
            AutomationProperties.SetAutomationId(b, (Local ? "ici:" : "labas:") + aide.Split(' ')[0]);
            b.Click += (_, _) => action();
            return b;
        }
        /// <summary>Un en-tête de section du panneau avant la liste, favoris ou accès rapides.</summary>
        private static TextBlock Titre(string texte) => new()
        {
            Text = texte,
            FontSize = 11.5,
            FontWeight = FontWeight.Bold,
            Foreground = Gris,
            Margin = new Thickness(8, 10, 0, 4)
        };
    }
}
