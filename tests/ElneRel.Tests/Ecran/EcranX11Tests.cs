#pragma warning disable CA1416 // EcranLinux (Linux) rend EcranTuiles.Resultat (marqué Windows) : l'essai tourne sous Linux.
using System.Diagnostics;
using System.Runtime.InteropServices;
using ElneRel.Relais;

namespace ElneRel.Tests.Ecran;

/// <summary>Un serveur Xvfb (320×200, 24 bits) lancé pour la collection <see cref="AffichageX"/> ; DISPLAY
/// pointe dessus avant le premier accès à <see cref="EcranX11.Instance"/>.</summary>
public sealed class ServeurXvfb : IDisposable
{
    public const int Largeur = 320, Hauteur = 200;
    private readonly Process? _xvfb;
    private readonly string? _avant = Environment.GetEnvironmentVariable("DISPLAY");
    public string? Affichage { get; }

    public ServeurXvfb()
    {
        if (!OperatingSystem.IsLinux() || AvecXAttribute.Raison is not null) return;
        // -noreset : sans lui, le serveur se réinitialise (fond perdu) quand son dernier client s'en va.
        // Un numéro d'affichage libre, loin de ceux d'une session : Xvfb s'arrête seul si le numéro est pris.
        for (var numero = 100 + Environment.ProcessId % 50; numero < 200 && Affichage is null; numero++)
        {
            if (File.Exists($"/tmp/.X{numero}-lock")) continue;
            var info = new ProcessStartInfo(AvecXAttribute.Xvfb!) { RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { $":{numero}", "-screen", "0", $"{Largeur}x{Hauteur}x24", "-nolisten", "tcp", "-noreset" }) info.ArgumentList.Add(a);
            var p = Process.Start(info)!;
            p.OutputDataReceived += (_, _) => { };
            p.ErrorDataReceived += (_, _) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Prêt quand une connexion passe.
            for (var essai = 0; essai < 200 && !p.HasExited && Affichage is null; essai++)
            {
                var d = XOpenDisplay($":{numero}");
                if (d != 0) { XCloseDisplay(d); Affichage = $":{numero}"; }
                else Thread.Sleep(50);
            }
            if (Affichage is null) { Arreter(p); continue; }
            _xvfb = p;
        }
        if (Affichage is not null) Environment.SetEnvironmentVariable("DISPLAY", Affichage);
    }

    // SIGTERM : Xvfb retire lui-même sa prise et son verrou.
    private static void Arreter(Process p)
    {
        if (!p.HasExited) kill(p.Id, 15);
        p.WaitForExit(5000);
        p.Dispose();
    }

    /// <summary>Peint le fond de la fenêtre racine d'une couleur 0xRRGGBB.</summary>
    public void Peindre(uint couleur)
    {
        var d = XOpenDisplay(Affichage);
        Assert.NotEqual(0, d);
        var racine = XDefaultRootWindow(d);
        XSetWindowBackground(d, racine, couleur);
        XClearWindow(d, racine);
        XSync(d, 0);
        XCloseDisplay(d);
    }

    /// <summary>Dessine un rectangle plein sur la fenêtre racine.</summary>
    public void Remplir(int x0, int y0, uint l, uint h, uint couleur)
    {
        var d = XOpenDisplay(Affichage);
        Assert.NotEqual(0, d);
        var racine = XDefaultRootWindow(d);
        var gc = XCreateGC(d, racine, 0, 0);
        XSetForeground(d, gc, couleur);
        XFillRectangle(d, racine, gc, x0, y0, l, h);
        XFreeGC(d, gc);
        XSync(d, 0);
        XCloseDisplay(d);
    }

    public void Dispose()
    {
        if (_xvfb is not null) Arreter(_xvfb);
        // L'écran des essais suivants redevient celui de xvfb-run (les copies lancées de l'appli le prennent).
        if (Affichage is not null) Environment.SetEnvironmentVariable("DISPLAY", _avant);
    }

    [DllImport("libc")] private static extern int kill(int pid, int signal);
    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? nom);
    [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint d);
    [DllImport("libX11.so.6")] private static extern int XSetWindowBackground(nint d, nint fenetre, nuint pixel);
    [DllImport("libX11.so.6")] private static extern int XClearWindow(nint d, nint fenetre);
    [DllImport("libX11.so.6")] private static extern int XSync(nint d, int jeter);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint d);
    [DllImport("libX11.so.6")] private static extern nint XCreateGC(nint d, nint dessin, nuint masque, nint valeurs);
    [DllImport("libX11.so.6")] private static extern int XSetForeground(nint d, nint gc, nuint pixel);
    [DllImport("libX11.so.6")] private static extern int XFillRectangle(nint d, nint dessin, nint gc, int x, int y, uint l, uint h);
    [DllImport("libX11.so.6")] private static extern int XFreeGC(nint d, nint gc);
}

