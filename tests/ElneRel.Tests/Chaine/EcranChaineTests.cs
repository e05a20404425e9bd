using ElneRel.Relais;
using ElneRel.Tests.Ecran;

namespace ElneRel.Tests.Chaine;

/// <summary>
/// Le mot <c>ecran</c> de la console à travers la chaîne du <see cref="Montage"/> : l'écran du PC est le Xvfb
/// partagé de la collection <see cref="AffichageX"/> (la console du PC tourne dans ce processus).
/// </summary>
[Collection(AffichageX.Nom)]
public sealed class EcranChaine : IClassFixture<Montage>
{
    readonly ServeurXvfb _x;
    readonly Montage _m;

    public EcranChaine(ServeurXvfb x, Montage montage)
    {
        _x = x;
        _m = montage;
        _m.Preparer();
    }

    [AvecX]
    public async Task EcranEcritLePngDeLEcranDuPcEtLaTraceMontreLEchange()
    {
        await _m.SessionAsync();
        _x.Peindre(0x3366CC);
        _x.Remplir(0, 0, 40, 30, 0xFF0000);
        var fichier = Path.Combine(_m.Dossier, "captures", "pc.png");

        var (code, sortie, erreur) = await Console2.CapturerAsync(() => Task.FromResult(
            Programme.Main(["ecran", "--client", Montage.Pc, "--sortie", fichier])));
        Assert.True(code == 0, erreur);
        Assert.Contains($"ecran entier : image {ServeurXvfb.Largeur}x{ServeurXvfb.Hauteur}", sortie);
        Assert.Contains($"capture {new FileInfo(fichier).Length:n0} octets -> {fichier}", sortie);

        var image = ImagePng.Lire(File.ReadAllBytes(fichier), 4096);
        Assert.NotNull(image);
        var (l, h, rgba) = image.Value;
        Assert.Equal((ServeurXvfb.Largeur, ServeurXvfb.Hauteur), (l, h));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, rgba.AsSpan((10 * l + 10) * 4, 4).ToArray());
        Assert.Equal(new byte[] { 0x33, 0x66, 0xCC, 255 }, rgba.AsSpan((180 * l + 300) * 4, 4).ToArray());

        var (codeTrace, trace, erreurTrace) = await Console2.CapturerAsync(() => TraceSupport.AfficherAsync(["trace"], _m.Arret.Token));
        Assert.True(codeTrace == 0, erreurTrace);
        Assert.Contains($"{Montage.Pc}  >> ecran", trace);
        Assert.Contains($"ecran {ServeurXvfb.Largeur}x{ServeurXvfb.Hauteur}", trace);
    }
}
