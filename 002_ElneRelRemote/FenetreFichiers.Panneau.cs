using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ElneRel.Relais;

namespace ElneRel.Remote;

public sealed partial class FenetreFichiers : Window
{
    /// <summary>Un panneau : lecture des dossiers, tri, fil d'Ariane, rail latéral et sélection.</summary>
    private sealed partial class Panneau
    {
        /// <summary>Le chemin complet d'un élément du dossier affiché.</summary>
        public string Joindre(string nom) => Local
            ? Path.Combine(Chemin, nom)
            : Chemin.TrimEnd('\\', '/') + _f._separateurLabas + nom;

        /// <summary>Les éléments sélectionnés, dans l'ordre de la liste.</summary>
        public List<Element> Selection() => _visibles.Where(e => Liste.SelectedItems?.Contains(e) == true).ToList();

        /// <summary>Passe le chemin en saisie.</summary>
        public void Saisir()
        {
            _saisie.Text = Chemin;
            _defil.IsVisible = false;
            _saisie.IsVisible = true;
            _saisie.Focus();
            _saisie.SelectAll();
        }

        /// <summary>Revient au fil d'Ariane.</summary>
        public void FinSaisie()
        {
            _saisie.IsVisible = false;
            _defil.IsVisible = true;
        }

        /// <summary>Ouvre un dossier : ce PC ou le PC client. En cas d'échec, le dossier affiché reste.</summary>
        public async Task AllerAsync(string chemin)
        {
            chemin = chemin.Trim();
            if (chemin.Length == 0) return;
            var lecture = ++_lecture;
            _etat.Text = "Lecture…";
            List<Element> elements;
            try
            {
                elements = Local ? await Task.Run(() => LireIci(chemin)) : await LireLabasAsync(chemin);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                if (lecture == _lecture) _etat.Text = e.Message;
                return;
            }
            // Une lecture plus récente est partie entre-temps : elle seule s'affiche.
            if (lecture != _lecture) return;

            for (int i = 0; i < elements.Count; i++) elements[i].Rang = i;
            Chemin = Local ? Path.GetFullPath(chemin) : chemin;
            _tout = elements;
            _marques.Clear();
            FinSaisie();
            Afficher();
            _f.NoterRecent(Local, Chemin);
            RemplirLateral();
            Fil();
            _f.MontrerDestinations();
        }

        private static List<Element> LireIci(string chemin)
        {
            var dossier = new DirectoryInfo(chemin);
            if (!dossier.Exists) throw new DirectoryNotFoundException("Dossier introuvable : " + chemin);
            var elements = new List<Element>();
            foreach (var i in dossier.EnumerateFileSystemInfos())
                elements.Add(i is FileInfo f
                    ? new Element(f.Name, false, f.Length, f.LastWriteTime)
                    : new Element(i.Name, true, 0, i.LastWriteTime));
            return elements;
        }

