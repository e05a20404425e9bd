using System.Diagnostics;
using System.Runtime.InteropServices;
using ElneRel.Relais;

namespace ElneRel.Tests.Remote;

/// <summary>Instance unique de l'application (<see cref="InstanceUnique"/>, branchée dans Program.Main) : l'exécutable
/// construit, lancé pour de bon sur l'écran X des essais. Un second démarrage ramène la fenêtre de la première au premier
/// plan et sort ; « quitter » ferme la première.</summary>
public sealed class AccueilInstanceTests
{
    [Fact]
    public async Task Un_second_demarrage_ramene_la_premiere_fenetre_devant_et_quitter_la_ferme()
    {
        var dossier = Directory.CreateTempSubdirectory("elnerel-instance-").FullName;
        var affichage = XOpenDisplay(null);
        Assert.NotEqual(0, affichage);
        nint devant = 0;
        using var premiere = Lancer(dossier);
        try
        {
            // La fenêtre de la première instance s'ouvre.
            nint fenetre = 0;
            for (var fin = DateTime.UtcNow.AddSeconds(20); fenetre == 0 && DateTime.UtcNow < fin && !premiere.HasExited; await Task.Delay(200))
                fenetre = Enfants(affichage).FirstOrDefault(f => Pid(affichage, f) == premiere.Id && Nom(affichage, f)?.StartsWith("ElneRel Remote") == true);
            Assert.True(fenetre != 0, "pas de fenêtre de la première instance");

            // Une autre fenêtre passe devant elle.
            devant = XCreateSimpleWindow(affichage, XDefaultRootWindow(affichage), 100, 40, 1100, 720, 0, 0, 0);
            XMapRaised(affichage, devant);
            XSync(affichage, 0);
            Assert.True(Rang(affichage, fenetre) < Rang(affichage, devant));

            // Le second démarrage ne s'ouvre pas : il demande à la première de se montrer et sort aussitôt.
            using var seconde = Lancer(dossier);
            Assert.True(seconde.WaitForExit(20_000), "la seconde instance ne sort pas");
            Assert.Equal(0, seconde.ExitCode);
            for (var fin = DateTime.UtcNow.AddSeconds(20); Rang(affichage, fenetre) < Rang(affichage, devant) && DateTime.UtcNow < fin;)
                await Task.Delay(100);
            Assert.True(Rang(affichage, fenetre) > Rang(affichage, devant), "la première fenêtre n'est pas revenue devant");
            Assert.False(premiere.HasExited);
            Assert.DoesNotContain(Enfants(affichage), f => Pid(affichage, f) == seconde.Id);

            // « quitter » (ce qu'envoie la mise à jour) : accusé, puis la première instance se termine d'elle-même.
            Assert.True(InstanceUnique.Envoyer(InstanceUnique.NomRemote, InstanceUnique.Quitter, TimeSpan.FromSeconds(5)));
            Assert.True(premiere.WaitForExit(20_000), "« quitter » n'a pas fermé la première instance");
            Assert.Equal(0, premiere.ExitCode);
        }
        finally
        {
            if (!premiere.HasExited) premiere.Kill(entireProcessTree: true);
            if (devant != 0) XDestroyWindow(affichage, devant);
            XCloseDisplay(affichage);
            try { Directory.Delete(dossier, true); } catch (IOException) { }
        }
    }

    /// <summary>L'exécutable de l'application, copié à côté des essais, avec son dossier de données à lui.</summary>
    private static Process Lancer(string dossier)
    {
        var depart = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ElneRel-Remote"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        depart.Environment["XDG_DATA_HOME"] = Path.Combine(dossier, "donnees");
        depart.Environment["ELNEREL_DOSSIER_POSTE"] = Path.Combine(dossier, "poste");
        var processus = Process.Start(depart)!;
        processus.OutputDataReceived += (_, _) => { };
        processus.ErrorDataReceived += (_, _) => { };
        processus.BeginOutputReadLine();
        processus.BeginErrorReadLine();
        return processus;
    }

    /// <summary>Les fenêtres de premier niveau, de la plus en arrière à la plus en avant (ordre de XQueryTree).</summary>
    private static List<nint> Enfants(nint affichage)
    {
        XQueryTree(affichage, XDefaultRootWindow(affichage), out _, out _, out var enfants, out var nombre);
        var liste = new List<nint>();
        for (var i = 0; i < nombre; i++) liste.Add(Marshal.ReadIntPtr(enfants, i * IntPtr.Size));
        if (enfants != 0) XFree(enfants);
        return liste;
    }

    private static int Rang(nint affichage, nint fenetre) => Enfants(affichage).IndexOf(fenetre);

    private static string? Nom(nint affichage, nint fenetre)
    {
        if (XFetchName(affichage, fenetre, out var nom) == 0 || nom == 0) return null;
        try { return Marshal.PtrToStringUTF8(nom); }
        finally { XFree(nom); }
    }

    private static long Pid(nint affichage, nint fenetre)
    {
        var atome = XInternAtom(affichage, "_NET_WM_PID", 1);
        if (atome == 0 || XGetWindowProperty(affichage, fenetre, atome, 0, 1, 0, 6 /* XA_CARDINAL */,
                out _, out _, out var nombre, out _, out var valeur) != 0 || valeur == 0) return -1;
        try { return nombre == 1 ? Marshal.ReadInt64(valeur) : -1; }
        finally { XFree(valeur); }
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? nom);
    [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint d);
    [DllImport("libX11.so.6")] private static extern int XQueryTree(nint d, nint fenetre, out nint racine, out nint parent, out nint enfants, out uint nombre);
    [DllImport("libX11.so.6")] private static extern int XFetchName(nint d, nint fenetre, out nint nom);
    [DllImport("libX11.so.6")] private static extern nint XInternAtom(nint d, string nom, int seulementSiExiste);
    [DllImport("libX11.so.6")] private static extern int XGetWindowProperty(nint d, nint fenetre, nint propriete, long debut, long longueur, int effacer,
        nint type, out nint typeRendu, out int format, out ulong nombre, out ulong reste, out nint valeur);
    [DllImport("libX11.so.6")] private static extern nint XCreateSimpleWindow(nint d, nint parent, int x, int y, uint largeur, uint hauteur, uint bord, nuint couleurBord, nuint fond);
    [DllImport("libX11.so.6")] private static extern int XMapRaised(nint d, nint fenetre);
    [DllImport("libX11.so.6")] private static extern int XDestroyWindow(nint d, nint fenetre);
    [DllImport("libX11.so.6")] private static extern int XSync(nint d, int jeter);
    [DllImport("libX11.so.6")] private static extern int XFree(nint donnees);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint d);
}
