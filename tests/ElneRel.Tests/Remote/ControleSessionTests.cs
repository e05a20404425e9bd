using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Media;
using ElneRel.Relais;
using ElneRel.Remote;
using ElneRel.Tests.Chaine;
using ElneRel.Tests.Ecran;
using static ElneRel.Tests.Remote.ControleTests;

namespace ElneRel.Tests.Remote;

/// <summary>
/// La session de la fenêtre de contrôle ouverte par ID et code (le montage de <see cref="ControleTests"/>) :
/// la session finie quand le PC change de code, le redémarrage du PC (jusqu'à la confirmation, jamais exécuté)
/// et le code des outils d'administration d'une session limitée.
/// </summary>
[Collection(AffichageX.Nom)]
public sealed class ControleSessionTests : IClassFixture<Montage>
{
    private readonly Montage _m;

    public ControleSessionTests(ServeurXvfb x, Montage montage)
    {
        _m = montage;
        _m.Preparer();
    }

    /// <summary>La boîte posée sur la fenêtre (couche du dessus) dont le titre est <paramref name="titre"/>.</summary>
    private static async Task<Panel> BoiteAsync(Window fenetre, string titre)
    {
        var couche = OverlayLayer.GetOverlayLayer(fenetre)!;
        Panel? boite = null;
        await JusquaAsync(() => (boite = couche.Children.OfType<Panel>()
            .FirstOrDefault(p => Textes(p).Contains(titre))) is not null);
        Assert.True(boite is not null, $"boîte « {titre} » absente ; état : {Controle<TextBlock>(fenetre, "TexteEtat").Text}");
        return boite;
    }

