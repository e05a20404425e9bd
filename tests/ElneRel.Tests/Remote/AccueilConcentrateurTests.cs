using Avalonia.Controls;
using Avalonia.Interactivity;
using ElneRel.Relais;
using ElneRel.Remote;
using ElneRel.Tests.Chaine;

namespace ElneRel.Tests.Remote;

/// <summary>La fenêtre d'accueil face au concentrateur du montage (comptes, TLS, annuaire, un PC inscrit),
/// joint par les réglages du poste (<c>support.json</c> vers 127.0.0.1).</summary>
public sealed class AccueilConcentrateurTests : IClassFixture<Montage>
{
    private readonly Montage _m;

    public AccueilConcentrateurTests(Montage montage)
    {
        _m = montage;
        _m.Preparer();
    }

    private static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task<bool> JusquaAsync(Func<bool> condition)
    {
        for (var fin = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < fin; await Task.Delay(100))
            if (condition()) return true;
        return condition();
    }

    [Fact]
    public async Task Le_refus_du_concentrateur_s_affiche_puis_la_connexion_montre_le_carnet_et_le_renommage_y_arrive()
    {
        ConnexionTechnicien.Deconnecter(); // ce poste reste machine de confiance
        var nouveauNom = "Poste " + Guid.NewGuid().ToString("N")[..6];
        var (refus, qui, pcs, enregistre) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAccueil();
            fenetre.Show();
            await Interface.Attendre();
            var erreur = fenetre.FindControl<TextBlock>("ErreurCompte")!;
            erreur.Text = "";
            fenetre.FindControl<TextBox>("SaisieEmail")!.Text = Montage.Email;
            fenetre.FindControl<TextBox>("SaisieMotDePasse")!.Text = "pas-le-bon";
            fenetre.FindControl<TextBox>("SaisieTotp")!.Text = "123456";
            Cliquer(fenetre.FindControl<Button>("BoutonConnexion")!);
            await JusquaAsync(() => erreur.Text is { Length: > 0 });
            var refus = erreur.Text;

            fenetre.FindControl<TextBox>("SaisieMotDePasse")!.Text = Montage.MotDePasse;
            fenetre.FindControl<TextBox>("SaisieTotp")!.Text = "";
            Cliquer(fenetre.FindControl<Button>("BoutonConnexion")!);
            var liste = fenetre.FindControl<ListBox>("Liste")!;
            await JusquaAsync(() => liste.ItemsSource!.OfType<Ordinateur>().Any(o => o.Client == Montage.Pc));
            var qui = fenetre.FindControl<TextBlock>("TexteQui")!.Text;
            fenetre.FindControl<RadioButton>("OngletOrdinateurs")!.IsChecked = true;
            var pcs = liste.ItemsSource!.OfType<Ordinateur>().Select(o => o.Client).ToList();

            // Renommer le PC depuis sa fiche.
            liste.SelectedItem = liste.ItemsSource!.OfType<Ordinateur>().First(o => o.Client == Montage.Pc);
            await Interface.Attendre();
            fenetre.FindControl<TextBox>("ProprieteNom")!.Text = nouveauNom;
            Cliquer(fenetre.FindControl<Button>("BoutonEnregistrer")!);
            var enregistre = await JusquaAsync(() => fenetre.FindControl<TextBlock>("TitreChoix")!.Text == nouveauNom);
            fenetre.Close();
            return (refus, qui, pcs, enregistre);
        });

        Assert.Contains("identifiant, mot de passe ou code incorrect", refus);
        Assert.Equal("Tech Chaine", qui);
        Assert.Contains(Montage.Pc, pcs);
        Assert.True(enregistre);
        // Le concentrateur a retenu le nom.
        var fiches = await LiaisonConsole.AnnuaireAsync("127.0.0.1", ConnexionTechnicien.Port, _m.Arret.Token);
        Assert.Equal(nouveauNom, fiches.Single(f => f.Pc == Montage.Pc).Nom);
    }
}
