using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ElneRel.Relais;
using ElneRel.Remote;
using ElneRel.Tests.Chaine;

namespace ElneRel.Tests.Remote;

/// <summary>
/// L'explorateur de fichiers (<see cref="FenetreFichiers"/>) face au concentrateur et au PC <c>appel --console</c>
/// du montage, ouvert comme la fenêtre de contrôle l'ouvre (<c>OuvrirGestionFichiersAsync</c>) : titre et
/// identifiant du PC, une liaison de console « fichiers » par échange. Le PC tourne dans ce processus : son
/// dossier personnel est le HOME que l'essai lui donne, ses fichiers sont sur ce disque.
/// </summary>
public sealed class FichiersTests : IClassFixture<Montage>, IAsyncLifetime
{
    private readonly Montage _m;
    private readonly string _dossier = Directory.CreateTempSubdirectory("elnerel-fichiers-").FullName;
    private readonly string? _maisonAvant = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _politiqueAvant = Preferences.PolitiqueConflits;
    private readonly HashSet<Panel> _repondues = [];
    private readonly Reseau _reseau = new();

    private string Ici => Path.Combine(_dossier, "ici");
    private string Labas => Path.Combine(_dossier, "labas");
    private string Maison => Path.Combine(_dossier, "maison");
    private static string Memoire => Path.Combine(ModeSupport.DossierDonnees, "explorateur-fichiers.json");

    public FichiersTests(Montage montage)
    {
        _m = montage;
        _m.Preparer();
    }

    public async Task InitializeAsync()
    {
        foreach (var d in new[] { Ici, Labas, Maison }) Directory.CreateDirectory(d);
        // Le dossier personnel du PC (et de ce poste) : celui de l'essai, pas celui de l'utilisateur.
        Environment.SetEnvironmentVariable("HOME", Maison);
        File.Delete(Memoire);
        await _m.SessionAsync();
    }

    public async Task DisposeAsync()
    {
        await Interface.SurLeFilAsync(() =>
        {
            FenetreFichiers.ArreterTout();
            return Task.FromResult(0);
        });
        _reseau.Relacher();
        Environment.SetEnvironmentVariable("HOME", _maisonAvant);
        Preferences.PolitiqueConflits = _politiqueAvant;
        File.Delete(Memoire);
        try { Directory.Delete(_dossier, true); } catch (IOException) { }
    }

    /// <summary>
    /// Le réseau entre ce poste et le PC, tel que l'essai le règle : chaque liaison s'ouvre comme
    /// <c>FenetreControle.OuvrirLiaisonAsync</c> l'ouvre (3 essais, silencieuse, usage « fichiers ») ; une
    /// liaison peut être retenue (le réseau traîne) ou coupée sous la requête qu'elle porte.
    /// </summary>
    private sealed class Reseau
    {
        private readonly Lock _verrou = new();
        private int _coupures;
        private TaskCompletionSource _porte = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Tant qu'il rend vrai, une nouvelle liaison attend <see cref="Relacher"/>.</summary>
        public Func<bool>? Retenir;

        /// <summary>Une liaison attend à la porte.</summary>
        public volatile bool Retenue;

        /// <summary>Les <paramref name="liaisons"/> suivantes se ferment aussitôt ouvertes.</summary>
        public void Couper(int liaisons)
        {
            using (_verrou.EnterScope()) _coupures = liaisons;
        }

        public void Relacher()
        {
            Retenir = null;
            _porte.TrySetResult();
            _porte = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public async Task<LiaisonConsole> OuvrirAsync(CancellationToken jeton)
        {
            if (Retenir?.Invoke() == true)
            {
                Retenue = true;
                try { await _porte.Task.WaitAsync(jeton); }
                finally { Retenue = false; }
            }
            var liaison = await LiaisonConsole.OuvrirAsync("127.0.0.1", Serveur.Port, jeton, 3, true, Montage.Pc, "fichiers");
            bool couper;
            using (_verrou.EnterScope()) couper = _coupures-- > 0;
            if (couper) await liaison.DisposeAsync();
            return liaison;
        }
    }

    private static async Task<bool> JusquaAsync(Func<bool> condition)
    {
        for (var fin = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < fin; await Task.Delay(100))
            if (condition()) return true;
        return condition();
    }

