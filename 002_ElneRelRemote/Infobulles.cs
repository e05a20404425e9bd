using Avalonia.Controls;

namespace ElneRel.Remote;

public static class Infobulles
{
    // Pose le texte en infobulle, et la suit quand le texte change.
    public static T Suivre<T>(T texte) where T : TextBlock
    {
        ToolTip.SetTip(texte, string.IsNullOrEmpty(texte.Text) ? null : texte.Text);
        texte.PropertyChanged += (_, e) => { if (e.Property == TextBlock.TextProperty) ToolTip.SetTip(texte, string.IsNullOrEmpty(texte.Text) ? null : texte.Text); };
        return texte;
    }
}
