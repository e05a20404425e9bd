using System.Runtime.InteropServices;

namespace ElneRel.Remote;

/// <summary>
/// Lecture directe du presse-papiers Windows, quand la voie d'Avalonia n'a rien donné : les fichiers
/// copiés depuis l'Explorateur (CF_HDROP).
/// </summary>
public static partial class PressePapiersRiche
{
    private const uint CfUnicodeText = 13;
    private const uint CfHdrop = 15;

    /// <summary>Le genre du contenu (« fichiers », « texte » ou « vide ») et, pour des fichiers, leurs chemins.</summary>
    public static (string Genre, List<string> Chemins) Contenu()
    {
        if (!OperatingSystem.IsWindows()) return ("vide", []);
        if (!OpenClipboard(IntPtr.Zero))
            throw new InvalidOperationException("presse-papiers occupé par une autre application");
        try
        {
            if (IsClipboardFormatAvailable(CfHdrop) && GetClipboardData(CfHdrop) is var depot && depot != IntPtr.Zero)
            {
                var chemins = new List<string>();
                uint nombre = DragQueryFileW(depot, uint.MaxValue, null, 0);
                for (uint i = 0; i < nombre; i++)
                {
                    uint longueur = DragQueryFileW(depot, i, null, 0);
                    var tampon = new char[longueur + 1];
                    DragQueryFileW(depot, i, tampon, (uint)tampon.Length);
                    chemins.Add(new string(tampon, 0, (int)longueur));
                }
                return ("fichiers", chemins);
            }
            return IsClipboardFormatAvailable(CfUnicodeText) ? ("texte", []) : ("vide", []);
        }
        finally { CloseClipboard(); }
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenClipboard(IntPtr fenetre);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseClipboard();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsClipboardFormatAvailable(uint format);

    [LibraryImport("user32.dll")]
    private static partial IntPtr GetClipboardData(uint format);

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint DragQueryFileW(IntPtr depot, uint index, [Out] char[]? fichier, uint taille);
}
