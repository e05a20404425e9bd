using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>Les règles pures de la fenêtre de contrôle : cadence, rampe du bord, copie automatique.</summary>
public sealed class ReglesControle
{
    [Fact]
    public void LaCadenceLaissePasserLePremierPuisUnParIntervalle()
    {
        var cadence = new Cadence(100);
        Assert.True(cadence.Permis(1000));
        Assert.False(cadence.Permis(1099));
        Assert.True(cadence.Permis(1100));
        Assert.False(cadence.Permis(1150));
    }

    [Fact]
    public void LaRampeDuBordMonteAvecLeTempsSuitLeSensEtRepartHorsDuBord()
    {
        var rampe = new RampeBord();
        Assert.Equal(0, rampe.Vitesse(500, 1000, 0.1, 1));
        var debut = rampe.Vitesse(999, 1000, 0.1, 1);
        var ensuite = rampe.Vitesse(999, 1000, 0.5, 1);
        Assert.True(debut > 0 && ensuite > debut);
        Assert.True(rampe.Vitesse(999, 1000, 0.5, 2) < ensuite); // même vitesse à l'écran, moitié moins de pixels de vue
        Assert.True(rampe.Vitesse(1, 1000, 0.1, 1) < 0);
        rampe.Remettre();
        Assert.Equal(debut, rampe.Vitesse(999, 1000, 0.1, 1));
    }

    [Fact]
    public void UnTexteCopieNePartQuUneFoisEtPasTropLong()
    {
        var synchro = new SynchroPressePapiers();
        Assert.True(synchro.AChange(7));
        Assert.False(synchro.AChange(7));
        Assert.True(synchro.AChange(8));
        synchro.Activation();
        Assert.True(synchro.AChange(8));
        Assert.True(synchro.AChange(null));

        Assert.Equal(SynchroPressePapiers.Decision.Rien, synchro.Decider(null));
        Assert.Equal(SynchroPressePapiers.Decision.Envoyer, synchro.Decider("a"));
        synchro.NoterPartage("a");
        Assert.Equal(SynchroPressePapiers.Decision.Rien, synchro.Decider("a"));

        // Reçu du PC distant : il ne repart pas.
        synchro.NoterPartage("distant");
        Assert.Equal(SynchroPressePapiers.Decision.Rien, synchro.Decider("distant"));

        // Refusé : ne repart pas seul ; échoué : repart, et le presse-papiers est relu.
        Assert.Equal(SynchroPressePapiers.Decision.Envoyer, synchro.Decider("b"));
        synchro.NoterRefus();
        Assert.Equal(SynchroPressePapiers.Decision.Rien, synchro.Decider("b"));
        Assert.Equal(SynchroPressePapiers.Decision.Envoyer, synchro.Decider("c"));
        synchro.AChange(9);
        Assert.False(synchro.AChange(9));
        synchro.NoterEchec();
        Assert.True(synchro.AChange(9));
        Assert.Equal(SynchroPressePapiers.Decision.Envoyer, synchro.Decider("c"));

        // Trop long : annoncé une fois.
        var long_ = new string('x', SynchroPressePapiers.LongueurMax + 1);
        Assert.Equal(SynchroPressePapiers.Decision.TropLong, synchro.Decider(long_));
        Assert.Equal(SynchroPressePapiers.Decision.Rien, synchro.Decider(long_));

        // Oublié (nouvelle liaison) : le texte déjà partagé peut repartir.
        synchro.Oublier();
        Assert.Equal(SynchroPressePapiers.Decision.Envoyer, synchro.Decider("a"));
    }
}
