using Avalonia.Input;

namespace ElneRel.Remote;

/// <summary>
/// Les touches Avalonia vues comme Windows les attend chez le client : code VK, touche qui écrit un
/// caractère, modificateurs qui laissent passer ce caractère en texte, et la touche V du collage.
/// </summary>
public static class Touches
{
    /// <summary>Le code VK Windows de la touche ; 0 pour une touche qu'on ne sait pas nommer.</summary>
    public static int Vk(Key touche) => touche switch
    {
        >= Key.A and <= Key.Z => 0x41 + (touche - Key.A),
        >= Key.D0 and <= Key.D9 => 0x30 + (touche - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => 0x60 + (touche - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => 0x70 + (touche - Key.F1),
        Key.Back => 0x08,
        Key.Tab => 0x09,
        Key.Enter => 0x0D,
        Key.Pause => 0x13,
        Key.CapsLock => 0x14,
        Key.Escape => 0x1B,
        Key.Space => 0x20,
        Key.PageUp => 0x21,
        Key.PageDown => 0x22,
        Key.End => 0x23,
        Key.Home => 0x24,
        Key.Left => 0x25,
        Key.Up => 0x26,
        Key.Right => 0x27,
        Key.Down => 0x28,
        Key.PrintScreen => 0x2C,
        Key.Insert => 0x2D,
        Key.Delete => 0x2E,
        Key.LWin => 0x5B,
        Key.RWin => 0x5C,
        Key.Apps => 0x5D,
        Key.Multiply => 0x6A,
        Key.Add => 0x6B,
        Key.Separator => 0x6C,
        Key.Subtract => 0x6D,
        Key.Decimal => 0x6E,
        Key.Divide => 0x6F,
        Key.NumLock => 0x90,
        Key.Scroll => 0x91,
        Key.LeftShift => 0xA0,
        Key.RightShift => 0xA1,
        Key.LeftCtrl => 0xA2,
        Key.RightCtrl => 0xA3,
        Key.LeftAlt => 0xA4,
        Key.RightAlt => 0xA5,
        Key.OemSemicolon => 0xBA,
        Key.OemPlus => 0xBB,
        Key.OemComma => 0xBC,
        Key.OemMinus => 0xBD,
        Key.OemPeriod => 0xBE,
        Key.OemQuestion => 0xBF,
        Key.OemTilde => 0xC0,
        Key.OemOpenBrackets => 0xDB,
        Key.OemPipe => 0xDC,
        Key.OemCloseBrackets => 0xDD,
        Key.OemQuotes => 0xDE,
        Key.Oem8 => 0xDF,
        Key.OemBackslash => 0xE2,
        _ => 0,
    };

    /// <summary>Vrai pour une touche qui écrit un caractère : lettre, chiffre, ponctuation, espace, pavé numérique.</summary>
    public static bool Ecrit(Key touche) => touche is (>= Key.A and <= Key.Z) or (>= Key.D0 and <= Key.D9)
        or (>= Key.NumPad0 and <= Key.NumPad9) or Key.Space or Key.Multiply or Key.Add or Key.Subtract or Key.Decimal or Key.Divide
        or Key.OemSemicolon or Key.OemPlus or Key.OemComma or Key.OemMinus or Key.OemPeriod or Key.OemQuestion or Key.OemTilde
        or Key.OemOpenBrackets or Key.OemPipe or Key.OemCloseBrackets or Key.OemQuotes or Key.Oem8 or Key.OemBackslash;

    /// <summary>
    /// Vrai quand les modificateurs laissent le caractère tel quel : aucun, Maj seule, ou Ctrl+Alt (AltGr),
    /// qui écrit les caractères de la troisième rangée d'un clavier français.
    /// </summary>
    public static bool EnTexte(KeyModifiers modificateurs)
        => (modificateurs & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) is KeyModifiers.None
            or (KeyModifiers.Control | KeyModifiers.Alt);

    /// <summary>La touche V, par son caractère (AZERTY, QWERTY…) ou par sa place sur le clavier.</summary>
    public static bool EstV(Key touche, PhysicalKey place) => touche == Key.V || place == PhysicalKey.V;
}
