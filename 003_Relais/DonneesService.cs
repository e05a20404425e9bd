using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ElneRel.Relais;

/// <summary>Le dossier privé du service ElneRel et les remarques notées avant l'ouverture du journal.</summary>
public static class DonneesService
{
    /// <summary>Remarques en attente du journal de la console.</summary>
    public static ConcurrentQueue<string> RemarquesFile { get; } = new();

    /// <summary>Le dossier privé du service (créé au besoin), ou null avec la faute.</summary>
    public static string? Dossier(out string? faute)
    {
        faute = null;
        var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ElneRel", "service");
        try
        {
            if (OperatingSystem.IsWindows()) Proteger(Directory.CreateDirectory(dossier));
            else Directory.CreateDirectory(dossier, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return dossier;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            faute = e.Message;
            return null;
        }
    }

    /// <summary>Réserve le dossier au système et aux administrateurs, sans héritage de ProgramData.</summary>
    [SupportedOSPlatform("windows")]
    private static void Proteger(DirectoryInfo dossier)
    {
        var droits = new DirectorySecurity();
        droits.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            droits.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        dossier.SetAccessControl(droits);
    }
}
