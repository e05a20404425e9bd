namespace ElneRel.Relais;

/// <summary>La voie vers le serveur retenue d'une session à l'autre : reprise pendant une journée.</summary>
public static class MemoireVoie
{
    public static readonly TimeSpan Duree = TimeSpan.FromDays(1);

    private static string Fichier => Path.Combine(ModeSupport.DossierDonnees, "voie.txt");

    /// <summary>Reprend la voie notée si elle a moins d'un jour.</summary>
    public static void Charger(DateTime maintenant)
    {
        try
        {
            if (!File.Exists(Fichier) || maintenant - File.GetLastWriteTimeUtc(Fichier) > Duree) return;
            if (Enum.TryParse<Tunnel.Voies>(File.ReadAllText(Fichier).Trim(), out var voie)) Tunnel.Voie = voie;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Note la voie qui a mené au serveur.</summary>
    public static void Noter(Tunnel.Voies voie)
    {
        try
        {
            Directory.CreateDirectory(ModeSupport.DossierDonnees);
            File.WriteAllText(Fichier, voie.ToString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
