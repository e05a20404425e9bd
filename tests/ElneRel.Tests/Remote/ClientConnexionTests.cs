using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElneRel.Relais;
using ElneRel.Remote;
using ElneRel.Tests.Chaine;

namespace ElneRel.Tests.Remote;

/// <summary>
/// Le hub du PC aidé : un concentrateur TLS avec comptes et annuaire sur 127.0.0.1, un technicien connecté sur ce
/// poste, et ELNEREL_VERS / ELNEREL_EMPREINTE qui font viser ce hub à l'agent d'aide que la fenêtre démarre.
/// </summary>
public sealed class HubAide : IAsyncLifetime
{
    public const string MotDePasse = "motdepasse-client";
    public const string Email = "tech@client.fr";

    public readonly string Dossier = Directory.CreateTempSubdirectory("elnerel-client-").FullName;
    public readonly CancellationTokenSource Arret = new(TimeSpan.FromMinutes(4));
    public readonly ConcurrentQueue<string> JournalHub = new();
    /// <summary>Les messages reçus par le remplaçant de l'API Bot de Telegram.</summary>
    public readonly ConcurrentQueue<string> Telegram = new();
    X509Certificate2 _certificat = null!;
    X509Certificate2? _certificatAvant;
    string? _versAvant;
    string _secret = "";
    long _periode;
    Task _hub = Task.CompletedTask;
    readonly HttpListener _bot = new();

