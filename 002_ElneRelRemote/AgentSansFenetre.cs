using ElneRel.Relais;
namespace ElneRel.Remote;

/// <summary>L'agent d'aide sans fenêtre : les activités passent à l'interface de l'agent, puis on attend sans fin.</summary>
internal static class AgentSansFenetre
{
    public static int Executer(string[] ligne)
    {
        LanceurInterface.Possible = true;
        Aide.Action += texte => AgentInterface.Courant?.Activite(texte);
        Aide.Demarrer(ligne);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
