using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ElneRel.Relais;

/// <summary>
/// Le bureau d'entrée de Windows (celui que voit l'utilisateur : le bureau normal, ou le bureau
/// sécurisé de l'UAC et de l'écran de connexion). GDI capture et dessine sur le bureau du fil
/// appelant : le fil y est posé le temps du travail, puis rendu à son bureau d'avant.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class BureauActif
{
    private const uint Acces = 0x10000000; // GENERIC_ALL : lire l'écran, y dessiner, y saisir

    /// <summary>
    /// Fait <paramref name="travail"/> sur le bureau d'entrée. Si le bureau ne s'ouvre pas (droits
    /// insuffisants hors service) ou si le fil ne peut pas y passer, le travail se fait sur le
    /// bureau du fil tel quel : la capture montre alors ce que ce bureau montre.
    /// </summary>
    public static T Executer<T>(Func<T> travail)
    {
        var avant = GetThreadDesktop(GetCurrentThreadId());
        var entree = OpenInputDesktop(0, false, Acces);
        var pose = entree != 0 && SetThreadDesktop(entree);
        try
        {
            return travail();
        }
        finally
        {
            if (pose) SetThreadDesktop(avant);
            if (entree != 0) CloseDesktop(entree);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint drapeaux, bool heriter, uint acces);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint bureau);

    [DllImport("user32.dll")]
    private static extern nint GetThreadDesktop(uint fil);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint bureau);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
