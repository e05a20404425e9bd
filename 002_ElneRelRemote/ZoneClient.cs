using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace ElneRel.Remote;

/// <summary>
/// Le mode client dans la zone de notification : la fenêtre d'assistance s'y cache au lieu de se fermer,
/// s'en rouvre, et l'accès ne se coupe que par « Fermer l'accès ».
/// </summary>
public static class ZoneClient
{
    private static Window? _fenetre;
    private static TrayIcon? _icone;

    /// <summary>Vrai dès que l'accès se ferme : les fenêtres se ferment alors pour de bon.</summary>
    public static bool Fermeture { get; private set; }

    /// <summary>Retient la fenêtre d'assistance et pose l'icône de la zone de notification.</summary>
    public static void Installer(Window fenetre)
    {
        _fenetre = fenetre;
        var ouvrir = new NativeMenuItem("Ouvrir l'assistance");
        ouvrir.Click += (_, _) => Montrer();
        var fermer = new NativeMenuItem("Fermer l'accès");
        fermer.Click += (_, _) => FermerAcces();
        _icone = new TrayIcon
        {
            Icon = fenetre.Icon,
            ToolTipText = fenetre.Title,
            Menu = new NativeMenu { Items = { ouvrir, fermer } },
        };
        _icone.Clicked += (_, _) => Montrer();
        if (Application.Current is { } application)
            TrayIcon.SetIcons(application, [_icone]);
    }

    /// <summary>Remet la fenêtre d'assistance au premier plan (aussi quand une seconde copie démarre).</summary>
    public static void Montrer()
    {
        if (_fenetre is null) return;
        _fenetre.Show();
        if (_fenetre.WindowState == WindowState.Minimized)
            _fenetre.WindowState = WindowState.Normal;
        _fenetre.Activate();
    }

    /// <summary>Cache la fenêtre : l'accès continue, l'icône permet de la rouvrir.</summary>
    public static void Cacher(Window fenetre) => fenetre.Hide();

    /// <summary>Coupe l'accès : l'agent s'arrête et l'application se ferme.</summary>
    public static void FermerAcces()
    {
        if (Fermeture) return;
        Fermeture = true;
        Aide.Arreter();
        _icone?.Dispose();
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau)
            bureau.Shutdown();
    }
}
