#pragma warning disable CA1416 // ChoixCodeur est marqué Windows, mais ses règles sont pures.
using System.Runtime.InteropServices;
using ElneRel.Relais;

namespace ElneRel.Tests.Ecran;

/// <summary>Les règles pures de la vue partielle, des aides vidéo, du choix du codeur et des pannes de carte.</summary>
public class ReglesVideoTests
{
    [Fact]
    public void LaVueEstBorneeALEcranEtNulleQuandElleNeSertARien()
    {
        Assert.Null(VueEcran.Borner(null, 320, 200));
        Assert.Null(VueEcran.Borner(new ZoneVue(0, 0, 0, 10), 320, 200));
        Assert.Null(VueEcran.Borner(new ZoneVue(0, 0, 320, 200), 320, 200));
        Assert.Null(VueEcran.Borner(new ZoneVue(-5, -5, 400, 300), 320, 200));
        Assert.Equal(new ZoneVue(0, 0, 40, 20), VueEcran.Borner(new ZoneVue(-10, -30, 50, 50), 320, 200));
        Assert.Equal(new ZoneVue(300, 150, 20, 50), VueEcran.Borner(new ZoneVue(300, 150, 100, 100), 320, 200));
        Assert.Equal(new ZoneVue(319, 199, 1, 1), VueEcran.Borner(new ZoneVue(900, 900, 10, 10), 320, 200));
    }

    [Fact]
    public void LeCurseurDeLaVueRevientEnFractionDeLEcran()
    {
        var vue = new ZoneVue(100, 50, 100, 100);
        Assert.Equal((0.375, 0.5), VueEcran.VersEcran((0.5, 0.5), vue, 400, 200));
        Assert.Equal((-1.0, -1.0), VueEcran.VersEcran((-1, -1), vue, 400, 200));
        Assert.Equal((0.2, 0.3), VueEcran.VersEcran((0.2, 0.3), null, 400, 200));
    }

    [Fact]
    public void LeDefilementResteDansLEtendueEtLesBoutonsSeTaisentAuBout()
    {
        Assert.Equal(0.5, VueEcran.Fraction(100, 300, 800, 400));
        Assert.Equal(1, VueEcran.Fraction(700, 300, 800, 400));
        Assert.Equal(0, VueEcran.Fraction(5, 0, 0, 400));
        Assert.Equal(400, VueEcran.Avancer(390, 1000, 0.1, 800, 400));
        Assert.Equal(0, VueEcran.Avancer(10, -1000, 0.1, 800, 400));
        Assert.Equal(0, VueEcran.Avancer(10, 100, 1, 300, 400));   // rien à défiler
        Assert.Equal((0.0, 400.0), (VueEcran.Bout(-1, 800, 400), VueEcran.Bout(1, 800, 400)));
        Assert.Equal(100.5, VueEcran.AuPixel(100.4, 2));
        Assert.False(VueEcran.BoutonUtile(1, false, 0, 800, 400));
        Assert.False(VueEcran.BoutonUtile(1, true, 0, 400, 400));
        Assert.True(VueEcran.BoutonUtile(1, true, 0, 800, 400));
        Assert.False(VueEcran.BoutonUtile(1, true, 400, 800, 400));
        Assert.False(VueEcran.BoutonUtile(-1, true, 0, 800, 400));
        Assert.True(VueEcran.BoutonUtile(-1, true, 400, 800, 400));
    }

    [Fact]
    public void LesPixelsDuCadreTombentDansLImageEtLeBordSeMesure()
    {
        Assert.Equal(0, VueEcran.DansImage(0, 100, 200));
        Assert.Equal(50, VueEcran.DansImage(100, 100, 200));
        Assert.Equal(99, VueEcran.DansImage(250, 100, 200));
        Assert.Equal(0, VueEcran.DansImage(5, 100, 0));
        Assert.Equal(0, VueEcran.PartBord(200, 400));
        Assert.Equal(-1, VueEcran.PartBord(0, 400));
        Assert.Equal(1, VueEcran.PartBord(400, 400));
        Assert.InRange(VueEcran.PartBord(380, 400), 0.01, 0.99);
        var actuelle = new ZoneVue(10, 10, 100, 100);
        Assert.Same(actuelle, VueEcran.Suivre(actuelle, new ZoneVue(10, 10, 100, 100), 320, 200));
        Assert.Equal(new ZoneVue(20, 10, 100, 100), VueEcran.Suivre(actuelle, new ZoneVue(20, 10, 100, 100), 320, 200));
        Assert.Null(VueEcran.Suivre(actuelle, new ZoneVue(0, 0, 321, 201), 320, 200));
    }

