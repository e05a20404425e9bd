using System;
using System.Security.Principal;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Empreinte de cette machine, pour reconnaître sa propre fiche dans la liste des clients.
/// </summary>
public static class CePc
{
    private static readonly Lazy<string?> IdLocal = new(() =>
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            return ChiffrementBout.IdClient();
        }
        catch (Exception)
        {
            return null; // pas d'identité locale : chaque ligne est « les autres »
        }
    });

    /// <summary>Empreinte de cette machine, ou <c>null</c> hors Windows ou sans identité locale.</summary>
    public static string? Id => IdLocal.Value;

    /// <summary>Vrai si la fiche désigne cette machine : par empreinte quand les deux côtés en ont une,
    /// sinon par nom de machine.</summary>
    public static bool Est(FicheClient fiche)
    {
        var id = fiche.Id;
        var local = Id;
        if (id is not null && local is not null)
        {
            return id == local;
        }
        return string.Equals(fiche.Machine ?? fiche.Pc, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }
}
