namespace ElneRel.Relais;

/// <summary>
/// Levee quand la machine n'est pas (ou plus) reconnue
/// et doit passer par le code de l'application d'authentification.
/// </summary>
public sealed class CodeDemandeException : InvalidOperationException
{
    public CodeDemandeException() : base("Entrez le code de votre application d'authentification : cette machine n'est plus reconnue.") { }
}
