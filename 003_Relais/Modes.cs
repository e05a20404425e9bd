namespace ElneRel.Relais;

/// <summary>
/// Les deux rôles du relais : l'agent d'un PC (<c>appel</c>) et le concentrateur
/// (<c>concentrateur</c>). Utilisé par la ligne de commande, le service et l'aide du client.
/// </summary>
public sealed class Modes(Configuration config, IAffichage affichage)
{
    public Task ExecuterAsync(CancellationToken jeton)
    {
        var contexte = new Contexte(config, affichage);
        return config.Mode switch
        {
            "appel" => new ModeAppel(contexte).ExecuterAsync(jeton),
            "concentrateur" => new ModeConcentrateur(contexte).ExecuterAsync(jeton),
            _ => throw new ArgumentException($"mode inconnu : {config.Mode}"),
        };
    }
}
