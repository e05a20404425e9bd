namespace ElneRel.Tests.Ecran;

/// <summary>
/// Les essais qui passent par l'écran X11 partagent un seul Xvfb : <see cref="ElneRel.Relais.EcranX11.Instance"/>
/// garde le premier affichage ouvert pour tout le processus, un second serveur ne serait jamais vu.
/// </summary>
[CollectionDefinition(Nom)]
public sealed class AffichageX : ICollectionFixture<ServeurXvfb>
{
    public const string Nom = "affichage X";
}
