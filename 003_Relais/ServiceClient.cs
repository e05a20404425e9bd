using System.Diagnostics;
using System.Security.Principal;

namespace ElneRel.Relais;

/// <summary>Le service Windows ElneRel de ce PC (accès permanent) : installé, actif, et l'élévation pour l'installer.</summary>
public static class ServiceClient
{
    public const string Nom = "ElneRelClient";

    /// <summary>Vrai quand ce processus tourne sous le compte système.</summary>
    public static bool EstSysteme { get; } = OperatingSystem.IsWindows() && WindowsIdentity.GetCurrent().IsSystem;

    public static bool Installe() => OperatingSystem.IsWindows() && Sc("query") is not null;

    public static bool Actif() => OperatingSystem.IsWindows() && Sc("query") is { } sortie && sortie.Contains("RUNNING", StringComparison.Ordinal);

    /// <summary>Relance ce programme en administrateur avec l'argument donné (Windows seulement).</summary>
    public static bool DemanderElevation(string argument)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe) return false;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, argument) { UseShellExecute = true, Verb = "runas" });
            return p is not null;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    private static string? Sc(string commande)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("sc.exe", $"{commande} {Nom}")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
            if (p is null) return null;
            var sortie = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0 ? sortie : null;
        }
        catch (System.ComponentModel.Win32Exception) { return null; }
    }
}