/// <summary>Un essai qui a besoin d'un serveur X : sauté, avec la raison, quand Xvfb n'est pas lançable.</summary>
public sealed class AvecXAttribute : FactAttribute
{
    public static readonly string? Xvfb = new[] { "/usr/bin/Xvfb", "/usr/local/bin/Xvfb" }.FirstOrDefault(File.Exists);
    public static string? Raison => !OperatingSystem.IsLinux() ? "capture X11 : Linux seulement"
        : Xvfb is null ? "Xvfb absent (apt-get install -y xvfb) : capture X11 non essayee" : null;

    public AvecXAttribute()
    {
        if (Raison is { } raison) Skip = raison;
    }
}

/// <summary>La capture de l'écran X11 en tuiles PNG à travers EcranLinux, la vue partielle, le flux
/// vidéo (H.264 quand un codeur est là, les tuiles sinon) et la saisie XTest.</summary>
[Collection(AffichageX.Nom)]
public sealed class EcranX11Tests(ServeurXvfb x)
{
    private const int Cote = 128;

    /// <summary>Les pixels RGBA d'une tuile PNG, décodée par le lecteur PNG du relais.</summary>
    private static (int L, int H, byte[] Rgba) Decoder(byte[] donnees, ref int debut, Tuile t)
    {
        var png = donnees.AsSpan(debut, t.Taille).ToArray();
        debut += t.Taille;
        var image = ImagePng.Lire(png, 4096);
        Assert.NotNull(image);
        var (l, h, rgba) = image.Value;
        Assert.Equal((t.L, t.H), (l, h));
        return (l, h, rgba);
    }

    [AvecX]
    public void LEcranXvfbPartEnTuilesPngDecodablesPuisSeulementCeQuiChange()
    {
        Assert.NotNull(x.Affichage);
        x.Peindre(0x3366CC);
        using var ecran = new EcranLinux();

        // Le pointeur de Xvfb part du milieu de l'écran : les couleurs se lisent sans la flèche.
        var premiere = ecran.Tuiles(new Requete { Op = "ecran-suite", SansCurseur = true })!;
        var r = premiere.Entete;
        Assert.True(r.Ok);
        Assert.Equal((ServeurXvfb.Largeur, ServeurXvfb.Hauteur), (r.Largeur, r.Hauteur));
        Assert.Equal((ServeurXvfb.Largeur, ServeurXvfb.Hauteur), (r.LargeurImage, r.HauteurImage));
        Assert.True(r.Complete);
        Assert.Null(r.Vue);
        var debut = 0;
        var tuile = Assert.Single(r.Tuiles!);   // tout a changé : une seule image entière
        var (l, h, rgba) = Decoder(premiere.Donnees, ref debut, tuile);
        Assert.Equal(premiere.Donnees.Length, debut);
        Assert.Equal(new byte[] { 0x33, 0x66, 0xCC, 255 }, rgba.AsSpan((h / 2 * l + l / 2) * 4, 4).ToArray());

        var immobile = ecran.Tuiles(new Requete { Op = "ecran-suite", SansCurseur = true })!;
        Assert.False(immobile.Entete.Complete);
        Assert.Empty(immobile.Entete.Tuiles!);
        Assert.Empty(immobile.Donnees);

        // Un carré rouge à cheval sur la deuxième colonne de tuiles, en haut : seule cette tuile part.
        x.Remplir(130, 10, 20, 20, 0xFF0000);
        var changee = ecran.Tuiles(new Requete { Op = "ecran-suite", SansCurseur = true })!;
        Assert.False(changee.Entete.Complete);
        debut = 0;
        var seule = Assert.Single(changee.Entete.Tuiles!);
        Assert.Equal(new Tuile(Cote, 0, Cote, Cote, seule.Taille, true), seule);
        var (lt, _, carre) = Decoder(changee.Donnees, ref debut, seule);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, carre.AsSpan((15 * lt + 5) * 4, 4).ToArray());
        Assert.Equal(new byte[] { 0x33, 0x66, 0xCC, 255 }, carre.AsSpan(0, 4).ToArray());

