namespace ElneRel.Relais;

/// <summary>
/// Carnet d'entreprises + carnet de comptes.
///
/// Niveau d'accès : entreprise → dossier → PC (nom d'hôte exact).
/// </summary>
public sealed partial class Comptes
{
    /// <summary>Groupe d'accès d'un compte : entrée racine obligatoire, puis dossier/PC.</summary>
    public sealed partial record Acces
    {
        public string Entreprise { get; init; } = Entreprise;

        public string? Dossier { get; init; } = Dossier;

        public string? Pc { get; init; } = Pc;

        public bool Voir { get; init; } = Voir;

        public override string ToString()
            => (Pc != null ? Entreprise + ":" + Pc : Dossier != null ? Entreprise + "/" + Dossier : Entreprise) + (Voir ? " (voir seulement)" : "");

        // Accès couvre une machine (entreprise, pc, dossier) si l'entrée la cite.
        public bool Couvre(string entreprise, string? pc, string? dossier)
            => Meme(Entreprise, entreprise)
                && (Pc != null ? Meme(Pc, pc) : Dossier == null || Meme(Dossier, dossier));
    }

    /// <summary>Entreprise cliente de cette instance.</summary>
    public sealed record Entreprise(string Code, string Nom, bool Active, DateTime Creee,
        bool Ia = false, bool ValiderExternes = false, bool SansCodeRefuse = false, string? Logo = null, string? Telegram = null, bool? HorsCarnet = null);

    /// <summary>Vue d'un compte pour les écrans (jamais le hachage).</summary>
    public sealed record CompteVu(string Login, string Nom, string? Entreprise, bool Actif,
        bool Admin, bool Super, IReadOnlyList<Acces> Acces, int Machines, int Cles,
        string? Avatar = null, string? Invitation = null, DateTime? InvitationExpire = null,
        AgentVu? Agent = null, bool SansCode = true);

    /// <summary>Demande d'arrivée — attend arbitrage admin.</summary>
    public sealed record DemandeVue(string Email, string Nom, string? Entreprise,
        string? Message, DateTime Date);

    /// <summary>Appareil remarqué.</summary>
    public sealed partial record AppareilVu(string? Type, string? Nom, DateTime Date);
}
