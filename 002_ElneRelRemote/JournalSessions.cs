using System.Text;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// Chaque intervention va dans un classeur CSV : une ligne par client et par session.
public static class JournalSessions
{
    public static string Fichier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElneRel Remote", "sessions.csv");
    // Dix minutes : une coupure réseau ou une reconnexion d'application ne font pas deux interventions.
    private static readonly TimeSpan Pause = TimeSpan.FromMinutes(10);
    private static readonly Dictionary<string, (DateTime debut, DateTime fin, int actions)> Ouvertes = [];

    public static void Noter(string client)
    {
        var maintenant = DateTime.Now;
        lock (Ouvertes)
        {
            if (Ouvertes.TryGetValue(client, out var en) && maintenant - en.fin < Pause) { Ouvertes[client] = (en.debut, maintenant, en.actions + 1); return; }
            if (Ouvertes.ContainsKey(client)) Ecrire(client, en);
            Ouvertes[client] = (maintenant, maintenant, 1);
        }
    }

    /// Écrit les sessions restées sans action depuis la pause, ou toutes.
    public static void Fermer(bool toutes = false)
    {
        lock (Ouvertes)
        foreach (var (client, s) in Ouvertes.ToList())
            if (toutes || DateTime.Now - s.fin >= Pause) { Ecrire(client, s); Ouvertes.Remove(client); }
    }

    private static void Ecrire(string client, (DateTime debut, DateTime fin, int actions) s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Fichier)!);
            var premier = !File.Exists(Fichier);
            var duree = Math.Max(1, (int)Math.Ceiling((s.fin - s.debut).TotalMinutes));
            File.AppendAllText(Fichier, (premier ? "date;client;debut;fin;duree (min);actions;technicien\r\n" : "") + $"{s.debut:dd/MM/yyyy};{client};{s.debut:HH:mm};{s.fin:HH:mm};{duree};{s.actions};{ConnexionTechnicien.Technicien ?? Environment.UserName}\r\n", Encoding.UTF8);
        }
        catch (IOException) { /* dossier verrouillé : l'intervention ne se note pas, mais elle a marché */ }
    }
}
