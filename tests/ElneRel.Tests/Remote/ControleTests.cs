using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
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

    private static void Cliquer(Button bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static async Task<bool> JusquaAsync(Func<bool> condition)
    {
        for (var fin = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < fin; await Task.Delay(100))
            if (condition()) return true;
        return condition();
    }

    private static T Controle<T>(Window fenetre, string nom) where T : Control => fenetre.FindControl<T>(nom)!;

    /// <summary>Les fenêtres de contrôle ouvertes, par PC (le champ privé de la fenêtre).</summary>
    private static Dictionary<string, FenetreControle> Ouvertes => (Dictionary<string, FenetreControle>)typeof(FenetreControle)
        .GetField("Ouvertes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;

    /// <summary>L'accueil : ID et code saisis, « Se connecter » ; rend la fenêtre de contrôle ouverte (ou null) et
    /// l'erreur affichée par l'accueil. Le code se lit une fois l'accueil créé : l'agent d'aide qu'il lance dans
    /// ce processus tire un nouveau code au PC du montage (le même <see cref="AssistancePonctuelle"/>).</summary>
    private async Task<(FenetreControle? Fenetre, string? Erreur)> ConnecterAsync(Func<string> code)
    {
        await _m.SessionAsync();
        var accueil = new FenetreAccueil();
        accueil.Show();
        await Interface.Attendre();
        var erreur = Controle<TextBlock>(accueil, "ErreurControle");
        Controle<TextBox>(accueil, "SaisieId").Text = AssistancePonctuelle.Lisible(_m.IdPc);
        Controle<TextBox>(accueil, "SaisieCode").Text = code();
        Cliquer(Controle<Button>(accueil, "BoutonControler"));
        await JusquaAsync(() => Ouvertes.ContainsKey(_m.IdPc) || erreur.Text is { Length: > 0 });
        var texte = erreur.Text;
        accueil.Close();
        return (Ouvertes.GetValueOrDefault(_m.IdPc), texte);
    }

    /// <summary>Attend la première image du PC dans la vue ; rend ses pixels (BGRA).</summary>
    private static async Task<(int L, int H, byte[] Bgra)?> ImageAsync(FenetreControle fenetre, Func<byte[], int, bool>? voulue = null)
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

    private static async Task FermerAsync(FenetreControle? fenetre)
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
                var (fenetre, erreur) = await ConnecterAsync(() => AssistancePonctuelle.Code!);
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

    [AvecX]
    public async Task Un_code_faux_montre_le_refus_du_code_et_n_ouvre_pas_de_fenetre()
    {
        var (fenetre, erreur) = await Interface.SurLeFilAsync(() => ConnecterAsync(() => AssistancePonctuelle.Code == "000000" ? "111111" : "000000"));
        await Interface.SurLeFilAsync(async () => { await FermerAsync(fenetre); return 0; });
        Assert.Null(fenetre);
        Assert.Contains("code faux", erreur);
    }
}