    string Totp()
    {
        var periode = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30, _periode + 1);
        _periode = periode;
        return Comptes.Code(Comptes.DeBase32(_secret), periode);
    }

    public async Task InitializeAsync()
    {
        var (code, sortie) = Console2.Capturer($"{MotDePasse}\n{MotDePasse}\n",
            () => Comptes.Gerer(["compte-ajouter", "--comptes", Path.Combine(Dossier, "comptes.json"), "--email", Email, "--nom", "Tech Client"]));
        Assert.True(code == 0, sortie);
        _secret = Regex.Match(sortie, @"cle ([A-Z2-7]{32}), basee sur l'heure").Groups[1].Value;

        // L'API Bot de Telegram, remplacée sur 127.0.0.1 : chaque sendMessage est retenu.
        var portBot = Montage.PortLibre();
        _bot.Prefixes.Add($"http://127.0.0.1:{portBot}/");
        _bot.Start();
        _ = Task.Run(async () =>
        {
            while (_bot.IsListening)
            {
                HttpListenerContext contexte;
                try { contexte = await _bot.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                using (var lecture = new StreamReader(contexte.Request.InputStream, Encoding.UTF8))
                    Telegram.Enqueue(await lecture.ReadToEndAsync());
                var reponse = """{"ok":true,"result":{}}"""u8.ToArray();
                contexte.Response.ContentType = "application/json";
                await contexte.Response.OutputStream.WriteAsync(reponse);
                contexte.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable(ElneRel.Relais.Telegram.VariableUrl, $"http://127.0.0.1:{portBot}");
        Environment.SetEnvironmentVariable(ElneRel.Relais.Telegram.VariableJeton, "essai");
        Environment.SetEnvironmentVariable(ElneRel.Relais.Telegram.VariableDiscussion, "-100123");

        var pfx = Path.Combine(Dossier, "relais.pfx");
        _certificat = Tunnel.ObtenirCertificat(pfx, "elnerel", _ => { })!;
        var port = Montage.PortLibre();
        var config = Configuration.Analyser(["concentrateur", "--certificat", pfx, "--ecoute-agents", $"{port}", "--tls",
            "--comptes", Path.Combine(Dossier, "comptes.json"), "--annuaire", $"{Montage.PortLibre()}", "--ecoute-locale", "127.0.0.1"]);
        var mode = new ModeConcentrateur(new Contexte(config, new AffichageJournal(JournalHub.Enqueue)));
        _hub = Task.Run(() => mode.ExecuterAsync(Arret.Token));

        _certificatAvant = Tunnel.CertificatServeur;
        typeof(Tunnel).GetProperty(nameof(Tunnel.CertificatServeur))!.SetValue(null, _certificat);
        if (Environment.GetEnvironmentVariable("ELNEREL_DOSSIER_POSTE") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("ELNEREL_DOSSIER_POSTE", Path.Combine(Dossier, "poste"));
        Directory.CreateDirectory(ModeSupport.DossierDonnees);
        File.WriteAllText(ModeSupport.FichierReglages,
            $$"""{"adresse":"127.0.0.1:{{port}}","cle":"{{Tunnel.Empreinte(_certificat)}}"}""");
        // L'agent d'aide de la fenêtre vise ce hub (le réglage du README pour lancer l'appli à la main).
        _versAvant = Environment.GetEnvironmentVariable("ELNEREL_VERS");
        Environment.SetEnvironmentVariable("ELNEREL_VERS", $"127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("ELNEREL_EMPREINTE", Tunnel.Empreinte(_certificat));

        var fin = DateTime.UtcNow.AddSeconds(20);
        while (!JournalHub.Any(l => l.Contains("empreinte a reporter", StringComparison.Ordinal)) && DateTime.UtcNow < fin)
        {
            if (_hub.IsFaulted) throw _hub.Exception!;
            await Task.Delay(50);
        }
        await Task.Delay(200);
        Assert.Equal("Tech Client", await ConnexionTechnicien.ConnecterAsync(Email, MotDePasse, Totp(), true, Arret.Token));
    }

    public async Task DisposeAsync()
    {
        Aide.Arreter();
        Arret.Cancel();
        try { await _hub.WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception) { }
        _bot.Close();
        ConnexionTechnicien.Deconnecter(conserverIdentite: false);
        File.Delete(ModeSupport.FichierReglages);
        Environment.SetEnvironmentVariable("ELNEREL_VERS", _versAvant);
        Environment.SetEnvironmentVariable("ELNEREL_EMPREINTE", null);
        Environment.SetEnvironmentVariable(ElneRel.Relais.Telegram.VariableUrl, null);
        Environment.SetEnvironmentVariable(ElneRel.Relais.Telegram.VariableJeton, null);
        Environment.SetEnvironmentVariable(ElneRel.Relais.Telegram.VariableDiscussion, null);
        typeof(Tunnel).GetProperty(nameof(Tunnel.CertificatServeur))!.SetValue(null, _certificatAvant);
        try { Directory.Delete(Dossier, true); } catch (IOException) { }
    }
}

/// <summary>
/// Le PC aidé face à un vrai technicien : la fenêtre d'assistance du mode client (celle que l'appli ouvre avec
/// <c>--client</c>) démarre l'agent d'aide ; le technicien se connecte avec l'ID et le code de son panneau.
/// </summary>
public sealed class ClientConnexionTests : IClassFixture<HubAide>
{
    readonly HubAide _hub;
    static FenetreAccord? _accord;
    static Func<string> _journal = () => "";

    static ClientConnexionTests()
        => Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler<FenetreAccord>((fenetre, _) => _accord = fenetre);

    public ClientConnexionTests(HubAide hub) => _hub = hub;

    static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static Button Bouton(Control racine, string texte)
        => racine.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == texte);

    /// <summary>Un bouton de la boîte posée sur la couche du dessus de la fenêtre (confirmation, envoi…).</summary>
    static Button BoutonDeLaBoite(Window fenetre, string texte)
        => OverlayLayer.GetOverlayLayer(fenetre)!.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == texte);

    static async Task JusquaAsync(Func<bool> condition, string quoi)
    {
        var fin = DateTime.UtcNow.AddSeconds(20);
        while (!condition() && DateTime.UtcNow < fin) await Task.Delay(100);
        Assert.True(condition(), quoi);
    }

    /// <summary>Ce que fait l'appli avec <c>--client</c> : la fenêtre d'assistance, la zone de notification, et la
    /// demande d'accord que l'App branche ; on attend que l'agent soit prêt et que le panneau montre son code.</summary>
    async Task<(FenetreAssistance Fenetre, PanneauAide Panneau)> OuvrirAsync()
    {
        AideTests.Ressources();
        var avant = _hub.JournalHub.Count;
        InterfaceClient.Accord = (tech, duree, jeton) => Dispatcher.UIThread
            .InvokeAsync(() => FenetreAccord.DemanderAsync(tech, duree, jeton));
        var fenetre = new FenetreAssistance();
        ZoneClient.Installer(fenetre);
        fenetre.Show();
        var panneau = fenetre.GetLogicalDescendants().OfType<PanneauAide>().Single();
        _journal = () => string.Join("\n", panneau.FindControl<StackPanel>("Activite")!.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)) + "\n--\n" + string.Join("\n", _hub.JournalHub.TakeLast(15));
        await JusquaAsync(() => _hub.JournalHub.Skip(avant).Any(l => l.Contains("reserve \"pc:", StringComparison.Ordinal))
                                && panneau.FindControl<SelectableTextBlock>("TexteEtat")!.Text?.StartsWith("Prêt", StringComparison.Ordinal) == true
                                && panneau.FindControl<TextBlock>("TexteCode")!.Text == Aide.Code,
            "l'agent d'aide n'est pas prêt : " + panneau.FindControl<SelectableTextBlock>("TexteEtat")!.Text);
        return (fenetre, panneau);
    }

    /// <summary>« Fermer l'accès » (l'agent s'arrête), puis la fenêtre se ferme pour de bon ; le processus d'essai
    /// retrouve son état d'avant.</summary>
    static async Task FermerAsync(FenetreAssistance fenetre)
    {
        var fermeture = typeof(ZoneClient).GetProperty(nameof(ZoneClient.Fermeture))!;
        fermeture.SetValue(null, false);
        Cliquer(Bouton(fenetre, "Fermer l'accès"));
        fenetre.Close();
        InterfaceClient.Accord = null;
        fermeture.SetValue(null, false);
        await Interface.Attendre();
    }

    static string Texte(PanneauAide panneau, string nom) => panneau.FindControl<TextBlock>(nom)!.Text ?? "";

    /// <summary>Le technicien liste un dossier de ce PC par l'ID et le code, comme à la console.</summary>
    static Task<(int Code, string Sortie, string Erreur)> TechnicienAsync(string id, string code, string dossier)
        => Task.Run(() => Console2.CapturerAsync(() => Task.FromResult(Programme.Main(["ls", dossier, "--client", AssistancePonctuelle.Normaliser(id)!, "--code", code]))));

    /// <summary>Attend la demande d'accord ou la réponse du technicien, la première venue.</summary>
    static async Task<FenetreAccord?> DemandeAsync(Task technicien)
    {
        await JusquaAsync(() => _accord is not null || technicien.IsCompleted, "ni demande d'accord ni réponse au technicien" + _journal());
        return _accord;
    }

    /// <summary>La demande d'accord ; sans elle, l'essai échoue avec ce que le technicien a reçu.</summary>
    static async Task<FenetreAccord> DemandeeAsync(Task<(int Code, string Sortie, string Erreur)> technicien)
    {
        if (await DemandeAsync(technicien) is { } demande) return demande;
        var (code, sortie, erreur) = await technicien;
        Assert.Fail($"pas de demande d'accord ; le technicien a reçu {code} : {sortie} {erreur}");
        return null!;
    }

    static async Task<(int Code, string Sortie, string Erreur)> FinAsync(Task<(int Code, string Sortie, string Erreur)> technicien)
    {
        await JusquaAsync(() => technicien.IsCompleted, "le technicien attend encore");
        return await technicien;
    }

    [Fact]
    public async Task L_ID_et_le_code_du_panneau_demandent_l_accord_et_la_connexion_passe_ou_non_selon_la_reponse()
    {
        var dossier = Directory.CreateTempSubdirectory("elnerel-client-pc-").FullName;
        File.WriteAllText(Path.Combine(dossier, "present.txt"), "sur le PC aidé");
        try
        {
            await Interface.SurLeFilAsync(async () =>
            {
                var (fenetre, panneau) = await OuvrirAsync();
                try
                {
                    var id = Texte(panneau, "TexteId");
                    var code = Texte(panneau, "TexteCode");

                    // Accepter : la demande nomme le technicien, puis la connexion passe.
                    _accord = null;
                    var accepte = TechnicienAsync(id, code, dossier);
                    var demande = await DemandeeAsync(accepte);
                    Assert.Contains(demande.GetLogicalDescendants().OfType<TextBlock>(),
                        t => t.Text == "Tech Client (VALTAVIO) va se connecter à ce PC");
                    Cliquer(Bouton(demande, "Accepter"));
                    var (codeSortie, sortie, erreur) = await FinAsync(accepte);
                    Assert.True(codeSortie == 0, erreur);
                    Assert.Contains("present.txt", sortie);
                    // Le fil d'activité du panneau montre la venue du technicien.
                    await JusquaAsync(() => panneau.FindControl<StackPanel>("Activite")!.GetLogicalDescendants().OfType<TextBlock>()
                        .Any(t => t.Text?.Contains("Tech Client est connecté à ce PC") == true), "l'activité ne montre pas la connexion");

                    // Refuser : le technicien reçoit le refus de la personne.
                    _accord = null;
                    var refuse = TechnicienAsync(id, code, dossier);
                    demande = await DemandeeAsync(refuse);
                    Cliquer(Bouton(demande, "Refuser"));
                    (codeSortie, sortie, erreur) = await FinAsync(refuse);
                    Assert.NotEqual(0, codeSortie);
                    Assert.Contains("Connexion refusée par la personne", erreur);
                    Assert.DoesNotContain("present.txt", sortie);

                    // Un nouveau code remplace l'ancien : l'ancien est refusé par le PC, sans demande d'accord.
                    Cliquer(panneau.GetLogicalDescendants().OfType<Button>()
                        .Single(b => ToolTip.GetTip(b) is string t && t.StartsWith("Nouveau code", StringComparison.Ordinal)));
                    Assert.NotEqual(code, Texte(panneau, "TexteCode"));
                    _accord = null;
                    (codeSortie, _, erreur) = await FinAsync(TechnicienAsync(id, code, dossier));
                    Assert.NotEqual(0, codeSortie);
                    Assert.Contains("changé le code", erreur);
                    Assert.Null(_accord);

                    // « Fermer l'accès » : l'agent s'arrête, le technicien ne joint plus ce PC avec le code du moment.
                    typeof(ZoneClient).GetProperty(nameof(ZoneClient.Fermeture))!.SetValue(null, false);
                    Cliquer(Bouton(fenetre, "Fermer l'accès"));
                    await Task.Delay(500);
                    (codeSortie, sortie, erreur) = await FinAsync(TechnicienAsync(id, Texte(panneau, "TexteCode"), dossier));
                    Assert.NotEqual(0, codeSortie);
                    Assert.DoesNotContain("present.txt", sortie);
                    Assert.Null(_accord);
                }
                finally { await FermerAsync(fenetre); }
                return 0;
            });
        }
        finally { Directory.Delete(dossier, true); }
    }

    [Fact]
    public async Task Bloquer_refuse_la_connexion_du_technicien_et_debloquer_la_laisse_passer()
    {
        await Interface.SurLeFilAsync(async () =>
        {
            var (fenetre, panneau) = await OuvrirAsync();
            try
            {
                var id = Texte(panneau, "TexteId");
                var code = Texte(panneau, "TexteCode");

                // « Bloquer les connexions 15 min », confirmé dans la boîte.
                Cliquer(panneau.FindControl<Button>("BoutonBloquer")!);
                await Interface.Attendre();
                Cliquer(BoutonDeLaBoite(fenetre, "Bloquer"));
                await JusquaAsync(() => panneau.FindControl<Border>("CadreBloque")!.IsVisible, "le blocage ne s'affiche pas");

                _accord = null;
                var bloque = TechnicienAsync(id, code, Path.GetTempPath());
                Assert.Null(await DemandeAsync(bloque));
                var (codeSortie, _, erreur) = await FinAsync(bloque);
                Assert.NotEqual(0, codeSortie);
                Assert.Equal(ControleVue.Fin.Bloquee, ControleVue.LireFin(erreur)); // ce que la fenêtre de contrôle lit

                // « Débloquer » : la connexion suivante demande l'accord et passe.
                Cliquer(Bouton(panneau.FindControl<Border>("CadreBloque")!, "Débloquer"));
                _accord = null;
                var libre = TechnicienAsync(id, code, Path.GetTempPath());
                var demande = await DemandeeAsync(libre);
                Cliquer(Bouton(demande, "Accepter"));
                (codeSortie, _, erreur) = await FinAsync(libre);
                Assert.True(codeSortie == 0, erreur);
            }
            finally
            {
                TechniciensConnectes.Debloquer();
                await FermerAsync(fenetre);
            }
            return 0;
        });
    }

    [Fact]
    public async Task Envoyer_l_ID_et_le_code_au_technicien_les_fait_partir_par_le_Telegram_du_hub()
    {
        // Le PC aidé n'a pas les réglages d'un poste technicien : l'envoi passe par le serveur de son agent.
        var reglages = File.ReadAllText(ModeSupport.FichierReglages);
        File.Delete(ModeSupport.FichierReglages);
        try
        {
            await Interface.SurLeFilAsync(async () =>
            {
                var (fenetre, panneau) = await OuvrirAsync();
                try
                {
                    var id = Texte(panneau, "TexteId");
                    var code = Texte(panneau, "TexteCode");
                    Cliquer(panneau.FindControl<Button>("BoutonEnvoyerTechnicien")!);
                    await Interface.Attendre();
                    Cliquer(BoutonDeLaBoite(fenetre, "Envoyer"));
                    await JusquaAsync(() => _hub.Telegram.Any(m => m.Contains($"ID {id}", StringComparison.Ordinal) && m.Contains($"code {code}", StringComparison.Ordinal)),
                        "l'ID et le code ne sont pas partis par Telegram : " + Texte(panneau, "TexteEnvoyerTechnicien"));
                    await JusquaAsync(() => panneau.FindControl<StackPanel>("Activite")!.GetLogicalDescendants().OfType<TextBlock>()
                        .Any(t => t.Text?.Contains("ID et code envoyés au technicien") == true), "l'envoi ne s'inscrit pas dans l'activité");
                }
                finally { await FermerAsync(fenetre); }
                return 0;
            });
        }
        finally { File.WriteAllText(ModeSupport.FichierReglages, reglages); }
    }
}

