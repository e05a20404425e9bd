using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
///     La boîte de dialogue propre à l'application : un voile qui assombrit la fenêtre, une carte blanche aux coins
///     arrondis au centre, une icône en pastille au-dessus du titre.
///     Saisies, confirmations et alertes passent toutes par ici, dans un même style.
///     <para>
///         Elle se pose sur <see cref="OverlayLayer.GetOverlayLayer" />, la couche au-dessus de tout le contenu de la
///         fenêtre : un onglet, une zone de contrôle ou la zone de transfert ne peuvent pas la couvrir.
///     </para>
/// </summary>
public static class Dialogue
{
    private static readonly Dictionary<Icone, (string Chemin, Color Fond, Color Couleur)> Icones = new()
    {
        [Icone.Info] =
            ("M12 3 A9 9 0 1 1 11.99 3 Z M12 11 V16 M12 8 H12.01", Palette.TerracottaPale, Palette.Terracotta),
        [Icone.Question] = ("M12 3 A9 9 0 1 1 11.99 3 Z M9.5 9.5 C9.5 7.5 14.5 7.5 14.5 10 C14.5 11.8 12 12 12 14 " +
                            "M12 17 H12.01", Palette.TerracottaPale, Palette.Terracotta),
        [Icone.Avertissement] =
            ("M12 3 L22 20 H2 Z M12 9 V14 M12 17 H12.01", Palette.RougePale, Palette.RougeErreur),
        [Icone.Bouclier] = ("M12 3 L19 6 V11 C19 15.5 16 19 12 21 C8 19 5 15.5 5 11 V6 Z " +
                            "M9 12 L11 14 L15 10", Palette.VertPale, Palette.Vert),
        [Icone.Telechargement] =
            ("M12 4 V15 M7 10 L12 15 L17 10 M5 20 H19", Palette.TerracottaPale, Palette.Terracotta),
        [Icone.Succes] = ("M12 3 A9 9 0 1 1 11.99 3 Z M8 12 L11 15 L16 9", Palette.VertPale, Palette.Vert)
    };

    /// <summary>Une information à acquitter. <paramref name="message" /> reprend le premier paragraphe en titre si titre = null.</summary>
    public static async Task MessageAsync(Window parent, string message,
        Icone icone = Icone.Info, string? titre = null)
    {
        var (t, corps) = Decouper(message, titre);
        var modale = new Modale(parent, icone, t, corps, 420);
        modale.Boutons(null, "OK", () => modale.Fermer(true));
        await modale.AttendreAsync();
    }

    /// <summary>Oui/Non. Vrai si l'utilisateur choisit Oui.</summary>
    public static async Task<bool> ConfirmerAsync(Window parent, string question,
        string texteOui = "Oui", string texteNon = "Non", Icone icone = Icone.Question, string? titre = null)
    {
        var (t, corps) = Decouper(question, titre);
        var modale = new Modale(parent, icone, t, corps, 420);
        modale.Boutons(texteNon, texteOui, () => modale.Fermer(true));
        return await modale.AttendreAsync() is true;
    }

    /// <summary>
    ///     Demande s'il faut se connecter sans le code d'authentification. Vrai si l'opérateur choisit de saisir le code,
    ///     faux s'il accepte la connexion limitée.
    /// </summary>
    public static async Task<bool> ConnexionSansCodeAsync(Window parent)
    {
        var modale = new Modale(parent, Icone.Bouclier,
            "Se connecter sans code ?",
            "Sans le code d'authentification, la session est limitée au support par ID et code et se ferme après 8 h d'inactivité.",
            420);
        modale.Boutons("Connexion limitée", "Saisir le code", () => modale.Fermer(false), () => modale.Fermer(true));
        return await modale.AttendreAsync() is true;
    }

