using System.Runtime.InteropServices;
using System.Text;

namespace ElneRel.Tests.Remote;

/// <summary>
/// Une fenêtre témoin sur l'écran X du PC (le Xvfb partagé) : elle couvre l'écran, prend le clavier et note les
/// clics (position) et les caractères des touches qu'elle reçoit.
/// </summary>
internal sealed class TemoinX : IDisposable
{
    private const long KeyPressMask = 1, ButtonPressMask = 4;
    private const int KeyPress = 2, ButtonPress = 4;
    private readonly nint _d, _fenetre;
    private readonly nint _evenement = Marshal.AllocHGlobal(192);

    public readonly List<(int X, int Y, int Bouton)> Clics = [];
    public readonly StringBuilder Texte = new();

    public TemoinX(string affichage, int largeur, int hauteur)
    {
        _d = XOpenDisplay(affichage);
        if (_d == 0) throw new InvalidOperationException("écran X du PC injoignable : " + affichage);
        var racine = XDefaultRootWindow(_d);
        _fenetre = XCreateSimpleWindow(_d, racine, 0, 0, (uint)largeur, (uint)hauteur, 0, 0, 0xFFFFFF);
        XSelectInput(_d, _fenetre, KeyPressMask | ButtonPressMask);
        XMapRaised(_d, _fenetre);
        XSync(_d, 0);
        XSetInputFocus(_d, _fenetre, 1, 0);
        XSync(_d, 0);
    }

    /// <summary>Lit les événements arrivés depuis le dernier appel.</summary>
    public void Lire()
    {
        while (XPending(_d) > 0)
        {
            XNextEvent(_d, _evenement);
            var type = Marshal.ReadInt32(_evenement);
            if (type == ButtonPress)
                Clics.Add((Marshal.ReadInt32(_evenement, 64), Marshal.ReadInt32(_evenement, 68), Marshal.ReadInt32(_evenement, 84)));
            else if (type == KeyPress)
            {
                var tampon = new byte[16];
                var n = XLookupString(_evenement, tampon, tampon.Length, out _, 0);
                if (n > 0) Texte.Append(Encoding.Latin1.GetString(tampon, 0, n));
            }
        }
    }

    public void Dispose()
    {
        XDestroyWindow(_d, _fenetre);
        XCloseDisplay(_d);
        Marshal.FreeHGlobal(_evenement);
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? nom);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint d);
    [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint d);
    [DllImport("libX11.so.6")] private static extern nint XCreateSimpleWindow(nint d, nint parent, int x, int y, uint l, uint h, uint bord, nuint couleurBord, nuint fond);
    [DllImport("libX11.so.6")] private static extern int XSelectInput(nint d, nint fenetre, long masque);
    [DllImport("libX11.so.6")] private static extern int XMapRaised(nint d, nint fenetre);
    [DllImport("libX11.so.6")] private static extern int XSetInputFocus(nint d, nint fenetre, int retour, nint instant);
    [DllImport("libX11.so.6")] private static extern int XDestroyWindow(nint d, nint fenetre);
    [DllImport("libX11.so.6")] private static extern int XSync(nint d, int jeter);
    [DllImport("libX11.so.6")] private static extern int XPending(nint d);
    [DllImport("libX11.so.6")] private static extern int XNextEvent(nint d, nint evenement);
    [DllImport("libX11.so.6")] private static extern int XLookupString(nint evenement, byte[] tampon, int taille, out nint symbole, nint etat);
}

/// <summary>Un essai du presse-papiers du PC Linux : il passe par xclip (comme le PC), sauté avec la raison sans lui.</summary>
public sealed class AvecXclipAttribute : FactAttribute
{
    public AvecXclipAttribute()
    {
        if (Ecran.AvecXAttribute.Raison is { } raison) Skip = raison;
        else if (!new[] { "/usr/bin/xclip", "/usr/local/bin/xclip" }.Any(File.Exists))
            Skip = "xclip absent (apt-get install -y xclip) : le presse-papiers du PC Linux n'est pas essayé";
    }
}
