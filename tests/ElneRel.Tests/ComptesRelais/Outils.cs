using ElneRel.Relais;

namespace ElneRel.Tests.ComptesRelais;

/// <summary>Les essais des comptes touchent la console et l'environnement : ils passent l'un après l'autre.</summary>
[CollectionDefinition("ComptesRelais", DisableParallelization = true)]
public sealed class CollectionComptes;

/// <summary>Un dossier de données jetable, avec son fichier des comptes.</summary>
public sealed class Dossier : IDisposable
{
    public string Chemin { get; } = Directory.CreateTempSubdirectory("elnerel-comptes-").FullName;

    public string Fichier => Path.Combine(Chemin, "comptes.json");

    public void Dispose() => Directory.Delete(Chemin, true);

    /// <summary>Le code de l'application d'authentification pour ce secret, à la période courante décalée de <paramref name="decalage"/>.</summary>
    public static string Totp(string secret, int decalage = 0)
        => Comptes.Code(Comptes.DeBase32(secret), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + decalage);
}
