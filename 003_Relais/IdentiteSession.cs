using System.Security.Principal;

namespace ElneRel.Relais;

/// <summary>Sous quel compte tourne la console de ce PC.</summary>
public static class IdentiteSession
{
    /// <summary>Vrai quand la console tourne sous le compte système de Windows (service).</summary>
    public static bool ConsoleSysteme { get; } = OperatingSystem.IsWindows() && WindowsIdentity.GetCurrent().IsSystem;
}