    [Fact]
    public void LesDimensionsCodeesEtLeChoixDuCodecSuiventLesRegles()
    {
        Assert.Equal((16, 16, 32), (VideoH264.Aligner(1), VideoH264.Aligner(16), VideoH264.Aligner(17)));
        Assert.Equal(208, VideoH264.Hauteur444(100));
        HashSet<string> aucune = [], hevcEnPanne = ["hevc"];
        Assert.Equal("hevc", VideoH264.Choisir("hevc,av1", aucune, _ => true));
        Assert.Equal("av1", VideoH264.Choisir("hevc, av1", hevcEnPanne, _ => true));
        Assert.Equal("av1", VideoH264.Choisir("hevc,av1", aucune, c => c == "av1"));
        Assert.Equal("h264", VideoH264.Choisir(null, aucune, _ => true));
        Assert.Equal("h264", VideoH264.Choisir("vp9,h264", aucune, _ => true));
        Assert.True(VideoH264.EstVideo("h264") && VideoH264.EstVideo("av1"));
        Assert.False(VideoH264.EstVideo("png") || VideoH264.EstVideo(""));
        Assert.Equal(("H.264", "HEVC", "AV1"), (VideoH264.Nom("h264"), VideoH264.Nom("hevc"), VideoH264.Nom("av1")));
        Assert.True(VideoH264.Codable("h264"));
    }

