using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using ElneRel.Relais;
using ElneRel.Remote;
using ElneRel.Tests.Chaine;
using ElneRel.Tests.Ecran;

namespace ElneRel.Tests.Remote;

/// <summary>
/// La fenêtre de contrôle ouverte comme l'accueil l'ouvre (ID + code saisis, « Se connecter ») face au
/// <see cref="Montage"/> : le PC (<c>appel --console</c>, dans ce processus) a pour écran le Xvfb partagé de
/// <see cref="AffichageX"/>, l'appli le sien (celui de xvfb-run).
/// </summary>
[Collection(AffichageX.Nom)]
public sealed class ControleTests : IClassFixture<Montage>
{
    private readonly ServeurXvfb _x;
    private readonly Montage _m;

    public ControleTests(ServeurXvfb x, Montage montage)
    {
        _x = x;
        _m = montage;
        _m.Preparer();
    }

    internal static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    internal static async Task<bool> JusquaAsync(Func<bool> condition)
    {
        for (var fin = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < fin; await Task.Delay(100))
            if (condition()) return true;
        return condition();
    }

    internal static T Controle<T>(Window fenetre, string nom) where T : Control => fenetre.FindControl<T>(nom)!;

    /// <summary>Les fenêtres de contrôle ouvertes, par PC (le champ privé de la fenêtre).</summary>
    internal static Dictionary<string, FenetreControle> Ouvertes => (Dictionary<string, FenetreControle>)typeof(FenetreControle)
        .GetField("Ouvertes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;

    /// <summary>L'accueil : ID et code saisis, « Se connecter » ; rend la fenêtre de contrôle ouverte (ou null) et
    /// l'erreur affichée par l'accueil. Le code se lit une fois l'accueil créé : l'agent d'aide qu'il lance dans
    /// ce processus tire un nouveau code au PC du montage (le même <see cref="AssistancePonctuelle"/>).</summary>
    internal static async Task<(FenetreControle? Fenetre, string? Erreur)> ConnecterAsync(Montage m, Func<string> code)
    {
        await m.SessionAsync();
        var accueil = new FenetreAccueil();
        accueil.Show();
        await Interface.Attendre();
        var erreur = Controle<TextBlock>(accueil, "ErreurControle");
        Controle<TextBox>(accueil, "SaisieId").Text = AssistancePonctuelle.Lisible(m.IdPc);
        Controle<TextBox>(accueil, "SaisieCode").Text = code();
        Cliquer(Controle<Button>(accueil, "BoutonControler"));
        await JusquaAsync(() => Ouvertes.ContainsKey(m.IdPc) || erreur.Text is { Length: > 0 });
        var texte = erreur.Text;
        accueil.Close();
        return (Ouvertes.GetValueOrDefault(m.IdPc), texte);
    }

    /// <summary>Attend la première image du PC dans la vue ; rend ses pixels (BGRA).</summary>
    internal static async Task<(int L, int H, byte[] Bgra)?> ImageAsync(FenetreControle fenetre, Func<byte[], int, bool>? voulue = null)
    {
        var image = Controle<Image>(fenetre, "ImageEcran");
        (int, int, byte[])? lue = null;
        await JusquaAsync(() =>
        {
            if (image.Source is not WriteableBitmap b) return false;
            using var cadre = b.Lock();
            var pixels = new byte[cadre.RowBytes * cadre.Size.Height];
            Marshal.Copy(cadre.Address, pixels, 0, pixels.Length);
            lue = (cadre.Size.Width, cadre.Size.Height, pixels);
            return voulue?.Invoke(pixels, cadre.Size.Width) ?? true;
        });
        return lue;
    }

    /// <summary>Un pixel BGR proche de l'attendu, à l'écart près de la vidéo.</summary>
    private static bool Proche(ReadOnlySpan<byte> bgr, byte[] attendu)
    {
        for (var i = 0; i < 3; i++)
            if (Math.Abs(bgr[i] - attendu[i]) > 16) return false;
        return true;
    }

    internal static async Task FermerAsync(FenetreControle? fenetre)
    {
        if (fenetre is null) return;
        fenetre.Close();
        await Interface.Attendre();
    }

    [AvecX]
    public async Task LID_et_le_code_ouvrent_la_fenetre_qui_montre_l_ecran_du_PC_et_la_capture_ecrit_un_png()
    {
        _x.Peindre(0x3366CC);
        _x.Remplir(0, 0, 40, 30, 0xFF0000);
        var documents = Directory.CreateTempSubdirectory("elnerel-controle-").FullName;
        var maison = Environment.GetEnvironmentVariable("HOME");
        try
        {
            var (image, capture, etat) = await Interface.SurLeFilAsync(async () =>
            {
                var (fenetre, erreur) = await ConnecterAsync(_m, () => AssistancePonctuelle.Code!);
                Assert.True(fenetre is not null, erreur + "\n" + AssistancePonctuelle.Code + "\n" + string.Join('\n', _m.JournalPc) + "\n--\n" + File.ReadAllText(_m.JournalConsole));
                try
                {
                    // Le rouge en haut à gauche (la vidéo, quand un codec se charge, rend les couleurs à peu près).
                    var image = await ImageAsync(fenetre, (p, l) => Proche(p.AsSpan(0, 3), [0, 0, 0xFF]));

                    // « Affichage » puis « Capture d'écran (PNG) » : le fichier part dans les documents de l'utilisateur.
                    Environment.SetEnvironmentVariable("HOME", documents);
                    // Le menu se construit à chaque clic : ses entrées se prennent à leur création.
                    MenuItem? item = null;
                    using (MenuItem.HeaderProperty.Changed.AddClassHandler<MenuItem>((m, _) =>
                               { if (m.Header as string == "Capture d'écran (PNG)") item = m; }))
                    {
                        Cliquer(Controle<Button>(fenetre, "BoutonAffichage"));
                        await JusquaAsync(() => item is not null);
                    }
                    Assert.NotNull(item);
                    item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    string? capture = null;
                    await JusquaAsync(() => (capture = Directory.EnumerateFiles(documents, "ecran-*.png", SearchOption.AllDirectories)
                        .FirstOrDefault(f => new FileInfo(f).Length > 0)) is not null);
                    await Interface.Attendre();
                    return (image, capture, Controle<TextBlock>(fenetre, "TexteEtat").Text);
                }
                finally { await FermerAsync(fenetre); }
            });

            Assert.NotNull(image);
            var (l, h, bgra) = image.Value;
            Assert.Equal((ServeurXvfb.Largeur, ServeurXvfb.Hauteur), (l, h));
            Assert.True(Proche(bgra.AsSpan((h / 2 * l + l / 2 + 20) * 4, 3), [0xCC, 0x66, 0x33]), Convert.ToHexString(bgra.AsSpan((h / 2 * l + l / 2 + 20) * 4, 3)));
            Assert.True(Proche(bgra.AsSpan((10 * l + 10) * 4, 3), [0, 0, 0xFF]), Convert.ToHexString(bgra.AsSpan((10 * l + 10) * 4, 3)));

            Assert.True(capture is not null, etat);
            var png = ImagePng.Lire(File.ReadAllBytes(capture), 4096);
            Assert.NotNull(png);
            Assert.Equal((ServeurXvfb.Largeur, ServeurXvfb.Hauteur), (png.Value.largeur, png.Value.hauteur));
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, png.Value.rgba.AsSpan((10 * ServeurXvfb.Largeur + 10) * 4, 4).ToArray());
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", maison);
            Directory.Delete(documents, true);
        }
    }

