/*
 * Declares the nested record types the Comptes class uses for accounts: a user's own profile, an
 * identity, an open session with its expiry, a renewable agent, and a disposable lock guard.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElneRel.Relais;

public sealed partial class Comptes
{
    public sealed partial record AppareilVu;

    public sealed record Moi(
        string Login, string Nom, string Entreprise, string NomEntreprise,
        bool Active, bool Admin, bool Super,
        IReadOnlyList<Acces> Acces,
        bool Ia = false, bool ValiderExternes = false, IReadOnlyList<string>? Avis = null,
        DateTime? FinLimite = null, bool SansCodeRefuse = false);

    public sealed record Identite(
        string Login, string Nom, string Entreprise,
        bool Admin, bool Super,
        IReadOnlyList<Acces>? Acces = null, string? Cle = null,
        bool Portail = false, bool Agent = false,
        string? Limite = null);

    /// <summary>
    /// An open session tied to a login and an expiry time; the flags default to false and Cle to
    /// null when omitted.
    /// </summary>
    sealed record SessionOuverte(string Login, DateTime Expire, bool Courte = false, string? Cle = null,
        bool Portail = false, bool Limite = false);

    /// <summary>
    /// Disposing this guard calls Monitor.Exit on the given object, so the disposing thread must
    /// already hold that monitor, or SynchronizationLockException is thrown.
    /// </summary>
    readonly struct VerrouComptes(object verrou) : IDisposable
    {
        public void Dispose() => Monitor.Exit(verrou);
    }

    /// <summary>Un agent renouvelable d'une entreprise : seul son condense est stocke.</summary>
    public sealed partial record Agent(string Condense, DateTime Cree, string Par,
        DateTime? Expire = null, List<string>? Adresses = null, bool Suspendu = false,
        DateTime? Utilise = null);
}
