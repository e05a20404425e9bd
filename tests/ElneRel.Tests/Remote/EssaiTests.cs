using ElneRel.Tests.Chaine;
using ElneRel.Tests.Ecran;

namespace ElneRel.Tests.Remote;

/// <summary>
/// <c>ElneRel-Remote --essai &lt;code&gt;</c> par le point d'entrée de l'application, face au PC du <see cref="Montage"/>
/// (vrai concentrateur, vraie console du PC) : l'écran du PC est le Xvfb partagé de <see cref="AffichageX"/>.
/// </summary>
[Collection(AffichageX.Nom)]
public sealed class EssaiTests : IClassFixture<Montage>
{
    readonly ServeurXvfb _x;
    readonly Montage _m;

    public EssaiTests(ServeurXvfb x, Montage montage)
    {
        _x = x;
        _m = montage;
        _m.Preparer();
    }

    [AvecX]
    public async Task L_essai_tire_des_images_du_pc_par_le_concentrateur_les_decode_et_imprime_son_resultat()
    {
        await _m.SessionAsync();
        _x.Peindre(0x3366CC);

        var (code, sortie, erreur) = await Console2.CapturerAsync(() => Task.Run(
            () => ElneRel.Remote.Program.Main(["--essai", Montage.Pc])));

        Assert.True(code == 0, sortie + erreur);
        Assert.Contains("technicien : Tech Chaine", sortie);
        Assert.Matches(@"liaison chiffree vers pc-chaine : \d+ ms", sortie);
        // Cinq images d'écran, chacune aux dimensions du Xvfb et toutes ses tuiles décodées ; la première porte
        // tout l'écran, les suivantes seulement ce qui a changé.
        for (var numero = 1; numero <= 5; numero++)
            Assert.Matches($@"image {numero} : ecran {ServeurXvfb.Largeur}x{ServeurXvfb.Hauteur}, image \d+x\d+, "
                + (numero == 1 ? @"([1-9]\d*)" : @"(\d+)") + @" tuiles \(\1 decodees\)", sortie);
        Assert.Contains("souris : deplacee au centre", sortie);
        Assert.DoesNotContain("ERREUR", sortie);
    }
}
