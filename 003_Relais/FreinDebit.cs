namespace ElneRel.Relais;

/// <summary>Le frein d'un téléchargement en arrière-plan : des morceaux d'environ un dixième de seconde au débit
/// permis, et la pause qui ramène le débit moyen sous la limite (octets par seconde).</summary>
public sealed class FreinDebit
{
    public const int MorceauMin = 4 * 1024;

    private double? _limite;
    private double _depart;
    private long _octets;

    /// <summary>La taille du prochain morceau à lire, bornée par le tampon.</summary>
    public static int Morceau(double? limite, int tampon)
        => limite is > 0 and var l ? (int)Math.Clamp(l / 10, MorceauMin, tampon) : tampon;

    /// <summary>La pause après <paramref name="octets"/> lus, à <paramref name="secondes"/> depuis le début ;
    /// sans limite (ou quand elle change), le compte repart de cet instant.</summary>
    public TimeSpan Apres(long octets, double? limite, double secondes)
    {
        if (limite is not > 0 || limite != _limite)
        {
            _limite = limite;
            _depart = secondes;
            _octets = 0;
            return TimeSpan.Zero;
        }
        _octets += octets;
        var avance = _octets / limite.Value - (secondes - _depart);
        return avance > 0 ? TimeSpan.FromSeconds(avance) : TimeSpan.Zero;
    }
}
