namespace ElneRel.Relais;

/// <summary>La réponse de la personne à une demande d'accord.</summary>
public enum ChoixAccord
{
    Accepter,
    Refuser,
    PasMaintenant,
    SansReponse,
    /// <summary>Personne n'a pu répondre (pas d'interface, erreur).</summary>
    Refus,
    AccordTemporaire,
}
