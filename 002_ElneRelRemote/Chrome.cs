using System;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ElneRel.Remote;

/// <summary>
/// Barre de titre dessinée par l'application sur Windows : la zone cliente s'étend sous les
/// décorations du système. Ailleurs, la barre native reste.
/// </summary>
public static class Chrome
{
    /// <summary>Sur Windows uniquement : étend la zone cliente sous les décorations et affiche la barre
    /// de titre, encore transparente.</summary>
    public static void Integrer(Window fenetre, Control barreTitre)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        fenetre.ExtendClientAreaToDecorationsHint = true;
        fenetre.ExtendClientAreaTitleBarHeightHint = 36;
        barreTitre.IsVisible = true;
        barreTitre.Opacity = 0;
    }
}
