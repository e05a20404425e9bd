using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ElneRel.Relais;
using ElneRel.Tests.ConsolePc;

namespace ElneRel.Tests.Ecran;

/// <summary>
/// L'écran et la saisie du PC à travers sa console (<see cref="ConsoleServeur"/>), comme le technicien
/// les demande après la poignée de main : capture PNG, images suivantes en tuiles, saisie XTest vue
/// par un témoin X et par la capture suivante, image vidéo décodée côté technicien.
/// </summary>
[Collection(AffichageX.Nom)]
public sealed class EcranConsoleTests(ServeurXvfb x)
{
    private const int L = ServeurXvfb.Largeur, H = ServeurXvfb.Hauteur;

    /// <summary>Une requête d'écran : l'en-tête, puis les données qui le suivent en blocs.</summary>
    private static async Task<(Reponse Entete, byte[] Donnees)> ImageAsync(TechnicienEssai t, Requete r)
    {
        var entete = await t.EchangerAsync(r);
        if (!entete.Ok) return (entete, []);
        using var recu = new MemoryStream();
        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await ConsoleProtocole.RecevoirFluxAsync(t.Flux, recu, delai.Token);
        return (entete, recu.ToArray());
    }

    private static (int L, int H, byte[] Rgba) Png(byte[] png)
    {
        var image = ImagePng.Lire(png, 4096);
        Assert.NotNull(image);
        return image.Value;
    }

    private static byte[] Pixel(byte[] rgba, int largeur, int px, int py) => rgba.AsSpan((py * largeur + px) * 4, 4).ToArray();