    /// <summary>La fenêtre ouverte par l'accueil, sa première image arrivée.</summary>
    internal static async Task<FenetreControle> OuvrirAsync(Montage m)
    {
        var (fenetre, erreur) = await ConnecterAsync(m, () => AssistancePonctuelle.Code!);
        Assert.True(fenetre is not null, erreur);
        Assert.NotNull(await ImageAsync(fenetre));
        await Interface.Attendre();
        return fenetre;
    }

    /// <summary>Une touche comme Avalonia la donne : appui, texte s'il y en a, relâche.</summary>
    internal static void Taper(Control cible, Key touche, PhysicalKey place, string? texte, KeyModifiers modificateurs = KeyModifiers.None)
    {
        cible.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = touche, PhysicalKey = place, KeySymbol = texte, KeyModifiers = modificateurs });
        if (texte is not null && modificateurs == KeyModifiers.None)
            cible.RaiseEvent(new TextInputEventArgs { RoutedEvent = InputElement.TextInputEvent, Text = texte });
        cible.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = touche, PhysicalKey = place, KeySymbol = texte, KeyModifiers = modificateurs });
    }

    [AvecX]
    public async Task Un_clic_et_du_texte_tapes_dans_la_fenetre_arrivent_sur_l_ecran_du_PC()
    {
        using var temoin = new TemoinX(_x.Affichage!, ServeurXvfb.Largeur, ServeurXvfb.Hauteur);
        var etat = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = await OuvrirAsync(_m);
            try
            {
                // Un clic gauche au quart de la largeur, à mi-hauteur de l'image.
                var image = Controle<Image>(fenetre, "ImageEcran");
                var point = image.TranslatePoint(new Point(image.Bounds.Width / 4, image.Bounds.Height / 2), fenetre)!.Value;
                var souris = new Pointer(4242, PointerType.Mouse, true);
                image.RaiseEvent(new PointerPressedEventArgs(image, souris, fenetre, point, 0,
                    new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, 1));
                image.RaiseEvent(new PointerReleasedEventArgs(image, souris, fenetre, point, 0,
                    new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));

                // « ok » tapé au clavier, l'image ayant le clavier.
                var cadre = Controle<Border>(fenetre, "CadreImage");
                Taper(cadre, Key.O, PhysicalKey.O, "o");
                Taper(cadre, Key.K, PhysicalKey.K, "k");
                await JusquaAsync(() => { temoin.Lire(); return temoin.Clics.Count > 0 && temoin.Texte.ToString() == "ok"; });
                return Controle<TextBlock>(fenetre, "TexteEtat").Text;
            }
            finally { await FermerAsync(fenetre); }
        });

        var (x, y, bouton) = Assert.Single(temoin.Clics);
        Assert.Equal(1, bouton);
        Assert.InRange(x, ServeurXvfb.Largeur / 4 - 2, ServeurXvfb.Largeur / 4 + 2);
        Assert.InRange(y, ServeurXvfb.Hauteur / 2 - 2, ServeurXvfb.Hauteur / 2 + 2);
        Assert.True(temoin.Texte.ToString() == "ok", $"texte reçu « {temoin.Texte} », état : {etat}");
    }

    /// <summary>Le presse-papiers de l'écran X du PC, par xclip (l'outil même du PC sous Linux).</summary>
    private string? PressePapiersPc(string? ecrire = null)
    {
        var info = new ProcessStartInfo("xclip") { RedirectStandardOutput = true, RedirectStandardInput = ecrire is not null };
        foreach (var a in new[] { "-display", _x.Affichage!, "-selection", "clipboard", ecrire is null ? "-o" : "-i" }) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        if (ecrire is not null) { p.StandardInput.Write(ecrire); p.StandardInput.Close(); }
        var sortie = ecrire is null ? p.StandardOutput.ReadToEnd() : null;
        p.WaitForExit(5000);
        return p.ExitCode == 0 ? sortie : null;
    }

    [AvecXclip]
    public async Task Le_texte_copie_d_un_cote_se_colle_de_l_autre()
    {
        PressePapiersPc("copie sur le PC");
        var (ici, etat) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = await OuvrirAsync(_m);
            try
            {
                var cadre = Controle<Border>(fenetre, "CadreImage");
                var presse = fenetre.Clipboard!;
                // Ctrl+C dans l'image : ce que le PC a copié arrive ici.
                Taper(cadre, Key.C, PhysicalKey.C, "c", KeyModifiers.Control);
                string? ici = null;
                for (var fin = DateTime.UtcNow.AddSeconds(20); (ici = await presse.TryGetTextAsync()) != "copie sur le PC" && DateTime.UtcNow < fin;)
                    await Task.Delay(100);

                // Copié ici puis Ctrl+V dans l'image : le texte part dans le presse-papiers du PC.
                await presse.SetTextAsync("copie du technicien");
                Taper(cadre, Key.V, PhysicalKey.V, "v", KeyModifiers.Control);
                await JusquaAsync(() => PressePapiersPc() == "copie du technicien");
                return (ici, Controle<TextBlock>(fenetre, "TexteEtat").Text);
            }
            finally { await FermerAsync(fenetre); }
        });
        Assert.True(ici == "copie sur le PC", $"ici « {ici} », état : {etat}");
        Assert.True(PressePapiersPc() == "copie du technicien", etat);
    }

    [AvecX]
    public async Task Un_message_de_conversation_arrive_au_PC()
    {
        var recus = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var (montres, journal) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = await OuvrirAsync(_m);
            // Ce que l'interface du PC montrerait ; posé après l'accueil, qui pose les siens dans ce processus.
            var (avant, avantDe) = (InterfaceClient.MessageTechnicien, InterfaceClient.MessageTechnicienDe);
            InterfaceClient.MessageTechnicien = recus.Enqueue;
            InterfaceClient.MessageTechnicienDe = (_, texte) => recus.Enqueue(texte);
            try
            {
                Controle<TextBox>(fenetre, "SaisieChat").Text = "bonjour du technicien";
                Cliquer(Controle<Border>(fenetre, "PanneauChat").GetLogicalDescendants().OfType<Button>().Single());
                await JusquaAsync(() => recus.Contains("bonjour du technicien"));
                return (Controle<ItemsControl>(fenetre, "ListeChat").Items.OfType<MessageChat>().Select(m => m.Texte).ToList(),
                    File.ReadAllText(_m.JournalConsole));
            }
            finally
            {
                (InterfaceClient.MessageTechnicien, InterfaceClient.MessageTechnicienDe) = (avant, avantDe);
                await FermerAsync(fenetre);
            }
        });
        Assert.True(recus.Contains("bonjour du technicien"), journal);
        Assert.Contains("Tech Chaine (VALTAVIO) : message : bonjour du technicien", journal);
        Assert.Equal(["bonjour du technicien"], montres);
    }

    [AvecX]
    public async Task Les_reponses_du_PC_arrivent_dans_l_ordre_au_technicien_avec_la_pastille()
    {
        var (montres, pastille, nombre) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = await OuvrirAsync(_m);
            try
            {
                // Ce que fait « Répondre » dans le panneau du PC aidé ; la conversation reste fermée ici.
                Aide.Repondre("première réponse");
                Aide.Repondre("seconde réponse");
                List<string> Recues() => [.. Controle<ItemsControl>(fenetre, "ListeChat").Items.OfType<MessageChat>()
                    .Where(m => !m.DeMoi).Select(m => m.Texte)];
                await JusquaAsync(() => Recues().Count >= 2);
                return (Recues(), Controle<Border>(fenetre, "PastilleChat").IsVisible, Controle<TextBlock>(fenetre, "NombreChat").Text);
            }
            finally { await FermerAsync(fenetre); }
        });
        Assert.Equal(["première réponse", "seconde réponse"], montres);
        Assert.True(pastille);
        Assert.Equal("2", nombre);
    }

    /// <summary>Clique le bouton qui construit un menu, puis l'entrée de ce titre, prise à sa création.</summary>
    internal static async Task MenuAsync(Control bouton, string titre)
    {
        MenuItem? item = null;
        using (MenuItem.HeaderProperty.Changed.AddClassHandler<MenuItem>((m, _) => { if (m.Header as string == titre) item = m; }))
        {
            bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await JusquaAsync(() => item is not null);
        }
        Assert.True(item is not null, titre);
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    [AvecX]
    public async Task Le_dessin_et_l_ecran_noir_arrivent_au_PC_et_la_fin_de_session_les_retire_et_ferme_ses_liaisons()
    {
        var recus = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var (tableau, ecranNoir) = (InterfaceClient.TableauDistant, InterfaceClient.EcranNoirDistant);
        // Ce que l'interface du PC ferait du tableau et de l'écran noir.
        InterfaceClient.TableauDistant = (action, _, _, _, texte) => { recus.Enqueue(action + " " + texte); return true; };
        InterfaceClient.EcranNoirDistant = actif => { recus.Enqueue(actif ? "ecran noir" : "ecran rendu"); return true; };
        bool fermees;
        try
        {
            fermees = await Interface.SurLeFilAsync(async () =>
            {
                var fenetre = await OuvrirAsync(_m);
                try
                {
                    // Dessin à main levée : appui en haut à gauche, glissé, relâché en bas à droite.
                    await MenuAsync(Controle<Control>(fenetre, "CaseDessin"), "À main levée");
                    var image = Controle<Image>(fenetre, "ImageEcran");
                    Point Dans(double fx, double fy) => image.TranslatePoint(new Point(image.Bounds.Width * fx, image.Bounds.Height * fy), fenetre)!.Value;
                    var souris = new Pointer(4243, PointerType.Mouse, true);
                    var appuye = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
                    image.RaiseEvent(new PointerPressedEventArgs(image, souris, fenetre, Dans(0.25, 0.25), 0, appuye, KeyModifiers.None, 1));
                    image.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, image, souris, fenetre, Dans(0.5, 0.5), 0,
                        new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.Other), KeyModifiers.None));
                    image.RaiseEvent(new PointerReleasedEventArgs(image, souris, fenetre, Dans(0.75, 0.75), 0,
                        new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
                    await JusquaAsync(() => recus.Any(r => r.StartsWith("trait ", StringComparison.Ordinal)));

                    await MenuAsync(Controle<Button>(fenetre, "BoutonPlus"), "Écran noir chez le client");
                    await JusquaAsync(() => recus.Contains("ecran noir"));
                }
                finally { await FermerAsync(fenetre); }
                // La fenêtre fermée retire le dessin et rend l'écran.
                await JusquaAsync(() => recus.Contains("effacer ") && recus.Contains("ecran rendu"));
                // Elle ne laisse au PC aucune liaison ouverte, celle de la conversation comprise, même encore tenue
                // (une liaison oubliée ne se fermerait qu'au ramasse-miettes).
                var toutes = await JusquaAsync(() => File.ReadAllLines(_m.JournalConsole) is var l
                    && l.Count(x => x.Contains(" se connecte", StringComparison.Ordinal)) == l.Count(x => x.Contains(" se deconnecte", StringComparison.Ordinal)));
                GC.KeepAlive(fenetre);
                return toutes;
            });
        }
        finally { (InterfaceClient.TableauDistant, InterfaceClient.EcranNoirDistant) = (tableau, ecranNoir); }

        Assert.Equal(["trait 0.2500,0.2500;0.5000,0.5000;0.7500,0.7500", "ecran noir"], recus.Take(2));
        Assert.Contains("effacer ", recus);
        Assert.Contains("ecran rendu", recus);
        Assert.True(fermees, File.ReadAllText(_m.JournalConsole));
    }

    [AvecX]
    public async Task Un_code_faux_montre_le_refus_du_code_et_n_ouvre_pas_de_fenetre()
    {
        var (fenetre, erreur) = await Interface.SurLeFilAsync(() => ConnecterAsync(_m, () => AssistancePonctuelle.Code == "000000" ? "111111" : "000000"));
        await Interface.SurLeFilAsync(async () => { await FermerAsync(fenetre); return 0; });
        Assert.Null(fenetre);
        Assert.Contains("code faux", erreur);
    }
}
