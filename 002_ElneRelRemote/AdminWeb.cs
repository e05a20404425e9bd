using System.ComponentModel;
using System.Diagnostics;
namespace ElneRel.Remote;

/// <summary>Ouvre la gestion des clients (liste, renommage, bannissement) depuis le programme, sans rien retrouver dans le navigateur.</summary>
public static class AdminWeb
{
    public const string Adresse = "https://vps.support.example/remote/admin/";

    public static void Ouvrir()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Adresse) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Erreurs.Noter(e);
        }
    }
}
