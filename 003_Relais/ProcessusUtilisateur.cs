namespace ElneRel.Relais;

/// <summary>Le rôle de ce processus auprès de l'utilisateur du PC.</summary>
public static class ProcessusUtilisateur
{
    /// <summary>Vrai pour l'agent lancé par le service système (ELNEREL_AGENT_SYSTEME posé).</summary>
    public static bool AgentSysteme => Environment.GetEnvironmentVariable("ELNEREL_AGENT_SYSTEME") is not null;
}
