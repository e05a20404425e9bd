using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ElneRel.Tests.Remote;

/// <summary>
/// L'installation d'une mise à jour par l'exécutable construit, lancé comme le fait
/// <c>MiseAJour.LancerAsync</c> : <c>ElneRel-Remote --remplacer &lt;cible&gt; &lt;pid&gt;</c>. La cible est une copie
/// de l'application installée dans un dossier temporaire (l'exécutable copié, le reste en liens), l'ancienne
/// version y tourne ; la nouvelle est le même exécutable marqué d'octets en plus à la fin.
/// </summary>
public sealed class MiseAJourRedemarrageTests : IDisposable
{
    private const string Exe = "ElneRel-Remote";
    private readonly string _dossier = Directory.CreateTempSubdirectory("elnerel-redemarrage-").FullName;
    private readonly List<Process> _lances = [];
    private readonly string _affichage = Affichage();

    public void Dispose()
    {
        // Tout ce qui tourne depuis les copies : l'ancienne version, l'installeur, la version relancée.
        foreach (var pid in Processus(_ => true))
            try { using var p = Process.GetProcessById(pid); p.Kill(entireProcessTree: true); p.WaitForExit(5000); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException) { }
        foreach (var p in _lances)
        {
            try { if (!p.HasExited) { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } }
            catch (InvalidOperationException) { }
            p.Dispose();
        }
        // Les liens d'abord : leurs cibles (le dossier des essais) restent.
        foreach (var lien in Directory.EnumerateFileSystemEntries(_dossier, "*", SearchOption.AllDirectories)
                     .Where(e => new FileInfo(e).LinkTarget is not null).ToList())
            File.Delete(lien);
        try { Directory.Delete(_dossier, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Remplacer_attend_la_fin_de_l_ancienne_version_pose_la_nouvelle_et_la_relance_apres_mise_a_jour()
    {
        var cible = Installer("installee", null);
        var nouvelle = Installer("telechargee", Encoding.ASCII.GetBytes("\nversion-nouvelle-essai\n"));
        var ancienneOctets = await File.ReadAllBytesAsync(cible);
        var nouvelleOctets = await File.ReadAllBytesAsync(nouvelle);

        var ancienne = Lancer(cible);
        var installeur = Lancer(nouvelle, "--remplacer", cible, ancienne.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // La fenêtre d'installation (titre « ElneRel Remote ») s'ouvre et attend : tant que l'ancienne version
        // tourne, la cible n'est pas touchée.
        await JusquaAsync(() => Fenetres().Contains("ElneRel Remote"), "fenêtre d'installation");
        await Task.Delay(700);
        Assert.False(ancienne.HasExited);
        Assert.False(installeur.HasExited);
        Assert.Equal(ancienneOctets, await File.ReadAllBytesAsync(cible));

        // L'ancienne version se termine (LancerAsync fait Environment.Exit) : la nouvelle est posée et relancée.
        ancienne.Kill(entireProcessTree: true);
        var relancee = 0;
        await JusquaAsync(() => (relancee = Processus(p => p.Exe == cible
            && p.Arguments.SequenceEqual(["--apres-mise-a-jour"])).FirstOrDefault()) != 0, "version relancée");
        Assert.Equal(nouvelleOctets, await File.ReadAllBytesAsync(cible));

        // L'installeur ferme sa fenêtre et sort ; la version relancée, à son démarrage, efface l'ancienne
        // mise de côté sous ElneRel-Remote.<horodatage>.
        await JusquaAsync(() => installeur.HasExited, "fin de l'installeur");
        Assert.Equal(0, installeur.ExitCode);
        await JusquaAsync(() => Directory.GetFiles(Path.GetDirectoryName(cible)!, Exe + ".*")
            .All(f => !System.Text.RegularExpressions.Regex.IsMatch(f, @"\.\d{14}$")), "ancienne version nettoyée");
        Assert.Equal(nouvelleOctets, await File.ReadAllBytesAsync(cible));
        Assert.Contains(relancee, Processus(p => p.Exe == cible));
    }

    /// <summary>Une copie de l'application construite : l'exécutable copié (marqué au besoin), le reste en liens.</summary>
    private string Installer(string nom, byte[]? marque)
    {
        var dossier = Path.Combine(_dossier, nom);
        Directory.CreateDirectory(dossier);
        foreach (var entree in Directory.EnumerateFileSystemEntries(AppContext.BaseDirectory))
            if (Path.GetFileName(entree) != Exe)
                File.CreateSymbolicLink(Path.Combine(dossier, Path.GetFileName(entree)), entree);
        var exe = Path.Combine(dossier, Exe);
        File.Copy(Path.Combine(AppContext.BaseDirectory, Exe), exe);
        if (marque is not null)
            using (var fichier = new FileStream(exe, FileMode.Append)) fichier.Write(marque);
        return exe;
    }

    /// <summary>Lance une copie dans une session à elle (l'instance unique de l'application est par session),
    /// sur l'écran X des essais, avec ses données à part et un dossier de téléchargement qui ne répond pas.</summary>
    private Process Lancer(string exe, params string[] arguments)
    {
        var setsid = File.Exists("/usr/bin/setsid") ? "/usr/bin/setsid" : null;
        var info = new ProcessStartInfo(setsid ?? exe) { UseShellExecute = false };
        if (setsid is not null) info.ArgumentList.Add(exe);
        foreach (var a in arguments) info.ArgumentList.Add(a);
        info.Environment["DISPLAY"] = _affichage;
        info.Environment["XDG_DATA_HOME"] = Path.Combine(_dossier, "donnees");
        info.Environment["ELNEREL_TELECHARGEMENT"] = "http://127.0.0.1:9/";
        info.Environment.Remove("ELNEREL_CLE_MISE_A_JOUR");
        var p = Process.Start(info)!;
        _lances.Add(p);
        // setsid s'efface devant l'exécutable (même PID) : le PID donné à --remplacer est bien celui de la copie.
        var fin = DateTime.UtcNow.AddSeconds(20);
        while (LienExe(p.Id) != exe && !p.HasExited && DateTime.UtcNow < fin) Thread.Sleep(20);
        Assert.Equal(exe, LienExe(p.Id));
        return p;
    }

    private static async Task JusquaAsync(Func<bool> condition, string quoi)
    {
        var fin = DateTime.UtcNow.AddSeconds(20);
        while (!condition() && DateTime.UtcNow < fin) await Task.Delay(100);
        Assert.True(condition(), quoi + " : pas vu en 20 s");
    }

    private static string? LienExe(int pid)
    {
        try { return new FileInfo($"/proc/{pid}/exe").LinkTarget; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Les PID des processus qui exécutent une copie de ce dossier, retenus par le filtre.</summary>
    private List<int> Processus(Func<(string Exe, string[] Arguments), bool> filtre)
    {
        var liste = new List<int>();
        foreach (var d in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(d), out var pid) || LienExe(pid) is not { } exe
                || !exe.StartsWith(_dossier + "/", StringComparison.Ordinal))
                continue;
            string[] arguments;
            try { arguments = File.ReadAllText(Path.Combine(d, "cmdline")).TrimEnd('\0').Split('\0')[1..]; }
            catch (IOException) { continue; }
            if (filtre((exe, arguments))) liste.Add(pid);
        }
        return liste;
    }

    /// <summary>L'écran X des essais : DISPLAY s'il répond, sinon celui que xvfb-run a donné au processus
    /// (un Xvfb d'une autre collection a pu prendre DISPLAY puis s'arrêter).</summary>
    private static string Affichage()
    {
        var initial = File.ReadAllText("/proc/self/environ").Split('\0')
            .FirstOrDefault(v => v.StartsWith("DISPLAY=", StringComparison.Ordinal))?["DISPLAY=".Length..];
        foreach (var candidat in new[] { Environment.GetEnvironmentVariable("DISPLAY"), initial })
        {
            if (string.IsNullOrEmpty(candidat)) continue;
            var d = XOpenDisplay(candidat);
            if (d == 0) continue;
            XCloseDisplay(d);
            return candidat;
        }
        Assert.Fail("aucun écran X : lancer les essais sous xvfb-run");
        return "";
    }

    /// <summary>Les titres des fenêtres de premier niveau de l'écran des essais.</summary>
    private List<string> Fenetres()
    {
        var titres = new List<string>();
        var d = XOpenDisplay(_affichage);
        if (d == 0) return titres;
        try
        {
            if (XQueryTree(d, XDefaultRootWindow(d), out _, out _, out var enfants, out var n) == 0) return titres;
            for (var i = 0; i < n; i++)
                if (XFetchName(d, Marshal.ReadIntPtr(enfants, i * IntPtr.Size), out var nom) != 0 && nom != 0)
                {
                    titres.Add(Marshal.PtrToStringUTF8(nom)!);
                    XFree(nom);
                }
            if (enfants != 0) XFree(enfants);
        }
        finally { XCloseDisplay(d); }
        return titres;
    }

    [DllImport("libX11.so.6")] private static extern nint XOpenDisplay(string? nom);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(nint d);
    [DllImport("libX11.so.6")] private static extern nint XDefaultRootWindow(nint d);
    [DllImport("libX11.so.6")] private static extern int XQueryTree(nint d, nint fenetre, out nint racine, out nint parent, out nint enfants, out uint n);
    [DllImport("libX11.so.6")] private static extern int XFetchName(nint d, nint fenetre, out nint nom);
    [DllImport("libX11.so.6")] private static extern int XFree(nint donnees);
}
