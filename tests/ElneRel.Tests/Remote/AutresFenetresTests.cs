using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using AvaloniaEdit;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>Les fenêtres des licences, de l'historique et du mode expert, ouvertes pour de bon.</summary>
public sealed class AutresFenetresTests
{
    [Fact]
    public async Task La_fenetre_des_licences_liste_les_composants_et_la_recherche_les_filtre()
    {
        var attendus = AvisLicences.Lire("remote-linux");
        var (tous, filtres, compte) = await Interface.SurLeFilAsync(async () =>
        {
            FenetreLicences.Montrer(null);
            var fenetre = Interface.Ouverte<FenetreLicences>("_ouverte");
            await Interface.Attendre();
            var cartes = fenetre.GetLogicalDescendants().OfType<Expander>().ToList();
            var tous = cartes.Count(c => c.IsVisible);
            fenetre.GetLogicalDescendants().OfType<TextBox>().Single().Text = "MIT";
            await Interface.Attendre();
            var filtres = cartes.Count(c => c.IsVisible);
            var compte = fenetre.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).First(t => t?.Contains(" sur ") == true);
            fenetre.Close();
            return (tous, filtres, compte);
        });
        var mit = attendus.Count(c => c.Licence.Contains("MIT", StringComparison.OrdinalIgnoreCase)
            || c.Nom.Contains("MIT", StringComparison.OrdinalIgnoreCase) || c.Copyright.Contains("MIT", StringComparison.OrdinalIgnoreCase)
            || (c.Remarque?.Contains("MIT", StringComparison.OrdinalIgnoreCase) ?? false));
        Assert.Equal(attendus.Count, tous);
        Assert.InRange(filtres, 1, tous - 1);
        Assert.Equal(mit, filtres);
        Assert.Equal($"{filtres} composant{(filtres > 1 ? "s" : "")} sur {tous}", compte);
    }

    [Fact]
    public async Task La_fenetre_de_l_historique_filtre_les_interventions_par_texte_et_par_personne()
    {
        List<Intervention> interventions =
        [
            new(new DateTime(2026, 5, 1, 9, 0, 0), "marie", "Mairie", "Prise en main", "12 min"),
            new(new DateTime(2026, 5, 2, 11, 22, 0), "paul", "Mairie", "Redémarrage", null),
            new(new DateTime(2026, 5, 3, 8, 5, 0), "paul", "Mairie", "Prise en main", "3 min"),
        ];
        var (lignes, apresTexte, apresPersonne, vide) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreHistorique("POSTE1", interventions);
            fenetre.Show();
            await Interface.Attendre();
            var liste = fenetre.GetLogicalDescendants().OfType<ScrollViewer>().Select(s => s.Content).OfType<StackPanel>().Single();
            var lignes = liste.Children.Count;
            var recherche = fenetre.GetLogicalDescendants().OfType<TextBox>().Single();
            recherche.Text = "prise";
            await Interface.Attendre();
            var apresTexte = liste.Children.Count;
            var personne = fenetre.GetLogicalDescendants().OfType<ComboBox>().Single();
            personne.SelectedItem = "marie";
            await Interface.Attendre();
            var apresPersonne = liste.Children.Count;
            recherche.Text = "redém";
            await Interface.Attendre();
            var vide = liste.Children.OfType<TextBlock>().SingleOrDefault()?.Text;
            fenetre.Close();
            return (lignes, apresTexte, apresPersonne, vide);
        });
        Assert.Equal(3, lignes);
        Assert.Equal(2, apresTexte);
        Assert.Equal(1, apresPersonne);
        Assert.Equal("Aucune intervention.", vide);
    }

    [Fact]
    public async Task Le_mode_expert_refuse_un_script_vide_sans_rien_lancer()
    {
        var ordinateur = new Ordinateur("pc-essai") { Nom = "Poste d'essai", Connecte = true };
        var (avant, apres, arreterActif) = await Interface.SurLeFilAsync(async () =>
        {
            var accueil = new Window();
            accueil.Show();
            FenetreExpert.Ouvrir(accueil, () => [ordinateur]);
            var fenetre = Interface.Ouverte<FenetreExpert>("_ouverte");
            await Interface.Attendre();
            var liste = fenetre.GetLogicalDescendants().OfType<ListBox>().First();
            liste.SelectedIndex = 0;
            var console = fenetre.GetLogicalDescendants().OfType<SelectableTextBlock>().First();
            string Texte() => string.Concat(console.Inlines!.OfType<Run>().Select(r => r.Text));
            var avant = Texte();
            fenetre.GetLogicalDescendants().OfType<TextEditor>().First().Text = "   \n";
            var executer = fenetre.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string)?.Contains("Exécuter") == true);
            executer.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Interface.Attendre();
            var apres = Texte();
            var arreter = fenetre.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Arrêter").IsEnabled;
            fenetre.Close();
            accueil.Close();
            return (avant, apres, arreter);
        });
        Assert.StartsWith("Mode Expert", avant);
        Assert.Equal(avant, apres);
        Assert.False(arreterActif);
    }
}

