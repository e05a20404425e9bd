using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ElneRel.Tests.Remote;

/// <summary>
/// Le mode client ne tourne qu'en un exemplaire : l'appli elle-même (<c>ElneRel-Remote --client</c>) lancée deux
/// fois, dans un XDG_RUNTIME_DIR à l'essai, sur l'écran X de l'essai (Xvfb).
/// </summary>
public sealed class ClientInstanceTests
{
    /// <summary>L'écran X de l'essai (celui de xvfb-run), retenu au chargement : d'autres essais changent DISPLAY.</summary>
    static string? _affichage;

    [ModuleInitializer]
    internal static void RetenirAffichage() => _affichage = Environment.GetEnvironmentVariable("DISPLAY");

    /// <summary>Les fenêtres de premier niveau de l'écran X dont le titre commence ainsi, et si elles sont affichées.</summary>
    static List<bool> Fenetres(string debut)
    {
        var ecran = X11.XOpenDisplay(_affichage);
        Assert.NotEqual(IntPtr.Zero, ecran);
        try
        {
            var trouvees = new List<bool>();
            var utf8 = X11.XInternAtom(ecran, "UTF8_STRING", false);
            var nom = X11.XInternAtom(ecran, "_NET_WM_NAME", false);
            X11.XQueryTree(ecran, X11.XDefaultRootWindow(ecran), out _, out _, out var enfants, out var nombre);
            try
            {
                for (var i = 0; i < nombre; i++)
                {
                    var fenetre = Marshal.ReadIntPtr(enfants, i * IntPtr.Size);
                    if (X11.XGetWindowProperty(ecran, fenetre, nom, 0, 1024, false, utf8, out _, out _, out var longueur, out _, out var valeur) != 0
                        || valeur == IntPtr.Zero) continue;
                    var titre = Marshal.PtrToStringUTF8(valeur, (int)longueur);
                    X11.XFree(valeur);
                    if (!titre.StartsWith(debut, StringComparison.Ordinal)) continue;
                    var attributs = new byte[256];
                    X11.XGetWindowAttributes(ecran, fenetre, attributs);
                    trouvees.Add(BitConverter.ToInt32(attributs, 92) == 2); // map_state == IsViewable
                }
            }
            finally { if (enfants != IntPtr.Zero) X11.XFree(enfants); }
            return trouvees;
        }
        finally { X11.XCloseDisplay(ecran); }
    }

    /// <summary>Ce que les copies lancées ont écrit, pour le message d'un échec.</summary>
    readonly System.Collections.Concurrent.ConcurrentQueue<string> _sorties = new();

    Process Lancer(string runtime, string donnees, params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ElneRel-Remote.dll"));
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment["DISPLAY"] = _affichage;
        info.Environment["XDG_RUNTIME_DIR"] = runtime;
        info.Environment["XDG_DATA_HOME"] = donnees;
        var processus = Process.Start(info)!;
        processus.OutputDataReceived += (_, e) => { if (e.Data is { } l) _sorties.Enqueue(l); };
        processus.ErrorDataReceived += (_, e) => { if (e.Data is { } l) _sorties.Enqueue(l); };
        processus.BeginOutputReadLine();
        processus.BeginErrorReadLine();
        return processus;
    }

    static async Task JusquaAsync(Func<bool> condition, string quoi)
    {
        var fin = DateTime.UtcNow.AddSeconds(20);
        while (!condition() && DateTime.UtcNow < fin) await Task.Delay(200);
        Assert.True(condition(), quoi);
    }

    [Fact]
    public async Task Un_second_demarrage_du_mode_client_montre_la_premiere_fenetre_au_lieu_d_en_ouvrir_une_autre()
    {
        const string Titre = "ElneRel - assistance";
        Assert.Empty(Fenetres(Titre));
        var runtime = Directory.CreateTempSubdirectory("elnerel-client-run-").FullName;
        var donnees = Directory.CreateTempSubdirectory("elnerel-client-donnees-").FullName;
        // Au démarrage de la session (--demarrage) : la fenêtre existe, cachée ; la prise Unix tient la place.
        using var premier = Lancer(runtime, donnees, "--client", "--demarrage");
        try
        {
            await JusquaAsync(() => premier.HasExited || Fenetres(Titre).Count == 1 && File.Exists(Path.Combine(runtime, $"elnerel-client-{Environment.UserName}.prise")),
                "le premier mode client n'a pas sa fenêtre ni sa prise");
            Assert.False(premier.HasExited, string.Join('\n', _sorties));
            Assert.Equal([false], Fenetres(Titre));

            // La personne relance l'appli : la seconde copie s'efface et la première se montre.
            using var second = Lancer(runtime, donnees, "--client");
            Assert.True(second.WaitForExit(20_000), "la seconde copie ne s'arrête pas");
            Assert.Equal(0, second.ExitCode);
            await JusquaAsync(() => Fenetres(Titre) is [true], "la première fenêtre ne s'affiche pas");
            Assert.False(premier.HasExited);
        }
        finally
        {
            if (!premier.HasExited) premier.Kill();
            premier.WaitForExit(5000);
            Directory.Delete(runtime, true);
            try { Directory.Delete(donnees, true); } catch (IOException) { }
        }
    }

    static class X11
    {
        [DllImport("libX11.so.6")] public static extern IntPtr XOpenDisplay(string? nom);
        [DllImport("libX11.so.6")] public static extern int XCloseDisplay(IntPtr ecran);
        [DllImport("libX11.so.6")] public static extern IntPtr XDefaultRootWindow(IntPtr ecran);
        [DllImport("libX11.so.6")] public static extern IntPtr XInternAtom(IntPtr ecran, string nom, bool siExiste);
        [DllImport("libX11.so.6")] public static extern int XFree(IntPtr donnees);
        [DllImport("libX11.so.6")]
        public static extern int XQueryTree(IntPtr ecran, IntPtr fenetre, out IntPtr racine, out IntPtr parent, out IntPtr enfants, out int nombre);
        [DllImport("libX11.so.6")]
        public static extern int XGetWindowProperty(IntPtr ecran, IntPtr fenetre, IntPtr propriete, long debut, long longueur, bool supprimer,
            IntPtr type, out IntPtr typeRendu, out int format, out ulong nombre, out ulong reste, out IntPtr valeur);
        [DllImport("libX11.so.6")] public static extern int XGetWindowAttributes(IntPtr ecran, IntPtr fenetre, byte[] attributs);
    }
}
