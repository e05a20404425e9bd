using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.IO;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Application Avalonia. Suivant le mode, ouvre l'accueil, le mode client ou le mode
/// « remplacement ».
/// </summary>
public partial class App : Avalonia.Application
{
    /// <summary>
    /// Traitement des commandes reçues d'une seconde copie de l'application.
    /// </summary>
    private static Action<string>? _commande;

    // La fenêtre d'accueil qui réside en arrière-plan, pour la remonter sur commande.
    private static FenetreAccueil? _accueil;

    /// <summary>Remplacement d'un service de même port ou <c>null</c> pour l'application normale.</summary>
    public static (string Cle, int Port)? Remplacement { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Les couleurs de la charte sous leur nom nu (« Gris », « Fond »…), en brosses.
        foreach (var (nom, couleur) in Palette.Toutes)
            Resources[nom] = new SolidColorBrush(couleur);
        Resources["SystemAccentColor"] = Palette.Terracotta;
        Resources["SystemAccentColorDark1"] = Palette.TerracottaSombre;
        Resources["SystemAccentColorDark2"] = Palette.AccentFonce2;
        Resources["SystemAccentColorDark3"] = Palette.AccentFonce3;
        Resources["SystemAccentColorLight1"] = Palette.AccentClair1;
        Resources["SystemAccentColorLight2"] = Palette.AccentClair2;
        Resources["SystemAccentColorLight3"] = Palette.AccentClair3;
    }

    /// <summary>Reçoit une commande locale d'une seconde copie de l'application.</summary>
    public static void Commande(string commande)
        => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try { _commande?.Invoke(commande); }
            catch (Exception ex) when (ex is InvalidOperationException
                or ArgumentException or IOException or UnauthorizedAccessException)
            { Erreurs.Noter(ex); }
        });

    /// <summary>
    /// Crée la fenêtre d'accueil au premier appel, puis renvoie la même.
    /// </summary>
    internal static FenetreAccueil Accueil(IClassicDesktopStyleApplicationLifetime bureau)
    {
        if (_accueil is { } existante) return existante;

        var accueil = new FenetreAccueil();
        accueil.Closed += (_, _) =>
        {
            if (ReferenceEquals(_accueil, accueil))
                _accueil = null;
        };
        _accueil = accueil;
        bureau.MainWindow = accueil;
        return accueil;
    }

    /// <summary>Réaffiche l'accueil (appelé par la seconde copie de l'application).</summary>
    internal static void MontrerAccueil(IClassicDesktopStyleApplicationLifetime bureau)
        => Accueil(bureau).Restaurer();

    public override void OnFrameworkInitializationCompleted()
    {
        Erreurs.Installer();
        OeilMotDePasse.Activer();
        LiaisonConsole.DemanderElevation = FenetreControle.DemanderOutilsAdminAsync;
        // La demande d'accord est affichée sur le thread d'interface.
        InterfaceClient.Accord = (tech, duree, jeton) => Avalonia.Threading.Dispatcher.UIThread
            .InvokeAsync(() => FenetreAccord.DemanderAsync(tech, duree, jeton));

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau
            && Remplacement is { } remplacement)
        {
            bureau.MainWindow = new FenetreInstallation(remplacement.Cle, remplacement.Port);
        }
        else if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime poste
            && ModeClient.Actif)
        {
            poste.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var accueilClient = new FenetreAssistance();
            ZoneClient.Installer(accueilClient);
            if (ModeClient.Interface)
                InterfacePersonne.Demarrer();
            else if (!ModeClient.Reduite || ModeClient.ServiceDejaActif)
                poste.MainWindow = accueilClient;
        }
        else if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime raccordement)
        {
            Accueil(raccordement);
            raccordement.Exit += (_, _) => JournalSessions.Fermer(toutes: true);
            Zone(raccordement);
            _commande = c =>
            {
                if (c == "quitter") raccordement.Shutdown(0);
                else MontrerAccueil(raccordement);
            };
        }

        if (Remplacement is null && System.OperatingSystem.IsWindows())
        {
            PanneauLateral.Installer();
            Conversations.Installer();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// L'icône de la zone de notification : l'accueil s'y rouvre, et « Quitter » ferme l'application.
    /// </summary>
    private static void Zone(IClassicDesktopStyleApplicationLifetime bureau) => Sans(() =>
    {
        var ouvrir = new NativeMenuItem("Ouvrir ElneRel Remote");
        ouvrir.Click += (_, _) => MontrerAccueil(bureau);
        var quitter = new NativeMenuItem("Quitter");
        quitter.Click += (_, _) => bureau.Shutdown(0);
        var icone = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ElneRel-Remote/elnerel-remote.ico"))),
            ToolTipText = "ElneRel Remote",
            Menu = new NativeMenu { Items = { ouvrir, quitter } },
        };
        icone.Clicked += (_, _) => MontrerAccueil(bureau);
        TrayIcon.SetIcons(Current!, [icone]);
    });

    private static void Sans(Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { Erreurs.Noter(ex); }
    }
}