/// <summary>Le mode expert à travers la chaîne du montage : concentrateur et PC sur 127.0.0.1.</summary>
[Collection(nameof(ElneRel.Relais.AssistancePonctuelle))]
public sealed class ExpertChaineTests : IClassFixture<ElneRel.Tests.Chaine.Montage>
{
    private readonly ElneRel.Tests.Chaine.Montage _m;

    public ExpertChaineTests(ElneRel.Tests.Chaine.Montage montage)
    {
        _m = montage;
        _m.Preparer();
    }

    [Fact]
    public async Task Le_mode_expert_execute_echo_sur_le_pc_en_ligne_et_montre_sa_sortie()
    {
        await _m.SessionAsync();
        var ordinateur = new Ordinateur(ElneRel.Tests.Chaine.Montage.Pc) { Connecte = true };
        var console = await Interface.SurLeFilAsync(async () =>
        {
            var accueil = new Window();
            accueil.Show();
            FenetreExpert.Ouvrir(accueil, () => [ordinateur]);
            var fenetre = Interface.Ouverte<FenetreExpert>("_ouverte");
            await Interface.Attendre();
            fenetre.GetLogicalDescendants().OfType<ListBox>().First().SelectedIndex = 0;
            fenetre.GetLogicalDescendants().OfType<TextEditor>().First().Text = "echo expert-$((6*7))";
            fenetre.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string)?.Contains("Exécuter") == true)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var sortie = fenetre.GetLogicalDescendants().OfType<SelectableTextBlock>().First();
            string Texte() => string.Concat(sortie.Inlines!.OfType<Run>().Select(r => r.Text));
            for (var i = 0; i < 200 && !Texte().Contains("expert-42"); i++) await Task.Delay(100);
            var texte = Texte();
            fenetre.Close();
            accueil.Close();
            return texte;
        });
        Assert.Contains("expert-42", console);
        Assert.DoesNotContain("ERREUR", console);
    }

    [Fact]
    public async Task La_photo_choisie_est_rognee_dans_le_rond_et_envoyee_au_concentrateur()
    {
        await _m.SessionAsync();
        // L'image telle que le sélecteur de fichiers la donnerait (le sélecteur est celui du système).
        using var image = new SkiaSharp.SKBitmap(400, 300);
        using (var toile = new SkiaSharp.SKCanvas(image))
        {
            toile.Clear(SkiaSharp.SKColors.SteelBlue);
            toile.DrawCircle(200, 150, 80, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Orange });
        }
        var etat = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetrePhoto(false);
            var fermee = false;
            fenetre.Closed += (_, _) => fermee = true;
            T Champ<T>(string nom) => (T)typeof(FenetrePhoto).GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(fenetre)!;
            void Poser(string nom, object valeur) => typeof(FenetrePhoto).GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(fenetre, valeur);
            Poser("_source", image.Copy());
            Poser("_cx", 200.0);
            Poser("_cy", 150.0);
            var enregistrer = Champ<Button>("_enregistrer");
            enregistrer.IsEnabled = true;
            enregistrer.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var texte = Champ<TextBlock>("_etat");
            for (var i = 0; i < 100 && !fermee && texte.Text == "Envoi…"; i++) await Task.Delay(100);
            return (fermee, texte.Text);
        });
        Assert.True(etat.fermee, etat.Text);

        var (socket, flux) = await ElneRel.Relais.ConnexionTechnicien.OuvrirAsync(_m.Arret.Token);
        using (socket)
        await using (flux)
        {
            await ElneRel.Relais.ConsoleProtocole.EcrireRequeteAsync(flux, new ElneRel.Relais.Requete { Op = "avatar" }, _m.Arret.Token);
            var reponse = await ElneRel.Relais.ConsoleProtocole.LireReponseAsync(flux, _m.Arret.Token);
            Assert.True(reponse.Ok, reponse.Erreur);
            using var recue = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(reponse.Contenu!));
            Assert.Equal(128, recue.Width);
            Assert.Equal(128, recue.Height);
            // Le cadre est centré sur le disque orange : le centre de la photo envoyée en est.
            Assert.Equal(SkiaSharp.SKColors.Orange, recue.GetPixel(64, 64));
        }
    }

    [Fact]
    public async Task Qui_a_acces_au_pc_liste_le_compte_du_technicien_qui_peut_le_controler()
    {
        await _m.SessionAsync();
        var textes = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAcces(new Ordinateur(ElneRel.Tests.Chaine.Montage.Pc) { Connecte = true });
            fenetre.Show();
            IEnumerable<string> Textes() => fenetre.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");
            for (var i = 0; i < 100 && !Textes().Any(t => t.StartsWith("Entreprise ") || t.StartsWith("Indisponible")); i++) await Task.Delay(100);
            var textes = Textes().ToList();
            fenetre.Close();
            return textes;
        });
        Assert.DoesNotContain(textes, t => t.StartsWith("Indisponible"));
        Assert.Contains("Qui a accès à " + ElneRel.Tests.Chaine.Montage.Pc, textes);
        Assert.Contains("Tech Chaine  ·  " + ElneRel.Tests.Chaine.Montage.Email, textes);
        Assert.Contains("Contrôler", textes);
    }
}