    private static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Touche(Control cible, Key touche) =>
        cible.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = touche, Source = cible });

    private static ListBox Liste(Window f, bool ici) => f.GetLogicalDescendants().OfType<ListBox>()
        .Single(l => AutomationProperties.GetAutomationId(l) == (ici ? "ListeIci" : "ListeLabas"));

    private static List<string> Noms(ListBox liste) => liste.Items.Select(e => e!.ToString()!).ToList();

    private static Button Outil(Window f, string id) => f.GetLogicalDescendants().OfType<Button>()
        .Single(b => AutomationProperties.GetAutomationId(b) == id);

    /// <summary>Sélectionne une ligne par son nom.</summary>
    private static void Choisir(ListBox liste, string nom)
    {
        liste.SelectedItems!.Clear();
        liste.SelectedItem = liste.Items.First(e => e!.ToString() == nom);
    }

    /// <summary>Le volet et son rail (favoris, récents, accès rapides).</summary>
    private static Grid Volet(ListBox liste) => liste.GetLogicalAncestors().OfType<Grid>().First();

    /// <summary>Va à un dossier par la saisie du chemin (un clic sur le fil d'Ariane, le chemin, Entrée).</summary>
    private static async Task AllerAsync(Window f, bool ici, string chemin, params string[] attendus)
    {
        var liste = Liste(f, ici);
        var saisie = Volet(liste).GetLogicalDescendants().OfType<TextBox>().Single(t => t.PlaceholderText is null);
        saisie.Text = chemin;
        Touche(saisie, Key.Enter);
        // Le dossier lu passe en tête des récents.
        Assert.True(await JusquaAsync(() => Rail(liste, "Récents").FirstOrDefault() == Path.GetFileName(chemin) + " : " + chemin
            && Noms(liste).Order().SequenceEqual(attendus.Order())), chemin + " : " + string.Join(", ", Noms(liste)));
    }

    /// <summary>La boîte de dialogue suivante posée sur la fenêtre.</summary>
    private async Task<Panel> BoiteAsync(Window f)
    {
        var couche = OverlayLayer.GetOverlayLayer(f)!;
        Panel? voile = null;
        Assert.True(await JusquaAsync(() => (voile = couche.Children.OfType<Panel>().FirstOrDefault(p => !_repondues.Contains(p)
            && p.GetLogicalDescendants().OfType<Button>().Any(b => b.Classes.Contains("Principal")))) is not null));
        _repondues.Add(voile!);
        return voile!;
    }

    private static Button BoutonDe(Control racine, string texte) => racine.GetLogicalDescendants().OfType<Button>()
        .First(b => b.Content as string == texte);

    /// <summary>Répond à une saisie (nouveau dossier, renommer) par un texte et OK.</summary>
    private async Task SaisirAsync(Window f, string texte)
    {
        var boite = await BoiteAsync(f);
        boite.GetLogicalDescendants().OfType<TextBox>().Single().Text = texte;
        Cliquer(BoutonDe(boite, "OK"));
    }

    /// <summary>La ligne du transfert le plus récent, une fois qu'il y en a <paramref name="n"/> dans la file du bas.</summary>
    private static Control? Ligne(Window f, int n)
    {
        var file = f.GetLogicalDescendants().OfType<ItemsControl>().Single(i => i.GetType() == typeof(ItemsControl));
        return file.ItemCount == n ? file.ContainerFromIndex(0) : null;
    }

    /// <summary>Ce que montre le transfert le plus récent (état, détail, rythme), "" avant qu'il ne paraisse.</summary>
    private static string Suivi(Window f, int n) => Ligne(f, n) is { } ligne
        ? string.Join(" | ", ligne.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text))
        : "";

    /// <summary>Un bouton visible du transfert le plus récent (Pause, Reprendre, Annuler…).</summary>
    private static Button Action(Window f, int n, string texte) => Ligne(f, n)!.GetVisualDescendants().OfType<Button>()
        .Single(b => b.IsEffectivelyVisible && b.Content as string == texte);

    /// <summary>Les entrées d'une section du rail (« ★  Favoris », « Récents », « Accès rapide ») : « nom : chemin ».</summary>
    private static List<string> Rail(ListBox liste, string titre)
    {
        var pile = Volet(liste).GetLogicalDescendants().OfType<StackPanel>()
            .First(p => p.Children.OfType<TextBlock>().Any(t => t.Text == titre));
        var i = pile.Children.IndexOf(pile.Children.OfType<TextBlock>().First(t => t.Text == titre));
        return ((Panel)pile.Children[i + 1]).Children.OfType<Button>().Select(b => ToolTip.GetTip(b) as string ?? "").ToList();
    }

    /// <summary>Le volet a lu son dossier : sa ligne d'état compte dossiers et fichiers.</summary>
    private static bool Lu(ListBox liste) => Volet(liste).GetLogicalDescendants().OfType<TextBlock>()
        .Any(t => Regex.IsMatch(t.Text ?? "", @"^\d+ dossiers?, \d+ fichiers?"));

    /// <summary>La fenêtre ouverte comme la fenêtre de contrôle l'ouvre, rendue une fois ses deux volets lus.</summary>
    private async Task<FenetreFichiers> OuvrirAsync()
    {
        var pc = new Ordinateur(Montage.Pc);
        var f = new FenetreFichiers(pc.Titre, pc.Client, _reseau.OuvrirAsync, pc.ParId);
        f.Show();
        Assert.True(await JusquaAsync(() => Lu(Liste(f, true)) && Lu(Liste(f, false))));
        return f;
    }

    private static byte[] Octets(int n)
    {
        var octets = new byte[n];
        Random.Shared.NextBytes(octets);
        return octets;
    }

    [Fact]
    public async Task Le_dossier_personnel_du_PC_s_ouvre_et_se_parcourt_avec_favoris_et_recents()
    {
        Directory.CreateDirectory(Path.Combine(Maison, "Documents"));
        File.WriteAllText(Path.Combine(Maison, "Documents", "rapport.txt"), "rapport");
        File.WriteAllText(Path.Combine(Maison, "note.txt"), "note");
        var documents = Path.Combine(Maison, "Documents");

        await Interface.SurLeFilAsync(async () =>
        {
            var f = await OuvrirAsync();
            var labas = Liste(f, false);
            // Le volet du PC ouvre son dossier personnel (« echo $HOME » sur le PC), que l'accès rapide nomme.
            Assert.Equal(new[] { "Documents", "note.txt" }, Noms(labas));
            Assert.Contains("Dossier personnel : " + Maison, Rail(labas, "Accès rapide"));
            // Ce PC ouvre aussi son dossier personnel.
            Assert.Equal(new[] { "Documents", "note.txt" }, Noms(Liste(f, true)));

            // Entrée ouvre le dossier choisi, l'étoile l'épingle, Retour arrière remonte.
            Choisir(labas, "Documents");
            Touche(labas, Key.Enter);
            Assert.True(await JusquaAsync(() => Noms(labas).SequenceEqual(new[] { "rapport.txt" })));
            Cliquer(Outil(f, "labas:Ajouter"));
            Touche(labas, Key.Back);
            Assert.True(await JusquaAsync(() => Noms(labas).SequenceEqual(new[] { "Documents", "note.txt" })));
            Assert.Equal(new[] { "Documents : " + documents }, Rail(labas, "★  Favoris"));
            Assert.Equal(new[] { "maison : " + Maison, "Documents : " + documents }, Rail(labas, "Récents"));
            // Le favori du rail y ramène.
            Cliquer(Volet(labas).GetLogicalDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "Documents"));
            Assert.True(await JusquaAsync(() => Noms(labas).SequenceEqual(new[] { "rapport.txt" })));

            // Ce PC parcourt ses propres dossiers, par le chemin saisi.
            File.WriteAllText(Path.Combine(Ici, "local.txt"), "ici");
            await AllerAsync(f, true, Ici, "local.txt");
            f.Close();
            await Interface.Attendre();

            // Rouverte, chaque volet reprend son dernier dossier ; le favori du PC est retenu, pas chez ce PC.
            f = await OuvrirAsync();
            Assert.Equal(new[] { "rapport.txt" }, Noms(Liste(f, false)));
            Assert.Equal(new[] { "local.txt" }, Noms(Liste(f, true)));
            Assert.Equal(new[] { "Documents : " + documents }, Rail(Liste(f, false), "★  Favoris"));
            Assert.Empty(Rail(Liste(f, true), "★  Favoris"));
            f.Close();
            return 0;
        });
    }

    [Fact]
    public async Task Un_fichier_envoye_arrive_au_PC_a_l_octet_pres_et_un_dossier_recu_arrive_ici()
    {
        var contenu = Octets(3_000_000);
        File.WriteAllBytes(Path.Combine(Ici, "gros.bin"), contenu);
        Directory.CreateDirectory(Path.Combine(Labas, "releves", "2024"));
        var a = Octets(70_000);
        var b = Octets(12);
        File.WriteAllBytes(Path.Combine(Labas, "releves", "a.bin"), a);
        File.WriteAllBytes(Path.Combine(Labas, "releves", "2024", "b.bin"), b);

        await Interface.SurLeFilAsync(async () =>
        {
            var f = await OuvrirAsync();
            await AllerAsync(f, true, Ici, "gros.bin");
            await AllerAsync(f, false, Labas, "releves");

            // Envoyer : la sélection de ce PC part dans le dossier ouvert du PC, qui se relit.
            Choisir(Liste(f, true), "gros.bin");
            Cliquer(Outil(f, "ici:Envoyer"));
            Assert.True(await JusquaAsync(() => Suivi(f, 1).Contains("Terminé en") && Noms(Liste(f, false)).Contains("gros.bin")), Suivi(f, 1));
            Assert.Equal(contenu, File.ReadAllBytes(Path.Combine(Labas, "gros.bin")));

            // Recevoir : un dossier du PC arrive dans le dossier ouvert de ce PC, sous-dossiers compris.
            Choisir(Liste(f, false), "releves");
            Cliquer(Outil(f, "labas:Recevoir"));
            Assert.True(await JusquaAsync(() => Suivi(f, 2).Contains("Terminé en") && Noms(Liste(f, true)).Contains("releves")), Suivi(f, 2));
            Assert.Contains("2 / 2 fichiers · 2 copiés · 0 erreur", Suivi(f, 2));
            Assert.Equal(a, File.ReadAllBytes(Path.Combine(Ici, "releves", "a.bin")));
            Assert.Equal(b, File.ReadAllBytes(Path.Combine(Ici, "releves", "2024", "b.bin")));
            f.Close();
            return 0;
        });
    }

    [Fact]
    public async Task Un_conflit_de_nom_demande_et_le_choix_est_suivi()
    {
        File.WriteAllText(Path.Combine(Ici, "doc.txt"), "nouveau");
        File.WriteAllText(Path.Combine(Labas, "doc.txt"), "ancien du PC");
        File.WriteAllText(Path.Combine(Labas, "fiche.txt"), "fiche du PC");
        File.WriteAllText(Path.Combine(Ici, "fiche.txt"), "fiche d'ici");
        Preferences.PolitiqueConflits = null;

        await Interface.SurLeFilAsync(async () =>
        {
            var f = await OuvrirAsync();
            await AllerAsync(f, true, Ici, "doc.txt", "fiche.txt");
            await AllerAsync(f, false, Labas, "doc.txt", "fiche.txt");

            // Envoi sur un nom pris : la boîte propose les conduites ; « Garder les deux » écrit l'envoi sous un autre nom.
            Choisir(Liste(f, true), "doc.txt");
            Cliquer(Outil(f, "ici:Envoyer"));
            var boite = await BoiteAsync(f);
            var choix = boite.GetLogicalDescendants().OfType<RadioButton>().ToList();
            Assert.Equal(RegleConflits.Choix.Select(c => c.Libelle), choix.Select(r => r.Content as string));
            choix.Single(r => r.Content as string == "Garder les deux").IsChecked = true;
            Cliquer(BoutonDe(boite, "Envoyer"));
            Assert.True(await JusquaAsync(() => Noms(Liste(f, false)).Contains("doc (2).txt")), Suivi(f, 1));
            Assert.Equal("ancien du PC", File.ReadAllText(Path.Combine(Labas, "doc.txt")));
            Assert.Equal("nouveau", File.ReadAllText(Path.Combine(Labas, "doc (2).txt")));

            // Réception sur un nom pris : le choix retenu revient coché ; Annuler arrête le transfert sans rien écrire.
            Choisir(Liste(f, false), "fiche.txt");
            Cliquer(Outil(f, "labas:Recevoir"));
            boite = await BoiteAsync(f);
            Assert.Equal("Garder les deux", boite.GetLogicalDescendants().OfType<RadioButton>().Single(r => r.IsChecked == true).Content);
            Cliquer(BoutonDe(boite, "Annuler"));
            Assert.True(await JusquaAsync(() => Suivi(f, 2).Contains("Annulé")), Suivi(f, 2));
            Assert.Equal("fiche d'ici", File.ReadAllText(Path.Combine(Ici, "fiche.txt")));
            Assert.Equal(new[] { "doc.txt", "fiche.txt" }, Directory.EnumerateFileSystemEntries(Ici).Select(c => Path.GetFileName(c)).Order());
            f.Close();
            return 0;
        });
    }

    [Fact]
    public async Task Une_coupure_pendant_une_reception_reprend_d_elle_meme()
    {
        Directory.CreateDirectory(Path.Combine(Labas, "lot"));
        var premier = Octets(40_000);
        var second = Octets(900_000);
        File.WriteAllBytes(Path.Combine(Labas, "lot", "1.bin"), premier);
        File.WriteAllBytes(Path.Combine(Labas, "lot", "2.bin"), second);

        await Interface.SurLeFilAsync(async () =>
        {
            var f = await OuvrirAsync();
            await AllerAsync(f, true, Ici);
            await AllerAsync(f, false, Labas, "lot");

            // Le réseau tombe une fois le premier fichier arrivé : trois liaisons de suite se ferment, le fichier
            // n'en peut plus, le transfert annonce la reconnexion et réessaie de lui-même (RegleReprise).
            _reseau.Retenir = () => File.Exists(Path.Combine(Ici, "lot", "1.bin"));
            Choisir(Liste(f, false), "lot");
            Cliquer(Outil(f, "labas:Recevoir"));
            Assert.True(await JusquaAsync(() => _reseau.Retenue), Suivi(f, 1));
            _reseau.Couper(3);
            _reseau.Relacher();
            Assert.True(await JusquaAsync(() => Suivi(f, 1).Contains(RegleReprise.EtatReconnexion(1))), Suivi(f, 1));
            Assert.Contains(RegleReprise.MessageConnexionPerdue + " · nouvel essai dans", Suivi(f, 1));
            Assert.False(File.Exists(Path.Combine(Ici, "lot", "2.bin")));

            Assert.True(await JusquaAsync(() => Suivi(f, 1).Contains("Terminé en")), Suivi(f, 1));
            Assert.Contains("2 / 2 fichiers · 2 copiés · 0 erreur", Suivi(f, 1));
            Assert.Equal(premier, File.ReadAllBytes(Path.Combine(Ici, "lot", "1.bin")));
            Assert.Equal(second, File.ReadAllBytes(Path.Combine(Ici, "lot", "2.bin")));
            f.Close();
            return 0;
        });
    }

    [Fact]
    public async Task Pause_puis_reprise_sans_recopier_et_annulation_qui_laisse_ce_qui_est_arrive()
    {
        Directory.CreateDirectory(Path.Combine(Ici, "envoi"));
        var a = Octets(50_000);
        var b = Octets(60_000);
        File.WriteAllBytes(Path.Combine(Ici, "envoi", "a.bin"), a);
        File.WriteAllBytes(Path.Combine(Ici, "envoi", "b.bin"), b);
        Directory.CreateDirectory(Path.Combine(Labas, "recu"));
        File.WriteAllBytes(Path.Combine(Labas, "recu", "c.bin"), a);
        File.WriteAllBytes(Path.Combine(Labas, "recu", "d.bin"), b);
        var arrive = Path.Combine(Labas, "envoi", "a.bin");

        await Interface.SurLeFilAsync(async () =>
        {
            var f = await OuvrirAsync();
            await AllerAsync(f, true, Ici, "envoi");
            await AllerAsync(f, false, Labas, "recu");

            // Pause pendant un envoi, une fois le premier fichier arrivé : le second attend.
            _reseau.Retenir = () => File.Exists(arrive);
            Choisir(Liste(f, true), "envoi");
            Cliquer(Outil(f, "ici:Envoyer"));
            Assert.True(await JusquaAsync(() => _reseau.Retenue), Suivi(f, 1));
            Cliquer(Action(f, 1, "Pause"));
            Assert.True(await JusquaAsync(() => Suivi(f, 1).Contains("En pause")), Suivi(f, 1));
            Assert.False(File.Exists(Path.Combine(Labas, "envoi", "b.bin")));

            // Reprendre continue là où l'envoi s'est arrêté : le premier fichier ne repart pas (sa copie
            // sur le PC, marquée entre-temps, reste telle quelle).
            File.WriteAllText(arrive, "marque");
            _reseau.Relacher();
            Cliquer(Action(f, 1, "Reprendre"));
            Assert.True(await JusquaAsync(() => Suivi(f, 1).Contains("Terminé en")), Suivi(f, 1));
            Assert.Equal(b, File.ReadAllBytes(Path.Combine(Labas, "envoi", "b.bin")));
            Assert.Equal("marque", File.ReadAllText(arrive));

            // Annuler une réception en cours : la confirmation dit que ce qui est arrivé reste ; Arrêter l'arrête.
            _reseau.Retenir = () => File.Exists(Path.Combine(Ici, "recu", "c.bin"));
            Choisir(Liste(f, false), "recu");
            Cliquer(Outil(f, "labas:Recevoir"));
            Assert.True(await JusquaAsync(() => _reseau.Retenue), Suivi(f, 2));
            Cliquer(Action(f, 2, "Annuler"));
            var boite = await BoiteAsync(f);
            Assert.Contains(boite.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Arrêter ce transfert ?");
            Cliquer(BoutonDe(boite, "Arrêter"));
            Assert.True(await JusquaAsync(() => Suivi(f, 2).Contains("Annulé")), Suivi(f, 2));
            Assert.NotNull(Action(f, 2, "Relancer"));
            _reseau.Relacher();
            Assert.Equal(new[] { "c.bin" }, Directory.EnumerateFileSystemEntries(Path.Combine(Ici, "recu")).Select(c => Path.GetFileName(c)));
            f.Close();
            return 0;
        });
    }

    [Fact]
    public async Task Glisser_la_selection_sur_un_dossier_de_l_autre_volet_l_y_envoie()
    {
        File.WriteAllText(Path.Combine(Ici, "glisse.txt"), "glissé d'ici");
        Directory.CreateDirectory(Path.Combine(Labas, "cible"));

        await Interface.SurLeFilAsync(async () =>
        {
            var f = await OuvrirAsync();
            await AllerAsync(f, true, Ici, "glisse.txt");
            await AllerAsync(f, false, Labas, "cible");
            await Interface.Attendre();

            // Appui sur la ligne, déplacement au-delà de 12 pixels jusque sur le dossier de l'autre volet, relâché là :
            // la souris reste prise par la ligne appuyée, qui reçoit tous les événements.
            var ici = Liste(f, true);
            Choisir(ici, "glisse.txt");
            var ligne = (Control)ici.ContainerFromIndex(0)!;
            var cible = (Control)Liste(f, false).ContainerFromIndex(0)!;
            var depart = ligne.TranslatePoint(new Point(20, 5), f)!.Value;
            var arrivee = cible.TranslatePoint(new Point(20, 5), f)!.Value;
            var souris = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
            var gauche = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
            ligne.RaiseEvent(new PointerPressedEventArgs(ligne, souris, f, depart, 0, gauche, KeyModifiers.None));
            ligne.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, ligne, souris, f, arrivee, 1,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.Other), KeyModifiers.None));
            ligne.RaiseEvent(new PointerReleasedEventArgs(ligne, souris, f, arrivee, 2,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));

            Assert.True(await JusquaAsync(() => Suivi(f, 1).Contains("Terminé en")), Suivi(f, 1));
            Assert.Equal("glissé d'ici", File.ReadAllText(Path.Combine(Labas, "cible", "glisse.txt")));
            f.Close();
            return 0;
        });
    }

    [Fact]
    public async Task Nouveau_dossier_renommer_et_supprimer_de_chaque_cote()
    {
        await Interface.SurLeFilAsync(async () =>
        {
            var f = await OuvrirAsync();
            await AllerAsync(f, true, Ici);
            await AllerAsync(f, false, Labas);

            foreach (var (ici, dossier) in new[] { (false, Labas), (true, Ici) })
            {
                var cote = ici ? "ici:" : "labas:";
                var liste = Liste(f, ici);
                Cliquer(Outil(f, cote + "Nouveau"));
                await SaisirAsync(f, "Rapports");
                Assert.True(await JusquaAsync(() => Noms(liste).SequenceEqual(new[] { "Rapports" })), cote);
                Assert.True(Directory.Exists(Path.Combine(dossier, "Rapports")));

                Choisir(liste, "Rapports");
                Touche(liste, Key.F2);
                await SaisirAsync(f, "Rapports 2025");
                Assert.True(await JusquaAsync(() => Noms(liste).SequenceEqual(new[] { "Rapports 2025" })), cote);
                Assert.True(Directory.Exists(Path.Combine(dossier, "Rapports 2025")));

                // Supprimer demande confirmation et emporte le dossier avec son contenu.
                File.WriteAllText(Path.Combine(dossier, "Rapports 2025", "dedans.txt"), "contenu");
                Choisir(liste, "Rapports 2025");
                Cliquer(Outil(f, cote + "Supprimer"));
                Cliquer(BoutonDe(await BoiteAsync(f), "Supprimer"));
                Assert.True(await JusquaAsync(() => Noms(liste).Count == 0), cote);
                Assert.Empty(Directory.EnumerateFileSystemEntries(dossier));
            }
            f.Close();
            return 0;
        });
    }
}
