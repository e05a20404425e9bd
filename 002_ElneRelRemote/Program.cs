using System;
using System.Linq;
using ElneRel.Relais;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace ElneRel.Remote;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Relance après remplacement de l'exécutable.
        if (args is { Length: 3 } && args[0] == "--remplacer")
        {
            App.Remplacement = (args[1], int.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture));
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        // Nettoyage paresseux : la mise à jour normalement nettoyée au démarrage, ce filet
        // couvre un binaire déposé hors mise à jour (sauvegarde <chemin>.<horodatage>).
        RemplacementExecutable.NettoyerAnciens();

        // Mode console sans l'interface : sous Windows, uniquement si on est l'agent du
        // technicien — produit par l'hôte (variable), ou demandé explicitement avec un
        // jeton. Un assistant Session 0 peut être réactivé sous LocalSystem, qui n'a pas
        // de bureau : un clic sur l'icône doit donc avoir son interface, pas un agent
        // muet en attente d'un jeton qui n'arrivera jamais. Sous Linux l'agent tourne par
        // défaut en LocalSystem (service systemd) : c'est le seul chemin à console ; le
        // client vit, lui, dans la session grâce à --client.
        if (OperatingSystem.IsWindows() && ModeClient.DemandeAgent(args))
            return ModeClient.Lancer(args);

        if ((OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
            && ModeClient.Demande(args))
            return ModeClient.Lancer(args);

        // Agent du relais sous Windows (inséré par build.cs) : tout l'exécutable est
        // construit avec les arbitres Avalonia, dont une initialisation de boucle refuse
        // de tourner sous LocalSystem (« Scheduler STA ») — le processus mourait avant
        // même de se connecter et le technicien ne voyait que « PC hors ligne ». L'agent
        // est aujourd'hui un service lancé en ligne de commande (`--demarrage`), sans
        // bureau à afficher : le point d'entrée du relais, sans arbitre de boucle, évite
        // cette mort inutile. Un agent pré-service n'avait pas l'argument : on le
        // reconnaît à son répertoire d'état. Sous un utilisateur normal (`dotnet run`,
        // copies de test) le drapeau manque et l'interface s'affiche comme d'habitude.
        if (OperatingSystem.IsWindows()
            && (args.Contains("--demarrage")
                || Environment.GetEnvironmentVariable("ELNEREL_AGENT_SYSTEME") is not null
                || (args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal))))
            return typeof(Comptes).Assembly.EntryPoint!.Invoke(null, new object[] { args })
                is int code ? code : 0;

        // Tourne avant le protocole : prépare %ProgramData% pendant qu'on est encore
        // élevé, qu'il s'agisse de l'agent ou du client enrôlé — le client lit sa config dans
        // ProgramData (Relais.cs), refusé à un utilisateur standard si elle n'existe pas.
        Serveur.Assurer();

        // Connexion réseau libre en ligne de commande (le multiplexeur du projet) :
        //   + /opt/elnerel-remote/production/elnerel-remote --essai <code> /chemin/capture.png
        //   + /opt/elnerel-remote/production/elnerel-remote --essai-video <code> /chemin/ecran.jpg
        // L'image rendue est l'exacte image reçue, décodée là où elle sera vue.
        if (args is { Length: 2 }
            && args[0] is ("--essai" or "--essai-video"))
            return Essai.ExecuterAsync(args[1], video: args[0] == "--essai-video")
                .GetAwaiter().GetResult();

        // Une seule fenêtre pour toute la plateforme : le lanceur déposé dans le dossier
        // Démarrage Windows, le raccourci de bureau et les interfaces de montage peuvent
        // appeler l'exécutable en même temps. Les secondes deviennent des demandes de
        // premier plan sur la fenêtre existante.
        using var instance = InstanceUnique.Prendre("ElneRelRemote", App.Commande);
        if (instance is null) return 0;

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
