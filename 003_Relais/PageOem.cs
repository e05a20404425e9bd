using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ElneRel.Relais;

/// <summary>La page de code OEM du système (CP437, CP850, CP852…).</summary>
/// <remarks>
/// C'est la page des consoles de Windows. Ce n'est pas la page « ANSI » (<c>GetACP</c>).
/// </remarks>
[SupportedOSPlatform("windows")]
internal static class PageOem
{
    /// <summary>La page OEM du système, ou UTF-8 si la sienne n'est pas reconnue.</summary>
    public static Encoding Encodage { get; } = Creer();

    /// <summary>
    /// Le préambule qui aligne les flux d'un script PowerShell sur la page OEM.
    /// </summary>
    public static string PreambulePowerShell =>
        $"$OutputEncoding=[Console]::OutputEncoding=[Text.Encoding]::GetEncoding({Encodage.CodePage}); ";

    [DllImport("kernel32.dll")] private static extern uint GetOEMCP();

    private static Encoding Creer()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try { return Encoding.GetEncoding((int)GetOEMCP()); }
        catch (Exception) { return Encoding.UTF8; }
    }
}
