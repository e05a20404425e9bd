using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using ElneRel.Relais;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>Le PC aidé : le panneau d'aide ouvert pour de bon (Xvfb), la demande d'accord et la conversation.</summary>
public sealed class AideTests
{
    private static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Les brosses et icônes que le panneau demande, posées avant de le construire.</summary>
    internal static void Ressources()
    {
        var ressources = Application.Current!.Resources;
        foreach (var cle in new[] { "Vert", "VertPale", "Rouge", "RougePale", "RougeFonce", "RougeTrait", "Encre", "EncreLogo",
                     "Gris", "GrisClair", "GrisTitre", "Trait", "SurfaceDouce", "Terracotta", "TerracottaFonce", "TerracottaPale" })
            if (!ressources.ContainsKey(cle)) ressources[cle] = Brushes.Gray;
        foreach (var cle in new[] { "IconeBouclier", "IconeHorloge", "IconeFleche", "IconePlus" })
            if (!ressources.ContainsKey(cle)) ressources[cle] = StreamGeometry.Parse("M0 0 L1 1");
    }

    private static async Task<(Window Fenetre, PanneauAide Panneau)> OuvrirAsync()
    {
        Ressources();
        var panneau = new PanneauAide();
        var fenetre = new Window { Width = 980, Height = 700, Content = panneau };
        fenetre.Show();
        await Interface.Attendre();
        return (fenetre, panneau);
    }

    private static Button BoutonAvecInfobulle(Control racine, string debut)
        => racine.GetLogicalDescendants().OfType<Button>()
            .Single(b => ToolTip.GetTip(b) is string t && t.StartsWith(debut, StringComparison.Ordinal));

    [Fact]
    public async Task Le_panneau_montre_l_ID_et_le_code_et_un_nouveau_code_remplace_l_ancien()
    {
        AssistancePonctuelle.NouveauCode();
        var ancien = AssistancePonctuelle.Code!;
        var (id, code, apres, rotation) = await Interface.SurLeFilAsync(async () =>
        {
            var (fenetre, panneau) = await OuvrirAsync();
            var id = panneau.FindControl<TextBlock>("TexteId")!.Text;
            var code = panneau.FindControl<TextBlock>("TexteCode")!.Text;
            Cliquer(BoutonAvecInfobulle(panneau, "Nouveau code"));
            var apres = panneau.FindControl<TextBlock>("TexteCode")!.Text;
            var rotation = panneau.FindControl<TextBlock>("TexteRotation")!.Text;
            fenetre.Close();
            return (id, code, apres, rotation);
        });
        Assert.Equal(Aide.Id(), id);
        Assert.Matches(@"^\d{3} \d{3} \d{3}$", id);
        Assert.Equal(AssistancePonctuelle.Lisible(ancien), code);
        Assert.NotEqual(code, apres);
        Assert.Equal(AssistancePonctuelle.Lisible(AssistancePonctuelle.Code!), apres);
        Assert.Null(AssistancePonctuelle.Verifier(AssistancePonctuelle.Code));
        Assert.NotNull(AssistancePonctuelle.Verifier(ancien));
        Assert.StartsWith("Nouveau code dans 1", rotation);
    }