    private static List<string> Textes(Control racine) =>
        racine.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    private static Button Bouton(Control racine, string texte) =>
        racine.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == texte);

    [AvecX]
    public async Task Le_nouveau_code_du_PC_termine_la_session_et_la_fenetre_dit_pourquoi()
    {
        var (message, fermee) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = await ControleTests.OuvrirAsync(_m);
            try
            {
                // « Nouveau code » sur le PC : les liaisons ouvertes avec l'ancien sont coupées.
                AssistancePonctuelle.NouveauCode();
                var boite = await BoiteAsync(fenetre, "Session terminée");
                var message = string.Join("\n", Textes(boite));
                // Aucune liaison (celle de la conversation comprise) ne revient demander un code, ~10 s après.
                await Task.Delay(12_000);
                Assert.DoesNotContain(OverlayLayer.GetOverlayLayer(fenetre)!.Children.OfType<Panel>().SelectMany(Textes),
                    t => t.StartsWith("Code pour ", StringComparison.Ordinal));
                Cliquer(Bouton(boite, "OK"));
                await JusquaAsync(() => !fenetre.IsVisible);
                return (message, !fenetre.IsVisible);
            }
            finally { await FermerAsync(fenetre); }
        });

        Assert.Contains("demandez-lui l'ID et le nouveau code", message);
        Assert.True(fermee);
    }

    [AvecX]
    public async Task Redemarrer_confirme_d_abord_selon_l_acces_permanent_du_PC_et_Annuler_n_execute_rien()
    {
        // NE REDÉMARRE PAS : la commande du PC Linux est un vrai « systemctl reboot ». L'essai s'arrête à la
        // confirmation et répond « Annuler ».
        var (textes, execs) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = await ControleTests.OuvrirAsync(_m);
            int Execs() => File.ReadAllLines(_m.JournalConsole).Count(l => l.Contains(" : exec ", StringComparison.Ordinal));
            var avant = Execs();
            try
            {
                await MenuAsync(Controle<Button>(fenetre, "BoutonPlus"), "Redémarrer le PC distant");
                var titre = $"Redémarrer ID {AssistancePonctuelle.Lisible(_m.IdPc)} ?";
                var boite = await BoiteAsync(fenetre, titre);
                var textes = Textes(boite);
                var annuler = Bouton(boite, "Annuler");
                Assert.DoesNotContain("Principal", annuler.Classes);
                Cliquer(annuler);
                await JusquaAsync(() => !OverlayLayer.GetOverlayLayer(fenetre)!.Children.Contains(boite));
                await Task.Delay(500);
                return (textes, Execs() - avant);
            }
            finally { await FermerAsync(fenetre); }
        });

        // L'état lu au PC (op « permanent ») fait l'avertissement : ici l'accès permanent systemd du PC Linux.
        var retour = Redemarrage.RetourDe(ConsoleServeur.PermanentLinux("etat"));
        Assert.Contains(textes, t => t.Contains(Redemarrage.Avertissement(retour), StringComparison.Ordinal));
        Assert.Equal(0, execs);
    }

    /// <summary>Un code jamais servi que le serveur accepte (une période d'écart au plus) : le montage a déjà
    /// servi les périodes de sa connexion, le suivant peut être en avance de deux ; on attend alors la période d'après.</summary>
    private async Task<string> TotpAcceptableAsync()
    {
        var code = _m.Totp();
        var secret = Comptes.DeBase32(_m.SecretTotp);
        for (var fin = DateTime.UtcNow.AddSeconds(31); DateTime.UtcNow < fin; await Task.Delay(250))
        {
            var maintenant = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            if (Comptes.Code(secret, maintenant) == code || Comptes.Code(secret, maintenant + 1) == code) break;
        }
        return code;
    }

    [AvecX]
    public async Task En_session_limitee_les_outils_d_administration_redemandent_un_code_refuse_puis_s_ouvrent_pour_ce_PC()
    {
        // Une session sans code d'authentification (support par ID et code), rendue complète à la fin.
        ConnexionTechnicien.Deconnecter();
        await ConnexionTechnicien.ConnecterSansCodeAsync(Montage.Email, Montage.MotDePasse, _m.Arret.Token);
        // Le badge de la session prend la brosse « Encre » que l'application pose (App : Palette.Toutes) et
        // que l'application d'essai n'a pas.
        await Interface.SurLeFilAsync(() => { Application.Current!.Resources["Encre"] = new SolidColorBrush(Palette.Encre); return Task.FromResult(0); });
        // Ce que la liaison demande quand le PC réclame les outils d'administration, posé comme App le pose.
        var elevation = LiaisonConsole.DemanderElevation;
        LiaisonConsole.DemanderElevation = FenetreControle.DemanderOutilsAdminAsync;
        try
        {
            var (premiere, sansCode, seconde, avecCode, reste, badge) = await Interface.SurLeFilAsync(async () =>
            {
                var (ouverte, erreur) = await ControleTests.ConnecterAsync(_m, () => AssistancePonctuelle.Code!);
                Assert.True(ouverte is not null, erreur);
                var fenetre = ouverte;
                // L'accueil fermé (la fenêtre principale, qui ferme l'application) oublie la session courte : ici
                // la fenêtre de contrôle reste, la session limitée se rouvre.
                await ConnexionTechnicien.ConnecterSansCodeAsync(Montage.Email, Montage.MotDePasse, _m.Arret.Token);
                // Une liaison de la fenêtre vers le PC (OuvrirLiaisonAsync), avec le code du PC que la session
                // rouverte a oublié ; « ps » est un outil d'administration.
                AssistancePonctuelle.Retenir(_m.IdPc, AssistancePonctuelle.Code!);
                await using var liaison = await LiaisonConsole.OuvrirAsync("127.0.0.1", ConnexionTechnicien.Port,
                    _m.Arret.Token, 3, true, _m.IdPc, "fichiers");
                try
                {
                    // Refusé par le PC : la fenêtre demande le code ; sans code (Annuler), le refus reste.
                    var refusee = liaison.EchangerAsync(new Requete { Op = "ps" }, _m.Arret.Token);
                    var annulee = await BoiteAsync(fenetre, "Outils d'administration");
                    var premiere = string.Join("\n", Textes(annulee));
                    Cliquer(Bouton(annulee, "Annuler"));
                    await JusquaAsync(() => refusee.IsCompleted);
                    var sansCode = await refusee.WaitAsync(TimeSpan.FromSeconds(1));
                    await JusquaAsync(() => !OverlayLayer.GetOverlayLayer(fenetre)!.Children.OfType<Panel>().Any(p => Textes(p).Contains("Outils d'administration")));
                    // La même opération : un code faux, puis le bon ; elle passe alors au PC.
                    var demande = liaison.EchangerAsync(new Requete { Op = "ps" }, _m.Arret.Token);
                    var boite = await BoiteAsync(fenetre, "Outils d'administration");
                    var juste = await TotpAcceptableAsync();
                    boite.GetLogicalDescendants().OfType<TextBox>().Single().Text = juste == "000000" ? "111111" : "000000";
                    Cliquer(Bouton(boite, "OK"));
                    // Refusé par le serveur : la question revient avec le motif.
                    await JusquaAsync(() => OverlayLayer.GetOverlayLayer(fenetre)!.Children.OfType<Panel>()
                        .Any(p => p != boite && Textes(p).Any(t => t.StartsWith("Refusé", StringComparison.Ordinal))));
                    var autre = OverlayLayer.GetOverlayLayer(fenetre)!.Children.OfType<Panel>().First(p => p != boite && Textes(p).Contains("Outils d'administration"));
                    var seconde = string.Join("\n", Textes(autre));
                    autre.GetLogicalDescendants().OfType<TextBox>().Single().Text = juste;
                    Cliquer(Bouton(autre, "OK"));
                    await JusquaAsync(() => demande.IsCompleted);
                    Assert.True(demande.IsCompleted, string.Join("\n", OverlayLayer.GetOverlayLayer(fenetre)!.Children.OfType<Panel>().SelectMany(Textes)));
                    var avecCode = await demande;
                    var badge = Controle<TextBlock>(fenetre, "BadgeSession");
                    await JusquaAsync(() => badge.IsVisible);
                    return (premiere, sansCode, seconde, avecCode, ConnexionTechnicien.AdminReste(_m.IdPc), badge.IsVisible ? badge.Text : null);
                }
                finally { await FermerAsync(fenetre); }
            });

            Assert.Contains("Code de l'application d'authentification pour les outils d'administration de l'ID", premiere);
            Assert.Equal((false, SessionLimitee.Refus), (sansCode.Ok, sansCode.Erreur));
            Assert.Contains("code de l'application d'authentification incorrect", seconde);
            Assert.True(avecCode.Ok, avecCode.Erreur);
            Assert.NotEmpty(avecCode.Processus ?? []);
            Assert.NotNull(reste);
            Assert.False(string.IsNullOrEmpty(badge));
        }
        finally
        {
            LiaisonConsole.DemanderElevation = elevation;
            await Interface.SurLeFilAsync(() => Task.FromResult(Application.Current!.Resources.Remove("Encre")));
            ConnexionTechnicien.Deconnecter();
            await _m.SessionAsync();
        }
    }
}
