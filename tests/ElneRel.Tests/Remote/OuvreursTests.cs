using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using AvaloniaEdit;
using ElneRel.Relais;
using ElneRel.Remote;
using ElneRel.Tests.Chaine;

namespace ElneRel.Tests.Remote;

/// <summary>Les fenêtres annexes ouvertes comme l'utilisateur les ouvre : depuis l'accueil du technicien
/// (raccourci, boutons, menus), face au concentrateur et au PC du montage sur 127.0.0.1.</summary>
[Collection(nameof(AssistancePonctuelle))]
public sealed class OuvreursTests : IClassFixture<Montage>
{
    private readonly Montage _m;

    public OuvreursTests(Montage montage)
    {
        _m = montage;
        _m.Preparer();
    }

    private static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static Button Bouton(Visual fenetre, string texte)
        => fenetre.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && (b.Content as string)?.Contains(texte) == true);

    private static async Task<bool> JusquaAsync(Func<bool> condition)
    {
        for (var fin = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < fin; await Task.Delay(100))
            if (condition()) return true;
        return condition();
    }

    /// <summary>La fenêtre que l'ouvreur a ouverte par-dessus <paramref name="proprietaire"/>.</summary>
    private static async Task<T> Ouverte<T>(Window proprietaire) where T : Window
    {
        await JusquaAsync(() => proprietaire.OwnedWindows.OfType<T>().Any(f => f.IsVisible));
        return proprietaire.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>Les entrées d'un menu (MenuFlyout) au moment où elles paraissent à l'écran.</summary>
    private static async Task<MenuItem> EntreeAsync(List<MenuItem> vues, string texte)
    {
        await JusquaAsync(() => vues.Any(m => m.Header as string == texte));
        return vues.Last(m => m.Header as string == texte);
    }

    private static void Choisir(MenuItem entree) => entree.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>L'accueil connecté par son formulaire (ce poste est machine de confiance : pas de code), le PC du montage au carnet.</summary>
    private static async Task<FenetreAccueil> AccueilConnecteAsync()
    {
        var accueil = new FenetreAccueil();
        accueil.Show();
        await Interface.Attendre();
        if (ConnexionTechnicien.Technicien is null)
        {
            accueil.FindControl<TextBox>("SaisieEmail")!.Text = Montage.Email;
            accueil.FindControl<TextBox>("SaisieMotDePasse")!.Text = Montage.MotDePasse;
            accueil.FindControl<TextBox>("SaisieTotp")!.Text = "";
            Cliquer(accueil.FindControl<Button>("BoutonConnexion")!);
        }
        var liste = accueil.FindControl<ListBox>("Liste")!;
        await JusquaAsync(() => liste.ItemsSource!.OfType<Ordinateur>().Any(o => o.Client == Montage.Pc && o.Connecte));
        return accueil;
    }

    [Fact]
    public async Task Chaque_fenetre_s_ouvre_depuis_son_ouvreur_de_l_accueil()
    {
        ConnexionTechnicien.Deconnecter(); // ce poste reste machine de confiance
        var vues = new List<MenuItem>();
        using var suivi = Control.LoadedEvent.AddClassHandler<MenuItem>((m, _) => vues.Add(m));
        var attendus = AvisLicences.Lire("remote-linux");
        var (titres, (tous, filtres, compte), acces) = await Interface.SurLeFilAsync(async () =>
        {
            var titres = new List<string?>();
            // Déconnecté : « Demander un compte » sous le formulaire.
            var accueil = new FenetreAccueil();
            accueil.Show();
            await Interface.Attendre();
            Cliquer(Bouton(accueil, "Demander un compte"));
            var demande = await Ouverte<FenetreDemandeCompte>(accueil);
            titres.Add(demande.Title);
            demande.Close();
            accueil.Close();

            accueil = await AccueilConnecteAsync();

            // Onglet des réglages : « Licences des composants ».
            accueil.FindControl<RadioButton>("OngletReglages")!.IsChecked = true;
            await Interface.Attendre();
            Cliquer(Bouton(accueil, "Licences des composants"));
            var licences = await Ouverte<FenetreLicences>(accueil);
            titres.Add(licences.Title);
            // Elle liste les composants livrés ; la recherche les filtre.
            await Interface.Attendre();
            var cartes = licences.GetLogicalDescendants().OfType<Expander>().ToList();
            var tous = cartes.Count(c => c.IsVisible);
            licences.GetLogicalDescendants().OfType<TextBox>().Single().Text = "MIT";
            await Interface.Attendre();
            var filtres = cartes.Count(c => c.IsVisible);
            var compte = licences.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).First(t => t?.Contains(" sur ") == true);
            licences.Close();

            // Carnet : la fiche du PC, « Agrandir » son historique.
            accueil.FindControl<RadioButton>("OngletOrdinateurs")!.IsChecked = true;
            var liste = accueil.FindControl<ListBox>("Liste")!;
            var pc = liste.ItemsSource!.OfType<Ordinateur>().First(o => o.Client == Montage.Pc);
            liste.SelectedItem = pc;
            await Interface.Attendre();
            Cliquer(Bouton(accueil, "Agrandir"));
            var historique = await Ouverte<FenetreHistorique>(accueil);
            titres.Add(historique.Title);
            historique.Close();

            // Le menu « … » de la ligne du PC : « Qui a accès… ».
            Cliquer(accueil.GetVisualDescendants().OfType<Button>().First(b => b.Tag == pc));
            Choisir(await EntreeAsync(vues, "Qui a accès…"));
            var fenetreAcces = await Ouverte<FenetreAcces>(accueil);
            IEnumerable<string> Textes() => fenetreAcces.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");
            await JusquaAsync(() => Textes().Any(t => t.StartsWith("Entreprise ") || t.StartsWith("Indisponible")));
            var acces = Textes().ToList();
            fenetreAcces.Close();

            // Le menu du compte : « Application Android (code QR) ».
            Cliquer(accueil.FindControl<Button>("BoutonCompte")!);
            Choisir(await EntreeAsync(vues, "Application Android (code QR)"));
            var android = await Ouverte<FenetreAndroid>(accueil);
            titres.Add(android.Title);
            android.Close();

            accueil.Close();
            return (titres, (tous, filtres, compte), acces);
        });

        Assert.Equal(["Demander un compte - ElneRel Remote", "À propos et licences - ElneRel Remote",
            "Interventions sur " + Montage.Pc + " - ElneRel Remote", "Application Android - ElneRel Remote"], titres);
        var mit = attendus.Count(c => new[] { c.Licence, c.Nom, c.Copyright, c.Remarque ?? "" }
            .Any(t => t.Contains("MIT", StringComparison.OrdinalIgnoreCase)));
        Assert.Equal(attendus.Count, tous);
        Assert.InRange(filtres, 1, tous - 1);
        Assert.Equal(mit, filtres);
        Assert.Equal($"{filtres} composant{(filtres > 1 ? "s" : "")} sur {tous}", compte);
        Assert.DoesNotContain(acces, t => t.StartsWith("Indisponible"));
        Assert.Contains("Qui a accès à " + Montage.Pc, acces);
        Assert.Contains("Tech Chaine  ·  " + Montage.Email, acces);
        Assert.Contains("Contrôler", acces);
    }

    [Fact]
    public async Task Ctrl_maj_k_ouvre_le_mode_expert_qui_refuse_un_script_vide_et_execute_echo_sur_le_pc()
    {
        await _m.SessionAsync();
        var (editeurALEcran, avant, apresVide, arreterActif, sortie) = await Interface.SurLeFilAsync(async () =>
        {
            var accueil = await AccueilConnecteAsync();
            accueil.RaiseEvent(new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent, Key = Key.K, KeyModifiers = KeyModifiers.Control | KeyModifiers.Shift,
            });
            var expert = await Ouverte<FenetreExpert>(accueil);
            await Interface.Attendre();
            var clients = expert.GetLogicalDescendants().OfType<ListBox>().First();
            await JusquaAsync(() => clients.ItemCount > 0);
            clients.SelectedIndex = 0;
            var editeur = expert.GetLogicalDescendants().OfType<TextEditor>().First();
            // L'éditeur est bien dessiné dans la fenêtre (son thème chargé), pas seulement créé.
            var editeurALEcran = TopLevel.GetTopLevel(editeur.TextArea) == expert;
            var console = expert.GetLogicalDescendants().OfType<SelectableTextBlock>().First();
            string Texte() => string.Concat(console.Inlines!.OfType<Run>().Select(r => r.Text));
            var avant = Texte();
            var executer = Bouton(expert, "▶");

            editeur.Text = "   \n";
            Cliquer(executer);
            await Interface.Attendre();
            var apresVide = Texte();
            var arreterActif = Bouton(expert, "Arrêter").IsEnabled;

            editeur.Text = "echo expert-$((6*7))";
            Cliquer(executer);
            await JusquaAsync(() => Texte().Contains("expert-42"));
            var sortie = Texte();
            expert.Close();
            accueil.Close();
            return (editeurALEcran, avant, apresVide, arreterActif, sortie);
        });
        Assert.True(editeurALEcran);
        Assert.StartsWith("Mode Expert", avant);
        Assert.Equal(avant, apresVide);
        Assert.False(arreterActif);
        Assert.Contains("expert-42", sortie);
        Assert.DoesNotContain("ERREUR", sortie);
    }

    [Fact]
    public async Task La_photo_choisie_dans_un_fichier_depuis_le_menu_du_compte_est_rognee_et_envoyee_au_concentrateur()
    {
        await _m.SessionAsync();
        var dossier = Directory.CreateTempSubdirectory("elnerel-photo-").FullName;
        var fichier = Path.Combine(dossier, "photo.png");
        using (var image = new SkiaSharp.SKBitmap(400, 300))
        {
            using (var toile = new SkiaSharp.SKCanvas(image))
            {
                toile.Clear(SkiaSharp.SKColors.SteelBlue);
                toile.DrawCircle(200, 150, 80, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Orange });
            }
            using var png = SkiaSharp.SKImage.FromBitmap(image).Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(fichier, png.ToArray());
        }
        var vues = new List<MenuItem>();
        using var suivi = Control.LoadedEvent.AddClassHandler<MenuItem>((m, _) => vues.Add(m));
        try
        {
            var (fermee, etat) = await Interface.SurLeFilAsync(async () =>
            {
                var accueil = await AccueilConnecteAsync();
                Cliquer(accueil.FindControl<Button>("BoutonCompte")!);
                Choisir(await EntreeAsync(vues, "Changer ma photo"));
                var photo = await Ouverte<FenetrePhoto>(accueil);
                var fermee = false;
                photo.Closed += (_, _) => fermee = true;
                // Le sélecteur de fichiers s'ouvre de lui-même ; le chemin tapé dans sa barre d'adresse, puis Entrée.
                var selecteur = await Ouverte<Window>(photo);
                var choix = (ManagedFileChooserViewModel)selecteur.GetLogicalDescendants().OfType<ManagedFileChooser>().Single().DataContext!;
                choix.Location = fichier;
                choix.EnterPressed();
                var enregistrer = Bouton(photo, "Enregistrer");
                await JusquaAsync(() => enregistrer.IsEnabled);
                Cliquer(enregistrer);
                var etat = photo.GetLogicalDescendants().OfType<TextBlock>().Last(t => t.Classes.Contains("Aide"));
                await JusquaAsync(() => fermee);
                if (!fermee) photo.Close();
                accueil.Close();
                return (fermee, etat.Text);
            });
            Assert.True(fermee, etat);
        }
        finally { Directory.Delete(dossier, true); }

        var (socket, flux) = await ConnexionTechnicien.OuvrirAsync(_m.Arret.Token);
        using (socket)
        await using (flux)
        {
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "avatar" }, _m.Arret.Token);
            var reponse = await ConsoleProtocole.LireReponseAsync(flux, _m.Arret.Token);
            Assert.True(reponse.Ok, reponse.Erreur);
            using var recue = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(reponse.Contenu!));
            Assert.Equal(128, recue.Width);
            Assert.Equal(128, recue.Height);
            // Le cadre part centré sur l'image : le centre de la photo envoyée est dans le disque orange.
            Assert.Equal(SkiaSharp.SKColors.Orange, recue.GetPixel(64, 64));
        }
    }
}