    [Fact]
    public async Task Un_code_garde_s_affiche_et_se_revoque_depuis_le_panneau()
    {
        AssistancePonctuelle.NouveauCode();
        var garde = AssistancePonctuelle.Code!;
        Assert.Null(AssistancePonctuelle.Verifier(garde, "Jean"));
        AssistancePonctuelle.NouveauCode(revoquer: false);
        var (ligne, restantes) = await Interface.SurLeFilAsync(async () =>
        {
            var (fenetre, panneau) = await OuvrirAsync();
            var gardes = panneau.FindControl<StackPanel>("CodesGardes")!;
            var ligne = gardes.GetLogicalDescendants().OfType<TextBlock>()
                .Select(t => t.Text).FirstOrDefault(t => t?.Contains(AssistancePonctuelle.Lisible(garde)) == true);
            Cliquer(gardes.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Révoquer"));
            var restantes = gardes.Children.Count;
            fenetre.Close();
            return (ligne, restantes);
        });
        Assert.NotNull(ligne);
        Assert.Contains("pour Jean", ligne);
        Assert.Equal(0, restantes);
        Assert.DoesNotContain(AssistancePonctuelle.CodesGardes, g => g.Code == garde && !g.Revoque);
        Assert.NotNull(AssistancePonctuelle.Verifier(garde, "Jean"));
    }

    [Fact]
    public async Task Le_blocage_s_affiche_et_le_bouton_debloquer_le_leve()
    {
        var (cadre, texte, bloquer, leve, jusque) = await Interface.SurLeFilAsync(async () =>
        {
            var (fenetre, panneau) = await OuvrirAsync();
            TechniciensConnectes.Bloquer();
            await Task.Delay(1300); // une seconde du minuteur
            var cadre = panneau.FindControl<Border>("CadreBloque")!;
            var visible = cadre.IsVisible;
            var texte = panneau.FindControl<TextBlock>("TexteBloque")!.Text;
            var bloquer = panneau.FindControl<Button>("BoutonBloquer")!.IsVisible;
            Cliquer(cadre.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Débloquer"));
            var leve = !cadre.IsVisible;
            var jusque = TechniciensConnectes.BloqueJusque;
            fenetre.Close();
            return (visible, texte, bloquer, leve, jusque);
        });
        Assert.True(cadre);
        Assert.StartsWith("Connexions bloquées jusqu'à ", texte);
        Assert.False(bloquer);
        Assert.True(leve);
        Assert.Null(jusque);
    }

    [Fact]
    public async Task La_demande_d_accord_rend_le_choix_de_la_personne()
    {
        var (accepte, refuse, ferme, plusTard, abandon) = await Interface.SurLeFilAsync(async () =>
        {
            async Task<ReponseAccord> Repondre(Action<FenetreAccord> geste, CancellationToken jeton = default)
            {
                var reponse = FenetreAccord.DemanderAsync("Jean", TimeSpan.FromSeconds(30), jeton);
                await Interface.Attendre();
                geste(_ouverte!);
                return await reponse.WaitAsync(TimeSpan.FromSeconds(5));
            }
            var accepte = await Repondre(f => Cliquer(Bouton(f, "Accepter")));
            var refuse = await Repondre(f => Cliquer(Bouton(f, "Refuser")));
            var ferme = await Repondre(f => f.Close());
            var plusTard = await Repondre(f =>
            {
                var menu = (MenuFlyout)Bouton(f, "Pas maintenant…").Flyout!;
                menu.Items.OfType<MenuItem>().Single(i => i.Header as string == "1 h")
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            });
            using var annulation = new CancellationTokenSource();
            var abandon = await Repondre(_ => annulation.Cancel(), annulation.Token);
            return (accepte, refuse, ferme, plusTard, abandon);
        });
        Assert.Equal(ChoixAccord.Accepter, accepte.Choix);
        Assert.Equal(ChoixAccord.Refuser, refuse.Choix);
        Assert.Equal(ChoixAccord.Refuser, ferme.Choix);
        Assert.Equal(new ReponseAccord(ChoixAccord.PasMaintenant, TimeSpan.FromHours(1)), plusTard);
        Assert.Equal(ChoixAccord.SansReponse, abandon.Choix);
    }

    private static FenetreAccord? _ouverte;

    static AideTests()
        => Window.WindowOpenedEvent.AddClassHandler<FenetreAccord>((fenetre, _) => _ouverte = fenetre);

    private static Button Bouton(Window fenetre, string texte)
        => fenetre.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == texte);

    [Fact]
    public async Task L_activite_regroupe_les_actions_repetees_et_montre_la_conversation()
    {
        var lignes = await Interface.SurLeFilAsync(async () =>
        {
            var (fenetre, panneau) = await OuvrirAsync();
            Aide.Relayer("10:00  Le technicien regarde l'écran");
            Aide.Relayer("10:01  Le technicien regarde l'écran");
            InterfaceClient.MessageTechnicien!("Je redémarre le service.");
            panneau.FindControl<TextBox>("SaisieReponse")!.Text = "  D'accord  ";
            Cliquer(BoutonAvecInfobulle(panneau, "Envoyer"));
            await Interface.Attendre();
            var lignes = panneau.FindControl<StackPanel>("Activite")!.GetLogicalDescendants().OfType<TextBlock>()
                .Select(t => t.Text ?? string.Concat(t.Inlines?.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text) ?? []))
                .ToList();
            var vide = panneau.FindControl<TextBlock>("ActiviteVide")!.IsVisible;
            var saisie = panneau.FindControl<TextBox>("SaisieReponse")!.Text;
            fenetre.Close();
            return lignes.Append($"vide={vide}").Append($"saisie={saisie}").ToList();
        });
        Assert.Single(lignes, l => l.Contains("regarde l'écran"));
        Assert.Contains(lignes, l => l.Contains("×2 (dernière fois 10:01)"));
        Assert.Contains("Je redémarre le service.", lignes);
        Assert.Contains(lignes, l => l.EndsWith("Vous : D'accord"));
        Assert.Contains("vide=False", lignes);
        Assert.Contains("saisie=", lignes);
    }

    [Fact]
    public async Task La_zone_cache_et_remontre_la_fenetre_et_fermer_l_acces_est_definitif()
    {
        var (cachee, remontree, fermeture) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new Window { Title = "ElneRel - assistance", WindowState = WindowState.Minimized };
            fenetre.Show();
            ZoneClient.Installer(fenetre);
            ZoneClient.Cacher(fenetre);
            await Interface.Attendre();
            var cachee = !fenetre.IsVisible;
            ZoneClient.Montrer(); // ce que fait une seconde copie du mode client
            await Interface.Attendre();
            var remontree = fenetre.IsVisible && fenetre.WindowState == WindowState.Normal;
            ZoneClient.FermerAcces();
            ZoneClient.FermerAcces();
            fenetre.Close();
            return (cachee, remontree, ZoneClient.Fermeture);
        });
        Assert.True(cachee);
        Assert.True(remontree);
        Assert.True(fermeture);
    }

    [Fact]
    public async Task La_conversation_garde_les_messages_par_session_et_compte_les_non_lus()
    {
        var recus = new List<(string Cle, Conversations.Message Message)>();
        await Interface.SurLeFilAsync(async () =>
        {
            Conversations.ToutLu();
            Conversations.Installer();
            Conversations.Nouveau += (cle, m) => recus.Add((cle, m));
            InterfaceClient.MessageTechnicienDe!("session-a", "Bonjour, je regarde.");
            InterfaceClient.MessageTechnicienDe!("session-b", "Autre technicien");
            await Interface.Attendre();
            Conversations.Envoyer("SESSION-A", "Merci");
            return 0;
        });
        Assert.Equal(
            [new Conversations.Message("Bonjour, je regarde.", true), new Conversations.Message("Merci", false)],
            Conversations.De("session-a"));
        Assert.Equal(3, recus.Count);
        Assert.Equal(2, Conversations.NonLusTotal);
        Conversations.ToutLu();
        Assert.Equal(0, Conversations.NonLusTotal);
        Assert.Empty(Conversations.De("inconnue"));
    }
}
