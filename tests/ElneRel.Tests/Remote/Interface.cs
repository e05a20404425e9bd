using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>L'application d'essai : le thème et les brosses que les fenêtres demandent.</summary>
internal sealed class AppEssai : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        foreach (var cle in new[] { "Fond", "Surface", "SurfaceDouce", "Terracotta", "TerracottaFonce", "TerracottaPale", "Gris", "Trait" })
            Resources[cle] = Brushes.White;
    }
}

/// <summary>Avalonia démarré une fois, sur un fil à lui, sur l'écran X de DISPLAY (Xvfb).</summary>
internal static class Interface
{
    private static readonly Lazy<Task> Pret = new(() =>
    {
        var pret = new TaskCompletionSource();
        var fil = new Thread(() =>
        {
            AppBuilder.Configure<AppEssai>().UsePlatformDetect().SetupWithoutStarting();
            pret.SetResult();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true };
        fil.Start();
        return pret.Task;
    });

    public static async Task<T> SurLeFilAsync<T>(Func<Task<T>> action)
    {
        await Pret.Value;
        return await Dispatcher.UIThread.InvokeAsync(action);
    }

    /// <summary>Laisse passer la mise en page et les événements en attente.</summary>
    public static Task Attendre() => Task.Delay(100);

    public static T Ouverte<T>(string champ) where T : Window
        => (T)typeof(T).GetField(champ, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
}