    [AvecX]
    public async Task Ecran_rend_un_PNG_de_l_ecran_Xvfb()
    {
        x.Peindre(0x3366CC);
        x.Remplir(0, 0, 40, 30, 0xFF0000);
        await using var t = await TechnicienEssai.SessionAsync();

        var (r, png) = await ImageAsync(t, new Requete { Op = "ecran" });
        Assert.True(r.Ok, r.Erreur);
        Assert.Equal(("png", L, H, png.Length), (r.Codec, r.Largeur, r.Hauteur, (int)r.Taille));
        var (l, h, rgba) = Png(png);
        Assert.Equal((L, H), (l, h));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, l, 10, 10));
        Assert.Equal(new byte[] { 0x33, 0x66, 0xCC, 255 }, Pixel(rgba, l, 300, 180));

        // Réduite à la largeur demandée par le technicien.
        var (reduite, petit) = await ImageAsync(t, new Requete { Op = "ecran", LargeurMax = 160 });
        Assert.True(reduite.Ok, reduite.Erreur);
        Assert.Equal((160, 100), (Png(petit).L, Png(petit).H));
    }

    [AvecX]
    public async Task Ecran_suite_rend_toute_l_image_puis_les_seules_tuiles_changees_dans_les_modes_en_tuiles()
    {
        // « tuiles » et « tuiles-ecrans » : ce que le client en texte demande (RegleCapture), jamais de vidéo.
        foreach (var mode in new[] { "tuiles", "tuiles-ecrans" })
        {
            x.Peindre(0x3366CC);
            await using var t = await TechnicienEssai.SessionAsync();
            var requete = new Requete { Op = "ecran-suite", ModeImage = mode, SansCurseur = true };

            var (premiere, donnees) = await ImageAsync(t, requete);
            Assert.True(premiere.Ok, premiere.Erreur);
            Assert.NotEqual("h264", premiere.Codec);
            Assert.True(premiere.Complete);
            Assert.True(premiere.Ping);
            var entiere = Assert.Single(premiere.Tuiles!);
            Assert.Equal((0, 0, L, H, donnees.Length), (entiere.X, entiere.Y, entiere.L, entiere.H, entiere.Taille));
            Assert.Equal(new byte[] { 0x33, 0x66, 0xCC, 255 }, Pixel(Png(donnees).Rgba, L, 200, 100));

            var (immobile, rien) = await ImageAsync(t, requete);
            Assert.Empty(immobile.Tuiles!);
            Assert.Empty(rien);

            // Un carré rouge dans la tuile (128, 0) : elle seule part.
            x.Remplir(130, 10, 20, 20, 0xFF0000);
            var (changee, tuile) = await ImageAsync(t, requete);
            Assert.False(changee.Complete);
            var seule = Assert.Single(changee.Tuiles!);
            Assert.Equal((128, 0, 128, 128), (seule.X, seule.Y, seule.L, seule.H));
            var (lt, _, carre) = Png(tuile);
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(carre, lt, 5, 15));

            // ecran-fin (envoyé seul, sans réponse) oublie l'écran suivi : l'image suivante repart entière.
            await ConsoleProtocole.EcrireRequeteAsync(t.Flux, new Requete { Op = "ecran-fin" }, CancellationToken.None);
            var (reprise, _) = await ImageAsync(t, requete);
            Assert.True(reprise.Complete);
        }
    }

    [AvecX]
    public async Task Entree_deplace_clique_et_tape_sur_l_affichage_et_la_capture_suivante_le_montre()
    {
        x.Peindre(0x000000);
        using var temoin = new TemoinX(x.Affichage!);
        await using var t = await TechnicienEssai.SessionAsync();

        Assert.True((await t.EchangerAsync(new Requete { Op = "entree", Action = "deplace", X = 0.25, Y = 0.5 })).Ok);
        var (apres, _) = await ImageAsync(t, new Requete { Op = "ecran" });
        Assert.Equal((0.25, 0.5), (Math.Round(apres.CurseurX, 2), Math.Round(apres.CurseurY, 2)));

        Assert.True((await t.EchangerAsync(new Requete { Op = "entree", Action = "bas", Bouton = "gauche", X = 0.75, Y = 0.25 })).Ok);
        Assert.True((await t.EchangerAsync(new Requete { Op = "entree", Action = "haut", Bouton = "gauche", X = 0.75, Y = 0.25 })).Ok);
        Assert.True((await t.EchangerAsync(new Requete { Op = "entree", Action = "texte", Texte = "Aa1" })).Ok);
        var vus = temoin.Attendre(5);
        // Les fractions vont du premier au dernier pixel : 0,75 × 319 et 0,25 × 199, arrondis.
        Assert.Equal([("bas", 1, 239, 50), ("haut", 1, 239, 50)], vus.Where(e => e.Quoi != "touche").Select(e => (e.Quoi, e.Bouton, e.X, e.Y)));
        Assert.Equal("Aa1", string.Concat(vus.Where(e => e.Quoi == "touche").Select(e => e.Texte)));

        // Le témoin joue l'application : il peint un carré là où le clic est arrivé ; la capture le montre.
        var clic = vus.First(e => e.Quoi == "bas");
        x.Remplir(clic.X - 4, clic.Y - 4, 8, 8, 0x00FF00);
        // Le pointeur s'écarte (la croix de la racine couvrirait le carré), puis la capture.
        Assert.True((await t.EchangerAsync(new Requete { Op = "entree", Action = "deplace", X = 0.05, Y = 0.05 })).Ok);
        var (vue, png) = await ImageAsync(t, new Requete { Op = "ecran" });
        Assert.Equal(0.05, vue.CurseurX, 2);
        var (l, _, rgba) = Png(png);
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(rgba, l, 239, 50));
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(rgba, l, 80, 150));
    }

    [AvecX]
    public async Task Entree_texte_arrive_tel_quel_sous_Maj_tenue_et_hors_du_clavier()
    {
        using var temoin = new TemoinX(x.Affichage!);
        await using var t = await TechnicienEssai.SessionAsync();
        const string Texte = "x<y été ça, 5 €";
        // Le témoin lit pendant la frappe : une touche liée le temps d'un caractère se lit tant qu'elle l'est.
        var lecture = Task.Run(() => temoin.Attendre(Texte.Length + 1));
        // Maj tenue par le technicien, comme la fenêtre de contrôle l'envoie devant « < » ou « A ».
        var reponses = new List<Reponse>();
        foreach (var (action, texte) in new[] { ("touche-bas", ""), ("texte", Texte), ("texte", "A"), ("touche-haut", "") })
            reponses.Add(await t.EchangerAsync(new Requete { Op = "entree", Action = action, Touche = 0x10, Texte = texte }));
        var vus = await lecture;   // avant tout Assert : le témoin se ferme à la sortie
        Assert.All(reponses, r => Assert.True(r.Ok, r.Erreur));
        Assert.Equal(Texte + "A", string.Concat(vus.Select(e => e.Texte)));
    }

    [AvecX]
    public async Task Entree_refusee_en_lecture_seule_ou_inconnue_et_capture_de_fenetre_refusee_hors_Windows()
    {
        x.Peindre(0x000000);
        using var temoin = new TemoinX(x.Affichage!);
        await using (var t = await TechnicienEssai.SessionAsync(lectureSeule: true))
        {
            var texte = await t.EchangerAsync(new Requete { Op = "entree", Action = "texte", Texte = "a" });
            Assert.False(texte.Ok);
            Assert.Contains("lecture seule", texte.Erreur);
            Assert.False((await t.EchangerAsync(new Requete { Op = "entree", Action = "bas", Bouton = "gauche", X = 0.5, Y = 0.5 })).Ok);
            // Le pointeur, lui, passe.
            Assert.True((await t.EchangerAsync(new Requete { Op = "entree", Action = "deplace", X = 0.1, Y = 0.1 })).Ok);
            Assert.Empty(temoin.Attendre(1));
        }
        await using (var t = await TechnicienEssai.SessionAsync())
        {
            var inconnue = await t.EchangerAsync(new Requete { Op = "entree", Action = "touche-bas", Touche = 0xFE });
            Assert.False(inconnue.Ok);
            Assert.Contains("inconnue", inconnue.Erreur);
            var fenetre = await t.EchangerAsync(new Requete { Op = "ecran", Fenetre = "Bloc-notes" });
            Assert.False(fenetre.Ok);
            Assert.Contains("Windows", fenetre.Erreur);
            // La liaison reste utilisable après un refus.
            Assert.True((await ImageAsync(t, new Requete { Op = "ecran" })).Entete.Ok);
        }
    }

    [AvecX]
    public async Task Fenetres_liste_xterm_et_xclock_et_un_clic_vise_une_fenetre_par_son_titre()
    {
        x.Peindre(0x000000);
        var lances = new List<Process>();
        Process Lancer(params string[] arguments)
        {
            var info = new ProcessStartInfo(arguments[0]) { Environment = { ["DISPLAY"] = x.Affichage } };
            foreach (var a in arguments[1..]) info.ArgumentList.Add(a);
            lances.Add(Process.Start(info)!);
            return lances[^1];
        }
        await using var t = await TechnicienEssai.SessionAsync();
        async Task<List<FenetresBureau.Fenetre>> FenetresAsync(int nombre, string? processus = null)
        {
            for (var essai = 0; ; essai++, await Task.Delay(100))
            {
                var r = await t.EchangerAsync(new Requete { Op = "fenetres", Texte = processus });
                Assert.True(r.Ok, r.Erreur);
                Assert.Equal((L, H), (r.Largeur, r.Hauteur));
                var liste = JsonSerializer.Deserialize(r.SortieStandard!, JsonFenetres.Default.ListFenetre)!;
                if (liste.Count >= nombre || essai == 100) return liste;
            }
        }
        try
        {
            var terminal = Lancer("xterm", "-geometry", "20x4+10+20", "-T", "Terminal essai");
            await FenetresAsync(1);
            var horloge = Lancer("xclock", "-geometry", "100x80+200+10");
            var liste = await FenetresAsync(2);

            // La plus haute d'abord : l'horloge, ouverte après le terminal ; leur place est celle du contenu,
            // dans leur bordure X d'un pixel.
            Assert.Equal(2, liste.Count);
            var (h, f) = (liste[0], liste[1]);
            Assert.Equal(("xclock", "XClock", horloge.Id, "xclock", 201, 11, 100, 80, true, false),
                (h.Titre, h.Classe, h.Pid, h.Processus, h.X, h.Y, h.Largeur, h.Hauteur, h.Visible, h.Reduite));
            Assert.Equal(("Terminal essai", "XTerm", terminal.Id, "xterm", 11, 21, true),
                (f.Titre, f.Classe, f.Pid, f.Processus, f.X, f.Y, f.Visible));
            Assert.Equal("xclock", Assert.Single(await FenetresAsync(1, "xclock")).Processus);

            // Un titre partiel place les coordonnées dans la fenêtre : le pointeur va en (11 + 30, 21 + 25).
            var repere = await ConsoleClient.ReferentielFenetreAsync(t.EchangerAsync, "essai", null);
            var (fx, fy) = repere!.VersBureau(30, 25);
            Assert.True((await t.EchangerAsync(new Requete { Op = "entree", Action = "deplace", X = fx, Y = fy, Fenetre = repere.Fenetre })).Ok);
            var (vue, _) = await ImageAsync(t, new Requete { Op = "ecran" });
            Assert.Equal((41, 46), ((int)Math.Round(vue.CurseurX * L), (int)Math.Round(vue.CurseurY * H)));

            var inconnue = await Assert.ThrowsAsync<InvalidOperationException>(() => ConsoleClient.ReferentielFenetreAsync(t.EchangerAsync, "Bloc-notes", null));
            Assert.Equal("aucune fenetre visible dont le titre contient « Bloc-notes » (voir fenetres)", inconnue.Message);
        }
        finally
        {
            foreach (var p in lances) { p.Kill(); p.WaitForExit(5000); p.Dispose(); }
        }
    }

    [AvecX]
    public async Task Une_image_video_se_decode_cote_technicien_en_l_image_capturee()
    {
        // Moitié gauche rouge brique, moitié droite bleue, un carré jaune : de quoi voir un décalage.
        x.Peindre(0x2040C0);
        x.Remplir(0, 0, L / 2, H, 0xC04020);
        x.Remplir(200, 40, 60, 60, 0xF0E040);
        await using var t = await TechnicienEssai.SessionAsync();
        var (capture, png) = await ImageAsync(t, new Requete { Op = "ecran", LargeurMax = 160 });
        var (_, _, attendue) = Png(png);

        var (r, donnees) = await ImageAsync(t, new Requete
        {
            Op = "ecran-suite", ModeImage = "tuiles-h264", Qualite = 95, LargeurMax = 160, SansCurseur = true,
        });
        Assert.True(r.Ok, r.Erreur);
        if (r.Codec != "h264" || !DecodeurVideo.Disponible)
        {
            // Pas de codeur H.264 (libopenh264, libavcodec) ou pas de décodeur : les tuiles prennent le relais.
            Assert.NotEmpty(r.Tuiles!);
            Console.WriteLine("video non essayee : " + (r.Mesures ?? "FFmpeg absent (libavcodec)"));
            return;
        }
        Assert.True(r.Cle);
        Assert.Equal((160, 100), (r.LargeurImage, r.HauteurImage));
        using var decodeur = DecodeurVideo.Creer(r.LargeurImage, r.HauteurImage, r.Codec);
        var bgra = decodeur.Decoder(donnees, 160, 100, r.Couleurs444, r.PlageLimitee);
        Assert.NotNull(bgra);

        // Pixel à pixel, l'image décodée est la capture PNG du même écran, à la perte du codage près.
        long ecart = 0;
        for (var i = 0; i < 160 * 100; i++)
            for (var c = 0; c < 3; c++)
                ecart += Math.Abs(bgra[i * 4 + 2 - c] - attendue[i * 4 + c]);
        Assert.True(ecart / (160.0 * 100 * 3) < 6, $"ecart moyen {ecart / (160.0 * 100 * 3):F1}");
        foreach (var (px, py) in new[] { (40, 50), (120, 20), (115, 35) })
            for (var c = 0; c < 3; c++)
                Assert.InRange(bgra[(py * 160 + px) * 4 + 2 - c], attendue[(py * 160 + px) * 4 + c] - 16, attendue[(py * 160 + px) * 4 + c] + 16);
        Assert.Equal(capture.Largeur, r.Largeur);
    }

    /// <summary>
    /// Un client X qui écoute la fenêtre racine comme une application le ferait : les clics et les
    /// frappes que la saisie XTest y envoie (rien d'autre ne tourne sur l'affichage d'essai).
    /// </summary>
    private sealed class TemoinX : IDisposable
    {
        private readonly nint _d;

        public TemoinX(string affichage)
        {
            _d = XOpenDisplay(affichage);
            Assert.NotEqual(0, _d);
            XSelectInput(_d, XDefaultRootWindow(_d), 1 | 4 | 8);   // KeyPress, ButtonPress, ButtonRelease
            XSync(_d, 0);
        }

        /// <summary>Les évènements reçus jusqu'à en avoir <paramref name="nombre"/>, ou après deux secondes.</summary>
        public List<(string Quoi, int Bouton, int X, int Y, string Texte)> Attendre(int nombre)
        {
            var vus = new List<(string, int, int, int, string)>();
            var fin = Environment.TickCount64 + 2000;
            var evenement = new byte[192];   // XEvent ; XButtonEvent et XKeyEvent : x, y en 64, 68, bouton ou touche en 84
            var texte = new byte[8];
            while (vus.Count < nombre && Environment.TickCount64 < fin)
            {
                if (XPending(_d) == 0) { Thread.Sleep(20); continue; }
                XNextEvent(_d, evenement);
                var type = BitConverter.ToInt32(evenement, 0);
                var (ex, ey, detail) = (BitConverter.ToInt32(evenement, 64), BitConverter.ToInt32(evenement, 68), BitConverter.ToInt32(evenement, 84));
                if (type == 2)
                {
                    // Le caractère par son symbole (Latin-1 tel quel, Unicode au-delà) : la chaîne rendue suit la locale.
                    XLookupString(evenement, texte, 8, out var symbole, 0);
                    if (symbole is >= 0x20 and <= 0xFF or > 0x1000000) vus.Add(("touche", 0, ex, ey, char.ConvertFromUtf32((int)(symbole & 0xFFFFFF))));
                }
                else if (type is 4 or 5) vus.Add((type == 4 ? "bas" : "haut", detail, ex, ey, ""));
            }
            return vus;
        }

        public void Dispose() => XCloseDisplay(_d);

        [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string nom);
        [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint d);
        [DllImport("libX11.so.6")] private static extern int XSelectInput(nint d, nint fenetre, nint masque);
        [DllImport("libX11.so.6")] private static extern int XSync(nint d, int jeter);
        [DllImport("libX11.so.6")] private static extern int XPending(nint d);
        [DllImport("libX11.so.6")] private static extern int XNextEvent(nint d, byte[] evenement);
        [DllImport("libX11.so.6")] private static extern int XLookupString(byte[] evenement, byte[] texte, int taille, out nint symbole, nint etat);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint d);
    }
}
