using System.Reflection;

namespace ElneRel.Relais;

/// <summary>
/// Version de cet exécutable, tirée de la version informative de l'assemblage :
/// <c>numero+date de compilation</c> (<c>dd/MM/yy HH:mm</c>).
/// </summary>
public static class Identite
{
    private static readonly string Informelle = typeof(Identite).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>Numéro de version, sans la date.</summary>
    public static string Numero => Informelle.Split('+')[0];

    /// <summary>Date de compilation (<c>dd/MM/yy HH:mm</c>), vide pour un build de développement.</summary>
    public static string Compilation => Informelle.Contains('+') ? Informelle[(Informelle.IndexOf('+') + 1)..] : "";

    /// <summary>Version lisible : « 1.4.2 du 03/11/26 ».</summary>
    public static string Libelle => Compilation.Length > 0 ? $"{Numero} du {DateSeule(Compilation)}" : Numero;

    /// <summary>Ligne d'accueil de la console.</summary>
    public static string Enseigne => "ElneRel Relais " + Libelle;

    /// <summary>La date d'une compilation <c>dd/MM/yy HH:mm</c>, sans l'heure.</summary>
    public static string DateSeule(string compilation) => compilation.Split(' ')[0];
}
