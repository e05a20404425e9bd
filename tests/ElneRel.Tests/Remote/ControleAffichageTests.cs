using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Automation;
using ElneRel.Relais;
using ElneRel.Remote;
using ElneRel.Tests.Chaine;
using ElneRel.Tests.Ecran;
using static ElneRel.Tests.Remote.ControleTests;

namespace ElneRel.Tests.Remote;

/// <summary>
/// La fenêtre de contrôle ouverte par l'accueil (ID + code), comme dans <see cref="ControleTests"/> dont elle
/// reprend le montage : options d'affichage et plein écran, raccourcis, envoi de fichiers et explorateur.
/// </summary>
[Collection(AffichageX.Nom)]
public sealed class ControleAffichageTests : IClassFixture<Montage>
{
    private readonly ServeurXvfb _x;
    private readonly Montage _m;

    public ControleAffichageTests(ServeurXvfb x, Montage montage)
    {
        _x = x;
        _m = montage;
        _m.Preparer();
    }

    [AvecX]
    public async Task La_taille_reelle_puis_ajustee_et_le_plein_ecran_aller_retour_changent_la_vue()
    {
        var avant = Preferences.TailleReelle;
        try
        {
            var (reelle, ajustee, plein, retour) = await Interface.SurLeFilAsync(async () =>
            {
                var fenetre = await OuvrirAsync(_m);
                try
                {
                    var image = Controle<Image>(fenetre, "ImageEcran");
                    var defilement = Controle<ScrollViewer>(fenetre, "Defilement");
                    (double, double, ScrollBarVisibility) Vue() => (image.Width * fenetre.RenderScaling, image.Height * fenetre.RenderScaling,
                        defilement.HorizontalScrollBarVisibility);

                    // « Affichage » → « Mode d'affichage » : l'image prend ses pixels réels, puis le cadre.
                    await MenuAsync(Controle<Button>(fenetre, "BoutonAffichage"), "Taille réelle (1:1), se déplacer en allant au bord");
                    var reelle = Vue();
                    await MenuAsync(Controle<Button>(fenetre, "BoutonAffichage"), "Ajuster à la fenêtre");
                    var ajustee = Vue();

                    // Le bouton du plein écran cache la barre et sa languette ; F11 dans l'image les rend. (Sans
                    // gestionnaire de fenêtres sous Xvfb, l'état FullScreen demandé n'est pas repris par X.)
                    var bouton = Controle<Button>(fenetre, "BoutonPleinEcran");
                    (bool, bool, object?) Barre() => (Controle<Control>(fenetre, "CadreBarre").IsVisible,
                        Controle<Control>(fenetre, "Languette").IsVisible, ToolTip.GetTip(bouton));
                    Cliquer(bouton);
                    await Interface.Attendre();
                    var plein = Barre();
                    Taper(Controle<Border>(fenetre, "CadreImage"), Key.F11, PhysicalKey.F11, null);
                    await Interface.Attendre();
                    return (reelle, ajustee, plein, Barre());
                }
                finally { await FermerAsync(fenetre); }
            });

            Assert.Equal((ServeurXvfb.Largeur, ServeurXvfb.Hauteur, ScrollBarVisibility.Hidden), ((int)Math.Round(reelle.Item1), (int)Math.Round(reelle.Item2), reelle.Item3));
            Assert.True(double.IsNaN(ajustee.Item1) && double.IsNaN(ajustee.Item2), ajustee.ToString());
            Assert.Equal(ScrollBarVisibility.Disabled, ajustee.Item3);
            Assert.Equal((false, false, "Quitter le plein écran (F11)"), plein);
            Assert.Equal((true, true, "Plein écran (F11)"), retour);
        }
        finally { Preferences.TailleReelle = avant; }
    }