    private static byte[] Convertir(byte[] bgra, int l, int h, bool couleurs444, int lc, int hc)
    {
        var nv12 = new byte[lc * hc * 3 / 2];
        var epingle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            if (couleurs444) VideoH264.BgraVers444(epingle.AddrOfPinnedObject(), l * 4, l, h, nv12, lc, hc);
            else VideoH264.BgraVersNv12(epingle.AddrOfPinnedObject(), l * 4, l, h, nv12, lc, hc);
        }
        finally { epingle.Free(); }
        return nv12;
    }

    [Fact]
    public void LesCouleursPassentEnNv12Et444SelonBt601PlageLimitee()
    {
        // Deux pixels : rouge puis blanc, sur une ligne ; le reste de l'image codée reste noir.
        byte[] bgra = [0, 0, 255, 255, 255, 255, 255, 255];
        var nv12 = Convertir(bgra, 2, 1, false, 16, 16);
        Assert.Equal(new byte[] { 82, 235, 16 }, nv12[..3]);
        Assert.Equal(16, nv12[16 * 15]);
        // Chrominance du carré 2×2 (ligne répétée) : la moyenne rouge/blanc.
        Assert.Equal(new byte[] { 109, 184, 128, 128 }, nv12.AsSpan(256, 4).ToArray());

        var plein = Convertir(bgra, 2, 1, true, 16, VideoH264.Hauteur444(1));
        Assert.Equal(new byte[] { 82, 235 }, plein[..2]);
        Assert.Equal(new byte[] { 90, 128 }, plein.AsSpan(16, 2).ToArray());     // bleu : ligne h du plan Y
        Assert.Equal(new byte[] { 240, 128 }, plein.AsSpan(256, 2).ToArray());   // rouge : plan de chrominance
    }

    [Fact]
    public void LaReductionMoyenneLesPixelsCouverts()
    {
        byte[] source = [0, 0, 0, 0, 200, 100, 50, 255, 10, 10, 10, 10, 30, 30, 30, 30];
        var dest = new byte[8];
        var epingle = GCHandle.Alloc(source, GCHandleType.Pinned);
        try { VideoH264.Reduire(epingle.AddrOfPinnedObject(), 16, 4, 1, dest, 2, 1); }
        finally { epingle.Free(); }
        Assert.Equal(new byte[] { 100, 50, 25, 127, 20, 20, 20, 20 }, dest);
    }

    private sealed class Carte
    {
        public bool Bloquee;
        public readonly List<long> Notees = [];
    }

    private static (ChoixCodeur Choix, Carte Carte) Choix(params string[] codables)
    {
        var carte = new Carte();
        return (new ChoixCodeur(c => c == "h264" || codables.Contains(c), _ => carte.Bloquee, carte.Notees.Add), carte);
    }

    [Fact]
    public void LeCodecEconomeNeVientQuAFaibleDebitEtNeBasculePasEnRafale()
    {
        var (choix, _) = Choix("hevc");
        Assert.Equal("h264", choix.Codec("av1", false, () => 0.1, null, 0));        // av1 non codable ici
        Assert.Equal("hevc", choix.Codec("hevc", true, () => 9, "h264", 0));       // imposé : la mesure ne compte pas
        Assert.Equal("hevc", choix.Codec("hevc", false, () => 1.0, null, 0));
        Assert.Equal("h264", choix.Codec("hevc", false, () => 3.0, null, 0));
        Assert.Equal("hevc", choix.Codec("hevc", false, () => 1.8, "hevc", 0));    // zone morte : on garde
        Assert.Equal("h264", choix.Codec("hevc", false, () => 1.8, "h264", 0));
        // Un changement de codec vient d'avoir lieu : pas de retour avant 3 s.
        choix.Ouvrir("hevc", false, "h264", 10_000);
        Assert.Equal("hevc", choix.Codec("hevc", false, () => 3.0, "hevc", 12_000));
        Assert.Equal("h264", choix.Codec("hevc", false, () => 3.0, "hevc", 13_000));
        choix.CodecRefuse("hevc");
        Assert.Equal("h264", choix.Codec("hevc", false, () => 0.1, "h264", 20_000));
    }

    [Fact]
    public void SansCarteLesEconomesAttendentEtLaCarteRefuseeDitPourquoi()
    {
        var (choix, carte) = Choix("hevc", "av1");
        Assert.Equal((ChoixCodeur.Ouverture.Ouvrir, true, (string?)null), choix.Ouvrir("hevc", true, null, 0));
        carte.Bloquee = true;
        Assert.Equal((ChoixCodeur.Ouverture.Attendre, false, (string?)null), choix.Ouvrir("hevc", true, null, 0));
        Assert.Superset(new HashSet<string> { "hevc", "av1" }, choix.EnPanne.ToHashSet());
        Assert.Equal(ChoixCodeur.Ouverture.SansCarte, choix.Ouvrir("h264", true, null, 0).Item1);
        Assert.Contains("3 pannes", choix.Ouvrir("h264", true, null, 0).Item3);
        Assert.Equal((ChoixCodeur.Ouverture.Ouvrir, false, (string?)null), choix.Ouvrir("h264", false, null, 0));

        Assert.Equal(ChoixCodeur.Panne.VersH264, ChoixCodeur.Classer("av1", true, true));
        Assert.Equal(ChoixCodeur.Panne.VersMemoire, ChoixCodeur.Classer("h264", true, true));
        Assert.Equal(ChoixCodeur.Panne.VersLogiciel, ChoixCodeur.Classer("h264", false, true));
        Assert.Null(ChoixCodeur.Classer("h264", false, false));

        var (autre, carte2) = Choix();
        autre.Caler(ChoixCodeur.Panne.VersLogiciel, "h264", "pilote perdu, code 7", 42);
        Assert.Equal("pilote perdu  code 7", autre.PanneMateriel);
        Assert.Equal([42L], carte2.Notees);
        Assert.Contains("pilote perdu", autre.Ouvrir("h264", true, null, 50).Item3);
    }

    [Fact]
    public void UneCarteLenteEstNoteeUneFoisEtEcarteLesEconomes()
    {
        var (choix, _) = Choix("hevc");
        choix.Mesurer(false, "h264", 500);      // logiciel : pas mesuré
        choix.Mesurer(true, "hevc", 500);       // économe : pas mesuré
        Assert.Null(choix.PanneMateriel);
        choix.Mesurer(true, "h264", 120);
        Assert.Contains("120 ms", choix.PanneMateriel);
        Assert.Contains("120 ms", choix.LenteurAAppliquer());
        Assert.Null(choix.LenteurAAppliquer());
        Assert.Contains("hevc", choix.EnPanne);
    }

    [Fact]
    public void LaLenteurDeLaCarteSeJugeSurLaPremiereImageEtLaMediane()
    {
        Assert.Null(PannesCarte.Lenteur([]));
        Assert.Contains("91 ms pour l'image-cle", PannesCarte.Lenteur([91]));
        Assert.Null(PannesCarte.Lenteur([90, 100, 100]));   // pas assez de mesures
        Assert.Null(PannesCarte.Lenteur([90, 5, 5, 5, 5, 30, 30, 99, 99, 99, 99]));
        Assert.Contains("31 ms par image", PannesCarte.Lenteur([10, 5, 5, 5, 5, 31, 31, 99, 99, 99, 99, 0, 0]));
    }

    [Fact]
    public void TroisPannesEnUneHeureBloquentLaCarteJusquAUneHeureApresLaDerniere()
    {
        PannesCarte.Oublier();
        const long Heure = 3_600_000, T = 10 * Heure;
        PannesCarte.Noter(T);
        PannesCarte.Noter(T + 1000);
        Assert.False(PannesCarte.Bloquee(T + 2000));
        PannesCarte.Noter(T + 2000);
        Assert.True(PannesCarte.Bloquee(T + 2000 + Heure));
        Assert.False(PannesCarte.Bloquee(T + 2001 + Heure));
        // Une panne bien plus tard repart d'un souvenir neuf.
        PannesCarte.Noter(T + 3 * Heure);
        Assert.False(PannesCarte.Bloquee(T + 3 * Heure));
        PannesCarte.Oublier();
    }

    [Fact]
    public void LesRaccourcisNeSontDetournesQueFenetreActiveAvecLeControle()
    {
        Assert.Equal(EtatRaccourcis.Inactif, RegleRaccourcis.Etat(false, true, false, false, true, false));
        Assert.Equal(EtatRaccourcis.Inactif, RegleRaccourcis.Etat(true, true, true, false, true, false));
        Assert.Equal(EtatRaccourcis.RendreSeulement, RegleRaccourcis.Etat(true, true, false, false, true, true));
        Assert.Equal(EtatRaccourcis.RendreSeulement, RegleRaccourcis.Etat(true, true, false, false, false, false));
        Assert.Equal(EtatRaccourcis.Detourner, RegleRaccourcis.Etat(true, true, false, false, true, false));

        var touches = new DetournementTouches();
        Assert.Equal(DecisionTouche.Laisser, touches.Touche(DetournementTouches.VkAltG, false, EtatRaccourcis.Detourner, 0));
        Assert.Equal(DecisionTouche.Envoyer, touches.Touche(DetournementTouches.VkTab, false, EtatRaccourcis.Detourner, 1));
        Assert.Equal(DecisionTouche.Envoyer, touches.Touche(DetournementTouches.VkTab, false, EtatRaccourcis.Detourner, 2));
        Assert.Equal([(DetournementTouches.VkAltG, 0, false)], touches.Modificateurs());
        Assert.Equal(DecisionTouche.Envoyer, touches.Touche(DetournementTouches.VkTab, true, EtatRaccourcis.Detourner, 3));
        Assert.Equal(DecisionTouche.LaisserEtRelacher, touches.Touche(DetournementTouches.VkAltG, true, EtatRaccourcis.Detourner, 4));
        Assert.Equal(DecisionTouche.Laisser, touches.Touche(0x41, false, EtatRaccourcis.Detourner, 5));

        Assert.Equal(DecisionTouche.Laisser, touches.Touche(DetournementTouches.VkCtrlG, false, EtatRaccourcis.RendreSeulement, 6));
        Assert.Equal(DecisionTouche.Laisser, touches.Touche(DetournementTouches.VkAltG, false, EtatRaccourcis.RendreSeulement, 7));
        Assert.Equal(DecisionTouche.Rendre, touches.Touche(DetournementTouches.VkOrigine, false, EtatRaccourcis.RendreSeulement, 8));
        Assert.Empty(touches.Perimer(8 + DetournementTouches.DelaiPerime - 1));
        Assert.Equal(DecisionTouche.Envoyer, touches.Touche(DetournementTouches.VkImpr, false, EtatRaccourcis.Detourner, 9));
        Assert.Equal([DetournementTouches.VkImpr], touches.Perimer(9 + DetournementTouches.DelaiPerime));
    }
}
