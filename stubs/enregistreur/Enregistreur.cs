// Remplaçant (stubs/) : Enregistreur.cs passe par WinRT, absent de la cible net10.0 ; celui-ci
// refuse l'enregistrement avec un message, que FenetreControle annonce.
namespace ElneRel.Support;

/// <summary>
/// Enregistreur hors Windows : la vidéo de session passe par WinRT (Windows.Media, Enregistreur.cs),
/// absent ici. Le démarrage échoue avec un message clair ; l'appelant l'annonce et masque REC.
/// Ce fichier remplace Enregistreur.cs dans une construction sans cible Windows.
/// </summary>
public sealed class Enregistreur
{
    public string Fichier { get; } = "";
    public bool AvecVoix => false;
    public string? ErreurVoix => null;
    public int Largeur { get; }
    public int Hauteur { get; }
    public TimeSpan Duree => TimeSpan.Zero;
    public long Octets => 0;

    private Enregistreur() { }

    /// <summary>Même réduction que la version Windows : 4K au plus, dimensions paires.</summary>
    public static (int, int) Taille(int largeur, int hauteur)
    {
        var echelle = Math.Min(1.0, Math.Min(3840.0 / largeur, 2160.0 / hauteur));
        int paire(double v) => ((int)v / 2) * 2;
        return (paire(largeur * echelle), paire(hauteur * echelle));
    }

    public static Task<Enregistreur> DemarrerAsync(string fichier, int largeur, int hauteur, bool voix = false)
        => Task.FromException<Enregistreur>(new PlatformNotSupportedException(
            "la vidéo de session demande Windows (encodage WinRT Windows.Media)"));

    /// <summary>Sans enregistreur, aucune image n'est marquée.</summary>
    public static void Halo(byte[] pixels, int largeur, int hauteur, double fx, double fy) { }

    public void Ajouter(byte[] pixels) { }

    public Task ArreterAsync() => Task.CompletedTask;
}
