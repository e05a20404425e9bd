namespace ElneRel.Relais;

/// <summary>
/// La connexion sans code est une option du serveur. Quand il la refuse, une réponse claire vaut mieux
/// qu'un refus brut, et l'utilisateur peut encore choisir la connexion limitée ou saisir son code.
/// Seul le refus distinct du serveur reçoit une autre formulation ; tout autre échec se rend tel quel.
/// </summary>
public static class RegleConnexion
{
    public const string TitreQuestion = "Se connecter sans code ?";

    public const string TexteQuestion =
        "Sans le code d'authentification, la session est limitée au support par ID et code et se ferme " +
        "après 8 h d'inactivité.";

    public const string BoutonLimitee = "Connexion limitée";
    public const string BoutonCode = "Saisir le code";

    /// <summary>Repli quand le serveur n'a répondu aucun libellé.</summary>
    public const string CodeRequis = "Code d'authentification requis";

    public enum Action
    {
        /// <summary>Une connexion complète part avec le code saisi — vide pour les machines de confiance.</summary>
        Complete,
        /// <summary>Sans code : proposer la connexion limitée ou la saisie du code.</summary>
        ProposerLimitee,
    }

    /// <summary>Sans code et machine inconnue, le refus est prévisible : inutile d'envoyer la demande.</summary>
    public static Action Decider(string code, bool machineDeConfiance) =>
        code.Length == 0 && !machineDeConfiance ? Action.ProposerLimitee : Action.Complete;

    /// <summary>
    /// Après la demande du code : un code vide repose la question, sinon la connexion complète part.
    /// </summary>
    public static Action ApresCodeDemande(string code) =>
        code.Length == 0 ? Action.ProposerLimitee : Action.Complete;

    /// <summary>
    /// Le message du serveur sert tel quel ; seul le refus du support sans code reçoit une
    /// formulation pour l'utilisateur.
    /// </summary>
    public static string RefusLimitee(string erreur) =>
        erreur == "le support sans code d'authentification est désactivé pour ce compte ou son" +
                  " entreprise"
            ? "Code d'authentification requis : le support sans code est coupé pour ce compte ou son " +
              "entreprise."
            : erreur;
}