    [AvecX]
    public async Task Menu_demarrer_arrive_en_Ctrl_Echap_sur_l_ecran_du_PC_et_Ctrl_Alt_Suppr_n_y_tape_rien()
    {
        using var temoin = new TemoinX(_x.Affichage!, ServeurXvfb.Largeur, ServeurXvfb.Hauteur);
        var etat = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = await OuvrirAsync(_m);
            try
            {
                // « … » → « Ctrl+Alt+Suppr » (sans équivalent sous X11), puis « Clavier » → « Menu Démarrer ».
                await MenuAsync(Controle<Button>(fenetre, "BoutonPlus"), "Ctrl+Alt+Suppr");
                await MenuAsync(Controle<Button>(fenetre, "BoutonPlus"), "Menu Démarrer");
                await JusquaAsync(() => { temoin.Lire(); return temoin.Texte.Length > 0; });
                return Controle<TextBlock>(fenetre, "TexteEtat").Text;
            }
            finally { await FermerAsync(fenetre); }
        });
        Assert.True(temoin.Texte.ToString() == "\u001b", $"reçu « {temoin.Texte} », état : {etat}");
    }

    /// <summary>Les entrées d'une liste de l'explorateur (le volet du PC ou celui de ce poste).</summary>
    private static List<string> Noms(Window f, string id) => f.GetLogicalDescendants().OfType<ListBox>()
        .Single(l => AutomationProperties.GetAutomationId(l) == id).Items.Select(e => e!.ToString()!).ToList();

    [AvecX]
    public async Task Un_fichier_choisi_dans_le_selecteur_arrive_sur_le_Bureau_du_PC_que_l_explorateur_ouvert_du_menu_liste()
    {
        // Le PC tourne dans ce processus : son dossier personnel est le HOME de l'essai.
        var dossier = Directory.CreateTempSubdirectory("elnerel-envoi-").FullName;
        var maison = Environment.GetEnvironmentVariable("HOME");
        var memoire = Path.Combine(ModeSupport.DossierDonnees, "dossiers-fichiers.json");
        var fichier = Path.Combine(dossier, "ici", "note.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        File.WriteAllText(fichier, "envoyé par le technicien");
        var bureau = Path.Combine(dossier, "maison", "Desktop", "note.txt");
        Directory.CreateDirectory(Path.Combine(dossier, "maison"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(dossier, "maison"));
        try
        {
            var (etat, labas) = await Interface.SurLeFilAsync(async () =>
            {
                var fenetre = await OuvrirAsync(_m);
                try
                {
                    // « Fichiers » → « Choisir des fichiers… » : le sélecteur d'Avalonia, le chemin tapé puis Entrée.
                    await MenuAsync(Controle<Button>(fenetre, "BoutonFichiers"), "Choisir des fichiers…");
                    await JusquaAsync(() => fenetre.OwnedWindows.Any(f => f.IsVisible));
                    var selecteur = fenetre.OwnedWindows.Single();
                    var choix = (ManagedFileChooserViewModel)selecteur.GetLogicalDescendants().OfType<ManagedFileChooser>().Single().DataContext!;
                    choix.Location = fichier;
                    choix.EnterPressed();
                    await JusquaAsync(() => File.Exists(bureau));
                    var etat = Controle<TextBlock>(fenetre, "TexteEtat").Text;

                    // « Fichiers » → l'explorateur : il s'ouvre sur le dossier personnel du PC, Bureau compris.
                    await MenuAsync(Controle<Button>(fenetre, "BoutonFichiers"), "Explorateur de fichiers (ce PC ↔ client)…");
                    await JusquaAsync(() => fenetre.OwnedWindows.OfType<FenetreFichiers>().Any(f => f.IsVisible));
                    var explorateur = fenetre.OwnedWindows.OfType<FenetreFichiers>().Single();
                    await JusquaAsync(() => Noms(explorateur, "ListeLabas").Contains("Desktop"));
                    var labas = Noms(explorateur, "ListeLabas");
                    explorateur.Close();
                    return (etat, labas);
                }
                finally { await FermerAsync(fenetre); }
            });
            Assert.True(File.Exists(bureau), etat);
            Assert.Equal("envoyé par le technicien", File.ReadAllText(bureau));
            Assert.Contains("Desktop", labas);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", maison);
            File.Delete(memoire);
            Directory.Delete(dossier, true);
        }
    }

    [DllImport("libc", EntryPoint = "setenv")] private static extern int PoserNatif(string nom, string valeur, int remplacer);
    [DllImport("libc", EntryPoint = "unsetenv")] private static extern int OterNatif(string nom);

    /// <summary>pactl ou parec sur le serveur PulseAudio de l'essai.</summary>
    private static Process Pulse(ServeurPulse pulse, string outil, params string[] arguments)
    {
        var info = new ProcessStartInfo("/usr/bin/" + outil) { RedirectStandardOutput = true };
        info.Environment["PULSE_SERVER"] = pulse.Adresse;
        foreach (var a in arguments) info.ArgumentList.Add(a);
        return Process.Start(info)!;
    }

    /// <summary>L'écran X du PC et un serveur PulseAudio : sinon sauté avec la raison.</summary>
    public sealed class AvecXEtPulseAttribute : FactAttribute
    {
        public AvecXEtPulseAttribute() => Skip = AvecXAttribute.Raison ?? new AvecPulseAttribute().Skip;
    }

    [AvecXEtPulse]
    public async Task Le_son_du_PC_ecoute_depuis_la_fenetre_sort_sur_les_haut_parleurs_de_ce_poste()
    {
        // Le PC enregistre le moniteur de la sortie par défaut (« essai ») ; ce poste joue sur un second puits
        // (« ecoute », par PULSE_SINK) dont le moniteur dit ce que le technicien entend.
        using var pulse = new ServeurPulse();
        using (var module = Pulse(pulse, "pactl", "load-module", "module-null-sink", "sink_name=ecoute")) module.WaitForExit(5000);
        PoserNatif("PULSE_SINK", "ecoute", 1);
        var wav = SonConsoleTests.Sinus(3);
        using var ecoute = Pulse(pulse, "parec", "-d", "ecoute.monitor", "--raw", "--format=s16le", "--rate=" + SonOpus.Frequence, "--channels=1");
        var entendu = new MemoryStream();
        var lecture = ecoute.StandardOutput.BaseStream.CopyToAsync(entendu);
        try
        {
            var (etats, joue) = await Interface.SurLeFilAsync(async () =>
            {
                var fenetre = await OuvrirAsync(_m);
                var etat = Controle<TextBlock>(fenetre, "TexteEtat");
                try
                {
                    // « … » → « Écouter le son du PC », le PC joue son sinus, puis la même entrée coupe le son.
                    await MenuAsync(Controle<Button>(fenetre, "BoutonPlus"), "Écouter le son du PC");
                    var ecoute = etat.Text;
                    await Task.Delay(500);
                    using var joue = pulse.Jouer(wav);
                    await Task.Run(() => joue.WaitForExit(10_000));
                    await Task.Delay(1000);
                    await MenuAsync(Controle<Button>(fenetre, "BoutonPlus"), "Écouter le son du PC");
                    return ((ecoute, etat.Text), joue.ExitCode);
                }
                finally { await FermerAsync(fenetre); }
            });
            Assert.Equal(0, joue);
            Assert.Equal(("son du PC : écoute en cours", "son du PC coupé"), etats);
        }
        finally
        {
            OterNatif("PULSE_SINK");
            ecoute.Kill();
            await lecture.WaitAsync(TimeSpan.FromSeconds(5));
            File.Delete(wav);
        }
        // Les 100 ms les plus fortes de ce qu'a joué ce poste : le sinus du PC, reconnu à sa fréquence.
        var son = SonConsoleTests.Echantillons(entendu.ToArray());
        var pas = SonOpus.Frequence / 10;
        Assert.True(son.Length > pas, $"{son.Length} échantillons");
        var debut = Enumerable.Range(0, son.Length / pas).Select(i => i * pas).MaxBy(i => SonConsoleTests.Force(son.AsSpan(i, pas)));
        var fort = son.AsSpan(debut, pas);
        Assert.True(SonConsoleTests.Force(fort) > 1000, $"force du son entendu {SonConsoleTests.Force(fort)}");
        Assert.True(SonConsoleTests.Energie(fort, SonConsoleTests.Hz) > 50 * SonConsoleTests.Energie(fort, 1000), "le son entendu n'est pas le sinus à 440 Hz");
    }

    [AvecX]
    public async Task Apres_une_session_d_ecran_le_PC_parait_dans_les_recents_de_l_accueil_qui_le_rouvrent()
    {
        var (textes, rouverte, erreur) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = await OuvrirAsync(_m);
            try
            {
                // Un écran qui change sans cesse (des pavés de couleurs au hasard) : des images qui pèsent,
                // comme une vraie assistance, au-delà du seuil du hub (OctetsAssistanceReussie).
                var hasard = new Random(7);
                var fin = DateTime.UtcNow.AddSeconds(8);
                await Task.Run(() =>
                {
                    while (DateTime.UtcNow < fin)
                        _x.Remplir(hasard.Next(ServeurXvfb.Largeur), hasard.Next(ServeurXvfb.Hauteur), 8, 8, (uint)hasard.Next(0x1000000));
                });
            }
            finally { await FermerAsync(fenetre); }

            await Task.Delay(1000);
            // L'accueil relit les PC récents du hub ; la ligne du PC rouvre sa fenêtre sans code.
            var accueil = new FenetreAccueil();
            accueil.Show();
            try
            {
                var liste = Controle<StackPanel>(accueil, "ListeRecents");
                await JusquaAsync(() => liste.Children.OfType<Button>().Any());
                var ligne = liste.Children.OfType<Button>().FirstOrDefault();
                if (ligne is null) return (new List<string>(), false, Controle<TextBlock>(accueil, "ErreurControle").Text);
                var textes = ligne.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
                Cliquer(ligne);
                await JusquaAsync(() => Ouvertes.ContainsKey(_m.IdPc) || Controle<TextBlock>(accueil, "ErreurControle").Text is { Length: > 0 });
                var rouverte = Ouvertes.GetValueOrDefault(_m.IdPc);
                var image = rouverte is null ? null : await ImageAsync(rouverte);
                await FermerAsync(rouverte);
                return (textes, image is not null, Controle<TextBlock>(accueil, "ErreurControle").Text);
            }
            finally { accueil.Close(); }
        });
        Assert.True(textes.Count == 2, "aucun PC récent ; " + erreur);
        Assert.StartsWith("ID " + AssistancePonctuelle.Lisible(_m.IdPc) + " · encore ", textes[1]);
        Assert.True(rouverte, erreur);
    }
}