    /// <summary>
    ///     Ce qu'il faut savoir avant d'envoyer plusieurs fichiers : s'il y a des conflits, l'opérateur choisit ce qu'il
    ///     veut en faire. Rend la politique choisie, null si l'opérateur annule.
    /// </summary>
    public static async Task<ElneRel.Relais.RegleConflits.Politique?> DepartTransfertAsync(Window parent,
        string titre, string question, int conflits, ElneRel.Relais.RegleConflits.Politique politique, string partir)
    {
        var modale = new Modale(parent, Icone.Question, titre, question, 480);
        var choisie = politique;
        if (conflits > 0)
        {
            var pile = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 4) };
            pile.Children.Add(new TextBlock
                { Text = conflits == 1 ? "Si le fichier existe déjà :" : $"Si un fichier existe déjà ({RegleTransferts.Nombre(conflits)}) :", FontWeight = FontWeight.SemiBold });
            foreach (var (p, libelle) in RegleConflits.Choix)
            {
                var bouton = new RadioButton { Content = libelle, GroupName = "conflits", IsChecked = p == politique };
                bouton.IsCheckedChanged += (_, _) =>
                {
                    if (bouton.IsChecked == true) choisie = p;
                };
                pile.Children.Add(bouton);
            }

            modale.Ajouter(pile);
        }

        modale.Boutons("Annuler", partir, () => modale.Fermer(choisie));
        return await modale.AttendreAsync() is ElneRel.Relais.RegleConflits.Politique r ? r : null;
    }

    /// <summary>Ce que l'opérateur décide quand un transfert est en cours au moment de fermer ou de se déconnecter.</summary>
    public enum ChoixTransfert
    {
        /// <summary>Fermer la fenêtre et continuer le transfert en arrière-plan. N'est proposé que si <c>arrierePlan</c> est vrai.</summary>
        ArrierePlan,
        /// <summary>Arrêter le transfert et fermer.</summary>
        Arreter,
        /// <summary>Ne rien fermer.</summary>
        Rester
    }

    public static async Task<ChoixTransfert> TransfertEnCoursAsync(Window parent, string resume,
        string arreter = "Arrêter et fermer", bool arrierePlan = true)
    {
        var modale = new Modale(parent, Icone.Avertissement,
            "Transfert en cours",
            $"{resume} {(arrierePlan ? "Fermer" : "Se déconnecter")} arrête le transfert.".Trim(), 480);
        // L'arrêt se met avec les autres boutons de la carte : c'est le choix le plus engageant de la
        // boîte, il lui faut une surface à lui (un bouton contour rouge).
        var action = new Button
        {
            Content = arreter, MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, Background = Brushes.Transparent,
            BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Palette.Rouge),
            Foreground = new SolidColorBrush(Palette.Rouge), FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 10, 0, 0)
        };
        action.Click += (_, _) => modale.Fermer(ChoixTransfert.Arreter);
        if (arrierePlan)
        {
            modale.Ajouter(action);
            modale.Boutons("Rester", "Continuer en arrière-plan", () => modale.Fermer(ChoixTransfert.ArrierePlan),
                () => modale.Fermer(ChoixTransfert.Rester));
        }
        else modale.Boutons("Rester", arreter, () => modale.Fermer(ChoixTransfert.Arreter), () => modale.Fermer(ChoixTransfert.Rester));

        return await modale.AttendreAsync() is ChoixTransfert c ? c : ChoixTransfert.Rester;
    }

    /// <summary>Une ligne de saisie. Annuler rend null.</summary>
    public static async Task<string?> TexteAsync(Window parent, string titre, string libelle, string valeur = "")
    {
        var modale = new Modale(parent, Icone.Info, titre, null, 420);
        var saisie = new TextBox { Text = valeur, Margin = new Thickness(0, 0, 0, 4) };
        modale.Ajouter(new TextBlock { Text = libelle, Classes = { "Libelle" }, TextWrapping = TextWrapping.Wrap });
        modale.Ajouter(saisie);
        modale.Boutons("Annuler", "OK", () => modale.Fermer(saisie.Text ?? ""));
        modale.Focus = saisie;
        return await modale.AttendreAsync() as string;
    }

    /// <summary>
    ///     La demande de code d'un poste : le champ est prérempli avec le code que porte le presse-papiers pour cet ID,
    ///     sauf s'il a déjà été refusé. Dès que le texte saisi donne un code, la boîte se ferme avec lui ; un texte qui
    ///     donne le code d'un autre ordinateur est signalé. Annuler rend null.
    /// </summary>
    public static async Task<string?> CodeAsync(Window parent, string titre, string libelle, string id,
        string? dejaRefuse = null)
    {
        var presse = await (parent.Clipboard?.TryGetTextAsync() ?? Task.FromResult<string?>(null));
        var avant = AssistancePonctuelle.CodeDuTexte(presse, id, out _);
        var modale = new Modale(parent, Icone.Info, titre, null, 420);
        var saisie = new TextBox
            { Text = avant == dejaRefuse || avant is null ? "" : AssistancePonctuelle.Lisible(avant), Margin = new Thickness(0, 0, 0, 4) };
        var erreur = new TextBlock { Classes = { "Erreur" }, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        saisie.TextChanged += (_, _) =>
        {
            var code = AssistancePonctuelle.CodeDuTexte(saisie.Text, id, out var incorrect);
            erreur.Text = incorrect ? "Ce texte donne le code d'un autre ordinateur." : "";
            erreur.IsVisible = incorrect;
            if (code is not null) modale.Fermer(code);
        };
        modale.Ajouter(new TextBlock { Text = libelle, Classes = { "Libelle" }, TextWrapping = TextWrapping.Wrap });
        modale.Ajouter(saisie);
        modale.Ajouter(erreur);
        modale.Boutons("Annuler", "OK", () => modale.Fermer(saisie.Text ?? ""));
        modale.Focus = saisie;
        return await modale.AttendreAsync() as string;
    }

    private sealed record IdentifiantsAdmin(string Utilisateur, string MotDePasse)
    {
        public override string ToString() => $"{Utilisateur} (mot de passe masqué)";
    }

    /// <summary>
    ///     La demande du compte administrateur avec lequel le service d'accès permanent s'installe sur le PC.
    ///     Le mot de passe est effacé du champ dès qu'il est lu. Null si l'opérateur renonce.
    /// </summary>
    public static async Task<(string Utilisateur, string MotDePasse)?> IdentifiantsAdminAsync(Window parent, string pc)
    {
        var modale = new Modale(parent, Icone.Bouclier, "Installer avec un mot de passe administrateur", null);
        modale.Ajouter(new TextBlock
        {
            Text = "Le service d'accès permanent s'installe sur " + pc +
                   " avec ce compte, sans fenêtre de Windows à valider. Le mot de passe sert une seule fois, sur le PC du client, et n'est jamais gardé.",
            Classes = { "Aide" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        modale.Ajouter(new TextBlock { Text = "Utilisateur (administrateur de ce PC, ou DOMAINE\\nom)", Classes = { "Libelle" } });
        var utilisateur = new TextBox { Text = "Administrateur", Margin = new Thickness(0, 0, 0, 12) };
        modale.Ajouter(utilisateur);
        modale.Ajouter(new TextBlock { Text = "Mot de passe", Classes = { "Libelle" } });
        var motDePasse = new TextBox { PasswordChar = '•', RevealPassword = false, Margin = new Thickness(0, 0, 0, 4) };
        modale.Ajouter(motDePasse);
        modale.Boutons("Annuler", "Installer", () =>
        {
            var u = utilisateur.Text?.Trim() ?? "";
            var m = motDePasse.Text ?? "";
            // Le mot de passe ne reste pas dans la fenêtre une fois lu.
            motDePasse.Text = "";
            if (u.Length > 0) modale.Fermer(new IdentifiantsAdmin(u, m));
        });
        modale.Focus = motDePasse;
        var reponse = await modale.AttendreAsync() as IdentifiantsAdmin;
        motDePasse.Text = "";
        return reponse is { } r ? (r.Utilisateur, r.MotDePasse) : null;
    }

    /// <summary>
    ///     La demande d'ajout de ce PC au carnet, que l'administrateur de l'entreprise accepte ou refuse.
    ///     Rend le message saisi, null si l'opérateur annule.
    /// </summary>
    public static async Task<string?> DemandeCarnetAsync(Window parent)
    {
        return await DemandeCarnetOuTechnicienAsync(parent, null);
    }

    /// <summary>
    ///     L'envoi de l'ID et du code de ce PC au technicien nommé, pour que l'opérateur sache à qui il les envoie.
    ///     Rend le message saisi, null si l'opérateur annule.
    /// </summary>
    public static Task<string?> EnvoiTechnicienAsync(Window parent, string destinataire)
    {
        return DemandeCarnetOuTechnicienAsync(parent, destinataire);
    }

    private static async Task<string?> DemandeCarnetOuTechnicienAsync(Window parent, string? technicien)
    {
        var modale = new Modale(parent, Icone.Question,
            technicien is null ? "Ajouter ce PC à mon carnet" : "Envoyer l'ID et le code au technicien " + technicien, null);
        modale.Ajouter(new TextBlock
        {
            Text = technicien is null
                ? "L'administrateur de votre entreprise est prévenu : il accepte ou refuse dans la console web. " +
                  "Une fois accepté, ce PC apparaît dans le carnet."
                : "L'ID et le code de ce PC partent aux techniciens par Telegram. Ne l'envoyez que si vous attendez de l'aide : " +
                  "le technicien qui les reçoit peut se connecter.",
            Classes = { "Aide" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        modale.Ajouter(new TextBlock
        {
            Text = technicien is null ? "Message pour l'administrateur (facultatif)" : "Message pour le technicien (facultatif, sans lien)",
            Classes = { "Libelle" }
        });
        var champ = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 90,
            MaxLength = 300,
            Margin = new Thickness(0, 0, 0, 4),
            PlaceholderText = technicien is null
                ? "Par exemple : PC de l'atelier, pour la maintenance"
                : "Par exemple : l'arrosage de la serre 2 ne démarre plus"
        };
        modale.Ajouter(champ);
        modale.Boutons("Annuler", technicien is null ? "Envoyer la demande" : "Envoyer", () => modale.Fermer(champ.Text ?? ""));
        modale.Focus = champ;
        return await modale.AttendreAsync() as string;
    }

    /// <summary>Plusieurs lignes d'un coup. Annuler rend null ; chaque champ de texte rend <c>Text.Trim()</c>.</summary>
    public static async Task<Dictionary<string, string>?> DemanderAsync(Window parent, string titre,
        IReadOnlyList<(string Libelle, string Valeur)> champs,
        (string Libelle, IEnumerable<string> Chemins)? dossiers = null)
    {
        var modale = new Modale(parent, Icone.Info, titre, null);
        var saisies = new List<(string Libelle, Func<string> Lire, Control Controle)>();
        foreach (var (libelle, valeur) in champs)
        {
            modale.Ajouter(new TextBlock { Text = libelle, Classes = { "Libelle" }, TextWrapping = TextWrapping.Wrap });
            if (dossiers is { } choixDossiers && choixDossiers.Libelle == libelle)
            {
                var utilisable = new ChoixDossier(choixDossiers.Chemins, valeur) { Margin = new Thickness(0, 0, 0, 12) };
                modale.Ajouter(utilisable);
                saisies.Add((libelle, () => utilisable.Text, utilisable));
                continue;
            }

            var saisie = new TextBox { Text = valeur, Margin = new Thickness(0, 0, 0, 12) };
            modale.Ajouter(saisie);
            saisies.Add((libelle, () => saisie.Text?.Trim() ?? "", saisie));
        }

        modale.Boutons("Annuler", "OK", () => modale.Fermer(saisies.ToDictionary(s => s.Libelle, s => s.Lire())));
        modale.Focus = saisies.Select(s => s.Controle).OfType<TextBox>().FirstOrDefault();
        return await modale.AttendreAsync() as Dictionary<string, string>;
    }

    /// <summary>La pastille d'icône, à placer au-dessus du contenu d'une boîte.</summary>
    public static Border Cercle(Icone icone)
    {
        var (chemin, fond, couleur) = Icones[icone];
        return new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(fond),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(chemin), Width = 26, Height = 26, Stretch = Stretch.Uniform, StrokeThickness = 2,
                Stroke = new SolidColorBrush(couleur), StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = new TranslateTransform()
            }
        };
    }

    private static (string? Titre, string? Corps) Decouper(string texte, string? titre)
    {
        if (titre is not null) return (titre, texte);
        var coupure = texte.IndexOf("\n\n", StringComparison.Ordinal);
        if (coupure > 0) return (texte[..coupure].Trim(), texte[(coupure + 2)..].Trim());
        // Un long paragraphe sans coupure franche reste un seul corps, sans titre forcé,
        // plutôt que de devenir un titre à peine plus gros qu'un corps moyen.
        return texte.Length > 110 ? (null, texte) : (texte, null);
    }

    /// <summary>
    ///     La boîte proprement dite, ouverte par <see cref="Dialogue" />. Une fois montée, le voile s'assombrit et la
    ///     carte apparaît en fondu avec un léger agrandissement ; ces valeurs sont posées après le montage pour que les
    ///     transitions jouent.
    ///     <para>
    ///         La fermeture fait le chemin inverse avant de retirer le voile de la couche.
    ///     </para>
    /// </summary>
    public sealed class Modale
    {
        private readonly TaskCompletionSource<object?> _fin = new();
        private readonly OverlayLayer _couche;
        private readonly Panel _voile;
        private readonly Border _carte;
        private readonly StackPanel _pile;
        private readonly StackPanel _contenu = new();
        private Action? _valider;
        private Button? _principal;

        /// <summary>Le contrôle qui reçoit le focus au montage. Le bouton principal si non renseigné.</summary>
        public Control? Focus { get; set; }

        /// <summary>La pastille d'icône de la boîte.</summary>
        public Border CercleIcone { get; }

        public Modale(Window parent, Icone icone, string? titre, string? corps, double largeur = 420)
        {
            _couche = OverlayLayer.GetOverlayLayer(parent) ?? throw new InvalidOperationException("fenetre sans couche du dessus");
            CercleIcone = Cercle(icone);
            _pile = new StackPanel { Children = { CercleIcone } };
            if (titre is not null)
                _pile.Children.Add(new TextBlock { Text = titre, FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0), LetterSpacing = -0.2 });
            if (corps is not null)
                _pile.Children.Add(new TextBlock
                {
                    Text = corps, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 20,
                    Foreground = new SolidColorBrush(Palette.GrisFonce),
                    Margin = new Thickness(0, 8, 0, 0)
                });
            _contenu.Margin = new Thickness(0, 18, 0, 0);
            _pile.Children.Add(_contenu);
            _carte = new Border
            {
                Background = Brushes.White, CornerRadius = new CornerRadius(18),
                Padding = new Thickness(28, 26, 28, 24),
                BoxShadow = BoxShadows.Parse("0 24 64 0 " + Palette.Texte(Palette.Noir25)),
                Width = largeur, MaxWidth = Math.Max(300, parent.Bounds.Width - 40),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = _pile,
                Opacity = 0, RenderTransform = TransformOperations.Parse("scale(0.95)"),
                Transitions =
                [
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(150) },
                    new TransformOperationsTransition
                        { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() }
                ]
            };
            _voile = new Panel
            {
                Background = new SolidColorBrush(Palette.Transparent), Focusable = true,
                Children = { _carte }, Width = _couche.Bounds.Width, Height = _couche.Bounds.Height,
                Transitions =
                    [new BrushTransition { Property = Panel.BackgroundProperty, Duration = TimeSpan.FromMilliseconds(150) }]
            };
            _couche.PropertyChanged += Taille;
            _voile.PointerPressed += (_, e) => e.Handled = true; // jamais de clic qui passerait au-dessous du voile
            _voile.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Annuler?.Invoke();
                    e.Handled = true;
                    return;
                }

                if (e.Key != Key.Enter) return;
                if (e.Source is TextBox { AcceptsReturn: true })
                    return; // dans un champ multiligne, Entrée va à la ligne
                _valider?.Invoke();
                e.Handled = true;
            };
            // Escape ferme comme Annuler, pour un message comme pour une saisie.
            Annuler = () => Fermer(null);
            _couche.Children.Add(_voile);
            Dispatcher.UIThread.Post(() =>
            {
                _voile.Background = new SolidColorBrush(Palette.Voile45);
                _carte.Opacity = 1;
                _carte.RenderTransform = TransformOperations.Parse("scale(1)");
                (Focus ?? (Control?)_principal ?? _voile).Focus();
            }, DispatcherPriority.Background);
        }

        /// <summary>L'action d'Escape, et celle du bouton secondaire quand il n'en a pas d'autre : fermer sans résultat par défaut.</summary>
        public Action? Annuler { get; set; }

        private void Taille(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Visual.BoundsProperty)
            {
                _voile.Width = _couche.Bounds.Width;
                _voile.Height = _couche.Bounds.Height;
            }
        }

        /// <summary>Un contrôle de plus dans la carte, avant les boutons : saisie, liste, barre de progression.</summary>
        public void Ajouter(Control controle) => _contenu.Children.Add(controle);

        /// <summary>Remplace tout ce qui suit le titre. Une même boîte peut changer d'état (phrase d'aide → liste de tâches).</summary>
        public void Contenu(params Control[] controles)
        {
            _contenu.Children.Clear();
            foreach (var c in controles) _contenu.Children.Add(c);
        }

        /// <summary>
        ///     Les boutons de bas de boîte : un secondaire à gauche si fourni, le principal à droite qui lance
        ///     l'action <paramref name="valider" />, comme Entrée. <paramref name="actionSecondaire" /> remplace Annuler
        ///     pour le bouton secondaire.
        /// </summary>
        public Grid Boutons(string? secondaire, string principal, Action valider, Action? actionSecondaire = null)
        {
            _valider = valider;
            var grille = new Grid { ColumnDefinitions = new ColumnDefinitions(secondaire is null ? "*" : "*,12,*"), Margin = new Thickness(0, 10, 0, 0) };
            _principal = new Button { Content = principal, Classes = { "Principal" }, MinHeight = 42 };
            _principal.Click += (_, _) => valider();
            if (secondaire is not null)
            {
                var b = new Button
                {
                    Content = secondaire, MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center, Background = Brushes.Transparent,
                    BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Palette.Trait),
                    FontWeight = FontWeight.SemiBold
                };
                b.Click += (_, _) => (actionSecondaire ?? Annuler)?.Invoke();
                grille.Children.Add(b);
                Grid.SetColumn(_principal, 2);
            }

            grille.Children.Add(_principal);
            _contenu.Children.Add(grille);
            return grille;
        }

        /// <summary>Le résultat passé à <see cref="Fermer" />, null si la boîte a été fermée sans résultat.</summary>
        public Task<object?> AttendreAsync() => _fin.Task;

        /// <summary>Rend <paramref name="resultat" /> à l'appelant et retire le voile.</summary>
        public void Fermer(object? resultat)
        {
            if (_fin.Task.IsCompleted) return;
            _couche.PropertyChanged -= Taille;
            _carte.Opacity = 0;
            _carte.RenderTransform = TransformOperations.Parse("scale(0.97)");
            _voile.Background = new SolidColorBrush(Palette.Transparent);
            DispatcherTimer.RunOnce(() => _couche.Children.Remove(_voile), TimeSpan.FromMilliseconds(140));
            _fin.TrySetResult(resultat);
        }
    }
}
