using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>La fenêtre d'accueil du technicien, ouverte pour de bon (Xvfb) : connexion au compte et accès par ID.</summary>
public sealed class AccueilTests
{
    private static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static Button Bouton(Window fenetre, string texte)
        => fenetre.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == texte);

    [Fact]
    public async Task La_fenetre_s_ouvre_sur_le_compte_et_le_formulaire_refuse_les_champs_vides()
    {
        var (titre, compte, connecte, vide, code) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAccueil();
            fenetre.Show();
            await Interface.Attendre();
            var titre = fenetre.FindControl<TextBlock>("TexteTitreFenetre")!.Text;
            var compte = fenetre.FindControl<Control>("PageCompte")!.IsVisible;
            var connecte = fenetre.FindControl<Control>("EnTete")!.IsVisible;
            var erreur = fenetre.FindControl<TextBlock>("ErreurCompte")!;
            fenetre.FindControl<TextBox>("SaisieEmail")!.Text = "";
            Cliquer(fenetre.FindControl<Button>("BoutonConnexion")!);
            var vide = erreur.Text;
            fenetre.FindControl<TextBox>("SaisieEmail")!.Text = "technicien@example.org";
            fenetre.FindControl<TextBox>("SaisieMotDePasse")!.Text = "mot de passe";
            fenetre.FindControl<TextBox>("SaisieTotp")!.Text = "12 3";
            Cliquer(fenetre.FindControl<Button>("BoutonConnexion")!);
            var code = erreur.Text;
            fenetre.Close();
            return (titre, compte, connecte, vide, code);
        });
        Assert.StartsWith("ElneRel Remote ", titre);
        Assert.True(compte);
        Assert.False(connecte);
        Assert.Equal("E-mail et mot de passe, s'il vous plaît.", vide);
        Assert.Equal("Le code de l'application d'authentification a 6 chiffres.", code);
    }

    [Fact]
    public async Task L_aide_sans_compte_remplace_la_connexion_puis_y_revient()
    {
        var etats = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAccueil();
            fenetre.Show();
            await Interface.Attendre();
            var compte = fenetre.FindControl<Control>("PageCompte")!;
            var seule = fenetre.FindControl<Control>("PageAideSeule")!;
            Cliquer(Bouton(fenetre, "Aider quelqu'un sans compte (ID et code)"));
            var pendant = (compte.IsVisible, seule.IsVisible);
            Cliquer(Bouton(fenetre, "Retour à la connexion"));
            var apres = (compte.IsVisible, seule.IsVisible);
            fenetre.Close();
            return (pendant, apres);
        });
        Assert.Equal((false, true), etats.pendant);
        Assert.Equal((true, false), etats.apres);
    }

    [Fact]
    public async Task Un_id_qui_n_a_pas_neuf_chiffres_ou_un_code_incomplet_ne_part_pas()
    {
        var (id, code) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreAccueil();
            fenetre.Show();
            await Interface.Attendre();
            var erreur = fenetre.FindControl<TextBlock>("ErreurControle")!;
            fenetre.FindControl<TextBox>("SaisieId")!.Text = "123 45";
            Cliquer(fenetre.FindControl<Button>("BoutonControler")!);
            var id = erreur.Text;
            fenetre.FindControl<TextBox>("SaisieId")!.Text = "987 654 321";
            fenetre.FindControl<TextBox>("SaisieCode")!.Text = "12";
            Cliquer(fenetre.FindControl<Button>("BoutonControler")!);
            await Interface.Attendre();
            var code = erreur.Text;
            fenetre.Close();
            return (id, code);
        });
        Assert.Equal("L'ID a 9 chiffres.", id);
        Assert.Equal("Le code a 6 chiffres.", code);
    }
}
