using Avalonia.Controls;
using Avalonia.VisualTree;
using ElneRel.Relais;
using ElneRel.Remote;
using ElneRel.Tests.Chaine;
using static ElneRel.Tests.Remote.AccueilOutils;

namespace ElneRel.Tests.Remote;

/// <summary>Le carnet d'adresses de l'accueil face au concentrateur du montage : dossiers, recherche, notes,
/// historique, accord par PC, ajout par ID et oubli, demande d'ajout de ce PC. Un montage à lui : ce qu'il range et règle reste ici.</summary>
public sealed class AccueilCarnetTests : IClassFixture<Montage>
{
    private readonly Montage _m;

    public AccueilCarnetTests(Montage montage)
    {
        _m = montage;
        _m.Preparer();
    }

    private Task<FicheClient> FicheAsync()
        => LiaisonConsole.AnnuaireAsync("127.0.0.1", ConnexionTechnicien.Port, _m.Arret.Token)
            .ContinueWith(t => t.Result.Single(f => f.Pc == Montage.Pc));

    [Fact]
    public async Task Le_carnet_range_en_dossier_note_cherche_montre_l_historique_et_regle_l_accord_du_pc()
    {
        await _m.SessionAsync();
        var (range, replie, trouve, pasTrouve, lignesHistorique, historique, accordVisible, accord) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAccueil();
            fenetre.Show();
            var liste = fenetre.FindControl<ListBox>("Liste")!;
            IEnumerable<object> Lignes() => liste.ItemsSource!.OfType<object>();
            Ordinateur? Pc() => Lignes().OfType<Ordinateur>().FirstOrDefault(o => o.Client == Montage.Pc);
            await JusquaAsync(() => Pc() is not null);
            fenetre.FindControl<RadioButton>("OngletOrdinateurs")!.IsChecked = true;
            liste.SelectedItem = Pc();
            await Interface.Attendre();

            // Un nouveau dossier et des notes, depuis la fiche du PC.
            var dossier = fenetre.FindControl<ChoixDossier>("ProprieteDossier")!;
            var choix = dossier.GetVisualDescendants().OfType<ComboBox>().Single();
            choix.SelectedItem = "+ Nouveau dossier…";
            dossier.GetVisualDescendants().OfType<TextBox>().Single().Text = "Atelier essai";
            fenetre.FindControl<TextBox>("ProprieteNotes")!.Text = "imprimante du fond";
            Cliquer(fenetre.FindControl<Button>("BoutonEnregistrer")!);
            var range = await JusquaAsync(() => Lignes().OfType<EnTeteDossier>().Any(e => e.Nom == "Atelier essai"));

            // Un clic sur l'en-tête replie le dossier, un autre le déplie.
            liste.SelectedItem = Lignes().OfType<EnTeteDossier>().Single(e => e.Nom == "Atelier essai");
            await Interface.Attendre();
            var replie = Pc() is null;
            liste.SelectedItem = Lignes().OfType<EnTeteDossier>().Single(e => e.Nom == "Atelier essai");
            await Interface.Attendre();

            // La recherche lit aussi les notes.
            var recherche = fenetre.FindControl<TextBox>("Recherche")!;
            recherche.Text = "IMPRIMANTE";
            await Interface.Attendre();
            var trouve = Pc() is not null;
            recherche.Text = "rien-de-tel";
            await Interface.Attendre();
            var pasTrouve = Pc() is null;
            recherche.Text = "";
            await Interface.Attendre();

            // L'historique du PC, et le réglage de l'accord de la personne (compte administrateur).
            liste.SelectedItem = null;
            liste.SelectedItem = Pc();
            var historiqueChoix = fenetre.FindControl<StackPanel>("HistoriqueChoix")!;
            await JusquaAsync(() => historiqueChoix.Children.Count > 0);
            var lignesHistorique = historiqueChoix.Children.Select(c => (c as TextBlock)?.Text).ToList();
            var historique = Interventions.Lire(await LiaisonConsole.HistoriqueAsync("127.0.0.1", ConnexionTechnicien.Port, _m.Arret.Token), Montage.Pc);
            var accordVisible = await JusquaAsync(() => fenetre.FindControl<Control>("LigneAccord")!.IsVisible);
            // La case change d'état : le concentrateur le retient pour la prochaine connexion du PC.
            var caseAccord = fenetre.FindControl<CheckBox>("CaseAccordPc")!;
            var accord = caseAccord.IsChecked == true ? "0:" : "1:";
            caseAccord.IsChecked = !caseAccord.IsChecked;
            await JusquaAsync(() => Pc()?.Accord?.StartsWith(accord) == true);
            fenetre.Close();
            return (range, replie, trouve, pasTrouve, lignesHistorique, historique, accordVisible, accord);
        });

        Assert.True(range);
        Assert.True(replie);
        Assert.True(trouve);
        Assert.True(pasTrouve);
        if (historique.Count == 0) Assert.Equal(["Aucune intervention récente."], lignesHistorique);
        else Assert.Equal(Math.Min(30, historique.Count), lignesHistorique.Count);
        Assert.True(accordVisible);
        // Le concentrateur a retenu le dossier, les notes et le réglage de l'accord.
        var fiche = await FicheAsync();
        Assert.Equal("Atelier essai", fiche.Dossier);
        Assert.Equal("imprimante du fond", fiche.Notes);
        Assert.StartsWith(accord, fiche.Accord);
    }

    [Fact]
    public async Task Ajouter_ce_pc_au_carnet_signe_la_demande_et_montre_la_reponse_du_concentrateur()
    {
        await _m.SessionAsync();
        var (apresAnnuler, activite) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAccueil();
            fenetre.Show();
            var hote = fenetre.FindControl<ContentControl>("HoteAide")!;
            await JusquaAsync(() => fenetre.FindControl<Control>("EnTete")!.IsVisible);
            fenetre.FindControl<RadioButton>("OngletAide")!.IsChecked = true;
            await JusquaAsync(() => hote.Content is PanneauAide p && TopLevel.GetTopLevel(p) == fenetre);
            var panneau = (PanneauAide)hote.Content!;
            var fil = panneau.FindControl<StackPanel>("Activite")!;
            var bouton = panneau.FindControl<Button>("BoutonAjouterCarnet")!;

            // Annuler n'envoie rien ; « Envoyer la demande » part, signée par ce PC, au concentrateur.
            Cliquer(bouton);
            Cliquer(await BoutonBoiteAsync(fenetre, "Annuler"));
            await Task.Delay(500);
            var apresAnnuler = Copie.Texte(fil);
            Cliquer(bouton);
            var envoyer = await BoutonBoiteAsync(fenetre, "Envoyer la demande");
            envoyer.GetVisualAncestors().OfType<StackPanel>().First().GetVisualDescendants().OfType<TextBox>().Single().Text = "PC de l'atelier";
            Cliquer(envoyer);
            await JusquaAsync(() => Copie.Texte(fil).Contains("Ajout au carnet"));
            var activite = Copie.Texte(fil);
            fenetre.Close();
            return (apresAnnuler, activite);
        });
        Assert.DoesNotContain("Ajout au carnet", apresAnnuler);
        // Le PC du montage est ce PC, déjà rangé : le concentrateur a vérifié la signature et le dit.
        Assert.Single(activite.Split('\n'), l => l.Contains("Ajout au carnet"));
        Assert.Contains("Ajout au carnet impossible : ce PC est deja dans le carnet de votre entreprise", activite);
    }

    [Fact]
    public async Task Un_pc_ajoute_par_son_id_se_range_puis_s_oublie()
    {
        await _m.SessionAsync();
        var (idRepris, ajoute, dossier, oublie) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAccueil();
            fenetre.Show();
            await Interface.Attendre();
            var liste = fenetre.FindControl<ListBox>("Liste")!;
            Ordinateur? ParId() => liste.ItemsSource!.OfType<Ordinateur>().FirstOrDefault(o => o.Client == "123456789");
            fenetre.FindControl<TextBox>("SaisieId")!.Text = "123 456 789";
            Cliquer(fenetre.FindControl<Button>("BoutonGarderId")!);
            var boite = await BoutonBoiteAsync(fenetre, "OK");
            // Les champs de la boîte : l'ID repris de la saisie, puis le nom (le dossier est un choix).
            var carte = boite.GetVisualAncestors().OfType<StackPanel>().First();
            var champs = carte.GetVisualDescendants().OfType<TextBox>().Where(t => t.FindAncestorOfType<ChoixDossier>() is null).ToList();
            var idRepris = champs[0].Text;
            champs[1].Text = "Poste d'accueil";
            Cliquer(boite);
            var ajoute = await JusquaAsync(() => ParId()?.Titre == "Poste d'accueil")
                && fenetre.FindControl<RadioButton>("OngletOrdinateurs")!.IsChecked == true;
            var dossier = ParId()?.Dossier;

            // « Oublier » dans son menu, confirmé : il quitte le carnet.
            var o = ParId()!;
            liste.SelectedItem = o;
            await Interface.Attendre();
            var menu = liste.GetVisualDescendants().OfType<Button>().Single(b => ReferenceEquals(b.Tag, o));
            Cliquer(menu);
            await Interface.Attendre();
            Choisir(menu, "Oublier");
            Cliquer(await BoutonBoiteAsync(fenetre, "Oublier"));
            var oublie = await JusquaAsync(() => ParId() is null);
            fenetre.Close();
            return (idRepris, ajoute, dossier, oublie);
        });
        Assert.Equal("123 456 789", idRepris);
        Assert.True(ajoute);
        Assert.Equal("Par ID", dossier);
        Assert.True(oublie);
        Assert.DoesNotContain(ContactsId.Lire(), c => c.Id == "123456789");
    }
}