        private async Task<List<Element>> LireLabasAsync(string chemin)
        {
            var rep = await _f.DemanderAsync(new Requete { Op = "ls", Chemin = chemin });
            if (!rep.Ok) throw new IOException(rep.Erreur ?? "Lecture impossible : " + chemin);
            return (rep.Entrees ?? []).Select(e => new Element(e.Nom, e.Type == "dossier", e.Taille,
                DateTime.TryParse(e.ModifieUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
                    ? d.ToLocalTime() : null)).ToList();
        }

        /// <summary>Montre les éléments qui passent le filtre, dossiers d'abord, dans l'ordre du tri.</summary>
        public void Afficher()
        {
            var filtre = _filtre.Text?.Trim() ?? "";
            IEnumerable<Element> choisis = _tout.Where(e => filtre.Length == 0
                || e.Nom.Contains(filtre, StringComparison.OrdinalIgnoreCase));
            Func<Element, IComparable?> clef = _tri switch
            {
                "Type" => e => Type(e),
                "Taille" => e => e.Taille,
                "Modifie" => e => e.Modifie,
                _ => e => e.Nom.ToLowerInvariant(),
            };
            var tries = choisis.OrderByDescending(e => e.Dossier);
            var ordre = _descendant ? tries.ThenByDescending(clef) : tries.ThenBy(clef);
            _visibles.Clear();
            foreach (var e in ordre.ThenBy(e => e.Rang)) _visibles.Add(e);
            var dossiers = _visibles.Count(e => e.Dossier);
            _etat.Text = $"{dossiers} dossier{(dossiers > 1 ? "s" : "")}, {_visibles.Count - dossiers} fichier{(_visibles.Count - dossiers > 1 ? "s" : "")}"
                + (filtre.Length > 0 ? $" (filtre « {filtre} »)" : "");
        }

        /// <summary>Le type affiché : « Dossier » ou l'extension.</summary>
        private static string Type(Element e) => e.Dossier ? "Dossier"
            : Path.GetExtension(e.Nom).TrimStart('.').ToUpperInvariant();

        /// <summary>Trie sur une colonne ; la même colonne une deuxième fois inverse l'ordre. Le tri est retenu.</summary>
        public void Trier(string cle)
        {
            _descendant = _tri == cle && !_descendant;
            _tri = cle;
            if (Local) { Preferences.TriIci = _tri; Preferences.TriIciDescendant = _descendant; }
            else { Preferences.TriLabas = _tri; Preferences.TriLabasDescendant = _descendant; }
            MontrerTri();
            Afficher();
        }

        /// <summary>Une flèche sur l'en-tête de la colonne triée.</summary>
        public void MontrerTri()
        {
            foreach (var (cle, (bouton, libelle)) in _entetes)
                bouton.Content = cle == _tri ? libelle + (_descendant ? " ▼" : " ▲") : libelle;
        }

        /// <summary>La ligne de la liste qui contient ce contrôle.</summary>
        public ListBoxItem? LigneSous(object? source) =>
            (source as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true);

        /// <summary>Ouvre l'élément sélectionné.</summary>
        public async Task OuvrirAsync()
        {
            if (Liste.SelectedItem is Element e) await OuvrirElementAsync(e);
        }

        /// <summary>Un dossier s'ouvre dans le panneau ; un fichier de ce PC s'ouvre avec son application,
        /// un fichier du client est reçu sur ce PC.</summary>
        public async Task OuvrirElementAsync(Element e)
        {
            if (e.Dossier) await AllerAsync(Joindre(e.Nom));
            else if (Local)
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Joindre(e.Nom)) { UseShellExecute = true }); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { _etat.Text = ex.Message; }
            }
            else await _f.TransfererSelectionAsync(this);
        }

        /// <summary>Remonte au dossier parent ; rien à la racine.</summary>
        public async Task MonterAsync()
        {
            var fil = RegleTransferts.Fil(Chemin);
            if (fil.Count >= 2) await AllerAsync(fil[^2].Chemin);
        }

        /// <summary>Renomme l'élément sélectionné, ici ou sur le PC client.</summary>
        public async Task RenommerAsync()
        {
            if (Liste.SelectedItem is not Element e) return;
            var nom = await Dialogue.TexteAsync(_f, "Renommer", "Nouveau nom", e.Nom);
            if (nom is not { Length: > 0 } || nom == e.Nom) return;
            try
            {
                if (Local)
                {
                    if (e.Dossier) Directory.Move(Joindre(e.Nom), Joindre(nom));
                    else File.Move(Joindre(e.Nom), Joindre(nom));
                }
                else
                {
                    var rep = await _f.DemanderAsync(new Requete { Op = "mv", Chemin = Joindre(e.Nom), Vers = Joindre(nom) });
                    if (!rep.Ok) { _etat.Text = e.Nom + " : " + rep.Erreur; return; }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _etat.Text = ex.Message;
                return;
            }
            await AllerAsync(Chemin);
        }

        /// <summary>Redessine les favoris et les récents du rail.</summary>
        public void RemplirLateral()
        {
            Remplir(_favoris, _f.Favoris(Local).Select(f => new RegleTransferts.AccesDistant(f.Nom, f.Chemin, null)),
                true, "Aucun favori : l'étoile épingle le dossier ouvert.");
            Remplir(_recents, _f.Recents(Local).Select(c => new RegleTransferts.AccesDistant(NomCourt(c), c, null)),
                false, "Aucun dossier récent.");
        }

        /// <summary>Le fil d'Ariane du dossier affiché, un bouton par dossier, et l'étoile des favoris.</summary>
        public void Fil()
        {
            _fil.Children.Clear();
            foreach (var (nom, chemin) in RegleTransferts.Fil(Chemin))
            {
                if (_fil.Children.Count > 0)
                    _fil.Children.Add(new TextBlock { Text = "›", Foreground = Gris, VerticalAlignment = VerticalAlignment.Center });
                var segment = new Button { Classes = { "Fantome" }, Content = nom, Foreground = Encre, Padding = new Thickness(5, 2) };
                segment.Click += (_, _) => _ = AllerAsync(chemin);
                _fil.Children.Add(segment);
            }
            var favori = _f.EstFavori(Local, Chemin);
            _etoile.Content = IconeTrait(IconeEtoile, favori ? Terracotta : Gris, 16);
            _defil.Offset = new Vector(double.MaxValue, 0);
        }

        /// <summary>Les accès rapides du rail : dossiers usuels et disques.</summary>
        public void AccesRapides(IEnumerable<RegleTransferts.AccesDistant> acces) =>
            Remplir(_acces, acces, false, "Aucun accès rapide.");

        /// <summary>Le dernier dossier ouvert de ce côté, s'il y en a un.</summary>
        public string? DernierOuvert() => _f.Recents(Local).FirstOrDefault();

        /// <summary>Un glisser commence : la sélection entière part, l'appui en attente n'a plus à la réduire.</summary>
        public void GlisserCommence() => _appuiEnAttente = null;

        /// <summary>L'appui tombe-t-il sur une ligne de la liste (pas sur la barre de défilement) ?</summary>
        public bool LaListeTouchee(PointerPressedEventArgs e) =>
            e.GetCurrentPoint(Liste).Properties.IsLeftButtonPressed
            && (e.Source as Visual)?.FindAncestorOfType<ScrollBar>(includeSelf: true) is null
            && LigneSous(e.Source) is not null;

        /// <summary>Le dossier affiché montre-t-il déjà cet élément ?</summary>
        public bool Montre(string cible) => _tout.Any(e => e.Nom == NomCourt(cible));

        /// <summary>Appui dans la liste : la sélection multiple attend le relâché, pour pouvoir glisser
        /// tout l'ensemble (<see cref="SelectionFichiers"/>).</summary>
        public void Liste_Appui(object? sender, PointerPressedEventArgs e)
        {
            var ligne = LigneSous(e.Source);
            var element = ligne?.DataContext as Element;
            var choix = SelectionFichiers.SurAppui(element is not null,
                (e.Source as Visual)?.FindAncestorOfType<ScrollBar>(includeSelf: true) is not null,
                element is not null && Liste.SelectedItems?.Contains(element) == true,
                Liste.SelectedItems?.Count ?? 0,
                (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0);
            switch (choix)
            {
                case SelectionFichiers.Appui.Vider:
                    Liste.SelectedItems?.Clear();
                    break;
                case SelectionFichiers.Appui.Attendre:
                    _appuiEnAttente = element;
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>Relâché sans glisser : la sélection se réduit à l'élément appuyé.</summary>
        public void Liste_Relache(object? sender, PointerReleasedEventArgs e)
        {
            if (_appuiEnAttente is not { } element) return;
            _appuiEnAttente = null;
            Liste.SelectedItem = element;
        }

        /// <summary>Une ligne de la liste : icône, nom, type, taille, date ; un dossier porte la marque de son transfert.</summary>
        public Control Ligne(Element e)
        {
            var grille = new Grid { ColumnDefinitions = new ColumnDefinitions(Colonnes), Margin = new Thickness(6, 3), Background = Brushes.Transparent };
            grille.Children.Add(IconeTrait(e.Dossier ? "M3 6 H9 L11 8 H21 V19 H3 Z" : "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19",
                e.Dossier ? Terracotta : Gris, 16));
            var nom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            nom.Children.Add(new TextBlock { Text = e.Nom, Foreground = Encre, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            if (e.Dossier)
            {
                var marque = MarqueDe(Joindre(e.Nom));
                nom.Children.Add(new TextBlock
                {
                    Foreground = Terracotta, FontSize = 11, FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!TextBlock.TextProperty] = new Binding(nameof(MarqueTransfert.Texte)) { Source = marque },
                    [!Visual.IsVisibleProperty] = new Binding(nameof(MarqueTransfert.Visible)) { Source = marque },
                    [!ToolTip.TipProperty] = new Binding(nameof(MarqueTransfert.Infobulle)) { Source = marque },
                });
            }
            Grid.SetColumn(nom, 1);
            grille.Children.Add(nom);
            var colonnes = new (int Colonne, string Texte)[]
            {
                (2, Type(e)),
                (3, e.Dossier ? "" : Lisible(e.Taille)),
                (4, e.Modifie?.ToString("dd/MM/yyyy HH:mm") ?? ""),
            };
            foreach (var (colonne, texte) in colonnes)
            {
                var t = new TextBlock { Text = texte, Foreground = Gris, FontSize = 12, HorizontalAlignment = colonne == 2 ? HorizontalAlignment.Left : HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(t, colonne);
                grille.Children.Add(t);
            }
            return grille;
        }
    }
}
