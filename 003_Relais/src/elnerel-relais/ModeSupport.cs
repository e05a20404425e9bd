namespace ElneRel.Relais;

/// <summary>
/// Le poste du support : son dossier de données et ses réglages (<c>support.json</c>).
/// </summary>
public static class ModeSupport
{
    /// <summary>Dossier des données de ce poste (traces, réglages, préférences).</summary>
    public static string DossierDonnees { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElneRel");

    /// <summary>Réglages du support : adresse du relais et empreinte de sa clé.</summary>
    public static string FichierReglages => Path.Combine(DossierDonnees, "support.json");

    /// <summary>Les réglages posés à côté de l'exécutable (poste technicien), null sans eux.</summary>
    public static string? ReglagesAcoteDeLExecutable()
    {
        var dossier = Path.GetDirectoryName(Environment.ProcessPath);
        var fichier = dossier is null ? null : Path.Combine(dossier, "support.json");
        return fichier is not null && File.Exists(fichier) ? fichier : null;
    }
}
