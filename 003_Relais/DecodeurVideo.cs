namespace ElneRel.Relais;

/// <summary>
/// Le décodage du flux vidéo : Media Foundation sous Windows, FFmpeg ailleurs.
/// Le décodage par Media Foundation est un composant système, et Linux
/// n'en a pas : il faut un décodeur à installer.
/// </summary>
public static class DecodeurVideo
{
    /// <summary>Le décodeur de la plateforme, `largeur` × `hauteur` tels que l'instruction les annonce.</summary>
    public static IDecodeurVideo Creer(int largeur, int hauteur, string codec = "h264") =>
        OperatingSystem.IsWindows() ? VideoH264.Decodeur(largeur, hauteur, codec) : DecodeurFfmpeg.Creer(largeur, hauteur, codec);

    /// <summary>
    /// Les codecs que cet appareil sait lire, selon le décodeur de la
    /// plateforme.
    /// </summary>
    public static IReadOnlyList<string> Decodables => OperatingSystem.IsWindows() ? VideoH264.Decodables : DecodeurFfmpeg.Decodables;

    /// <summary>Un décodeur est-il disponible ? Windows : Media Foundation (composant
    /// système) ; ailleurs : FFmpeg installé.</summary>
    public static bool Disponible => OperatingSystem.IsWindows() || DecodeurFfmpeg.Disponible;
}