        // Tout change : une seule image entière plutôt que six tuiles.
        x.Peindre(0x00FF00);
        Assert.Equal(new Tuile(0, 0, ServeurXvfb.Largeur, ServeurXvfb.Hauteur, 0, true),
            Assert.Single(ecran.Tuiles(new Requete { Op = "ecran-suite", SansCurseur = true })!.Entete.Tuiles!) with { Taille = 0 });
    }

    [AvecX]
    public void LaVueEtLaLargeurMaxBornentLImageEtLaCaptureUniqueEstUnPng()
    {
        x.Peindre(0x00FF00);
        using var ecran = new EcranLinux();
        var vue = ecran.Tuiles(new Requete { Op = "ecran-suite", Vue = new ZoneVue(300, 150, 100, 100) })!;
        Assert.Equal(new ZoneVue(300, 150, 20, 50), vue.Entete.Vue);
        Assert.Equal((20, 50), (vue.Entete.LargeurImage, vue.Entete.HauteurImage));

        var reduite = ecran.Tuiles(new Requete { Op = "ecran-suite", LargeurMax = 160 })!;
        Assert.Equal((160, 100), (reduite.Entete.LargeurImage, reduite.Entete.HauteurImage));
        Assert.True(reduite.Entete.Complete);

        var (png, largeur, hauteur, _, _) = EcranLinux.Capture(0, 80);
        Assert.Equal((ServeurXvfb.Largeur, ServeurXvfb.Hauteur), (largeur, hauteur));
        var image = ImagePng.Lire(png, 4096);
        Assert.NotNull(image);
        Assert.Equal((80, 50), (image.Value.largeur, image.Value.hauteur));
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, image.Value.rgba.AsSpan(0, 4).ToArray());
    }

    [AvecX]
    public async Task LeFluxVideoDonneDuH264OuRetombeSurLesTuilesAvecLaRaison()
    {
        x.Peindre(0x808080);
        using var ecran = new EcranLinux();
        var requete = new Requete { Op = "ecran-suite", Format = "flux-video", Qualite = 80 };
        var premiere = await ecran.CapturerAsync(requete, video: true);
        Assert.NotNull(premiere);
        var r = premiere.Entete;
        if (r.Codec == "h264")
        {
            Assert.True(r.Cle);
            Assert.True(r.Complete);
            Assert.Null(r.TuilesVideo);
            Assert.Equal(new byte[] { 0, 0, 0, 1 }, premiere.Donnees.AsSpan(0, 4).ToArray());
            Assert.Contains("openh264", r.Mesures);
            // L'image suivante, rien n'ayant bougé : l'affinage continue, sans tuile changée.
            var suivante = await ecran.CapturerAsync(requete, video: true);
            if (suivante is not null && suivante.Entete.Codec == "h264")
                Assert.Empty(suivante.Entete.TuilesVideo!);
        }
        else
        {
            Assert.Contains("sans video", r.Mesures);
            Assert.NotEmpty(r.Tuiles!);
        }
    }

    [AvecX]
    public async Task LaVideoH264DeLEcranSeDecodeCoteTechnicienALaBonneCouleur()
    {
        x.Peindre(0xC04020);
        using var ecran = new EcranLinux();
        var r = (await ecran.CapturerAsync(new Requete { Op = "ecran-suite", Qualite = 95, LargeurMax = 160, SansCurseur = true }, video: true))!;
        if (r.Entete.Codec != "h264" || !DecodeurVideo.Disponible)
        {
            Console.WriteLine("chaine video non essayee : " + (r.Entete.Mesures ?? "FFmpeg absent (libavcodec)"));
            return;
        }
        Assert.Equal((160, 100), (r.Entete.LargeurImage, r.Entete.HauteurImage));
        Assert.True(r.Entete.PlageLimitee);
        using var decodeur = DecodeurVideo.Creer(160, 100, r.Entete.Codec);
        Assert.Equal((VideoH264.Aligner(160), VideoH264.Aligner(100)), (decodeur.Largeur, decodeur.Hauteur));
        var bgra = decodeur.Decoder(r.Donnees, 160, 100, r.Entete.Couleurs444, r.Entete.PlageLimitee);
        Assert.NotNull(bgra);
        Assert.Equal(160 * 100 * 4, bgra.Length);
        var milieu = (50 * 160 + 80) * 4;
        Assert.InRange(bgra[milieu + 2], 0xC0 - 12, 0xC0 + 12);
        Assert.InRange(bgra[milieu + 1], 0x40 - 12, 0x40 + 12);
        Assert.InRange(bgra[milieu], 0x20 - 12, 0x20 + 12);
        Assert.True(Encodage.Codec.DecodableAvec("h264", "mediacodec"));
        Assert.False(Encodage.Codec.DecodableAvec("h264", "h264"));
    }

    [AvecX]
    public void LaSaisieXTestDeplaceLePointeurQueLaCaptureSuit()
    {
        var x11 = EcranX11.Instance;
        Assert.NotNull(x11);
        Assert.Null(x11.Saisir(new Requete { Op = "entree", Action = "deplace", X = 0.25, Y = 0.5 }));
        using var ecran = new EcranLinux();
        var r = ecran.Tuiles(new Requete { Op = "ecran-suite" })!.Entete;
        Assert.Equal(0.25, r.CurseurX, 2);
        Assert.Equal(0.5, r.CurseurY, 2);
        Assert.Null(x11.Saisir(new Requete { Op = "entree", Action = "bas", Bouton = "gauche", X = 0.25, Y = 0.5 }));
        Assert.Null(x11.Saisir(new Requete { Op = "entree", Action = "haut", Bouton = "gauche", X = 0.25, Y = 0.5 }));
        Assert.Null(x11.Saisir(new Requete { Op = "entree", Action = "texte", Texte = "Aa1" }));
        Assert.Null(x11.Saisir(new Requete { Op = "entree", Action = "touche-bas", Touche = 0x1B }));
        Assert.Null(x11.Saisir(new Requete { Op = "entree", Action = "touche-haut", Touche = 0x1B }));
        Assert.NotNull(x11.Saisir(new Requete { Op = "entree", Action = "touche-bas", Touche = 0xFE }));
        Assert.NotNull(x11.Saisir(new Requete { Op = "entree", Action = "bas", LectureSeule = true }));
    }
}
