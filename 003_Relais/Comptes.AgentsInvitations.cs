/*
 * Declares immutable records for agents and their displayed views, agent tokens, account requests
 * and invitations, and gives the Agent record a nullable Utilise timestamp. InvitationVue derives
 * a flag from comparing the inviter's company with the invitee's.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElneRel.Relais;

public sealed partial class Comptes
{
    public sealed partial record Agent
    {
        /// <summary>
        /// The initializer reads the record's positional Utilise parameter, so construction sets it
        /// and a with-expression can still replace it.
        /// </summary>
        public DateTime? Utilise { get; init; } = Utilise;
    }

    public sealed record AgentVu(DateTime Cree, string Par, DateTime? Expire,
        IReadOnlyList<string> Adresses, bool Suspendu, DateTime? Utilise);

    public sealed record JetonAgent(string Login, string Nom, string Jeton);

    public sealed record DemandeCompte(string Email, string Nom, string Entreprise, string Message,
        string Sel, string Condense, string SecretTotp, DateTime Date);

    public sealed record Invitation(string Condense, DateTime Expire, DateTime Envoyee, string Par,
        string? ParEntreprise = null);

    public sealed partial record InvitationVue(string Email, string Nom, string Entreprise,
        string NomEntreprise, DateTime Expire, string Par, string? Jeton = null,
        string? ParEntreprise = null)
    {
        /// <summary>
        /// Case-insensitive: "Acme" against "ACME" gives true, and a null ParEntreprise always
        /// gives false.
        /// </summary>
        public bool ParDeLaMaison =>
            ParEntreprise is not null && ParEntreprise.Equals(Entreprise, StringComparison.OrdinalIgnoreCase);
    }
}
