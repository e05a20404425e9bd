using Avalonia.Input;

namespace ElneRel.Remote;

/// <summary>
/// Traduction des touches physiques Avalonia en scancodes Windows (jeu 1), avec le
/// drapeau des touches étendues. Toute la logique de traduction est ici pour rester
/// testable sans Win32.
/// </summary>
public static class Scancodes
{
    /// <summary>
    /// Scancode d'une touche physique, avec le drapeau étendu Windows (touches à préfixe
    /// qui partagent leur code avec une touche du pavé numérique ou de la zone principale).
    /// Une touche inconnue donne (0, false).
    /// </summary>
    public static (int Scan, bool Etendue) De(PhysicalKey touche) => touche switch
    {
        // Zone alphanumérique, rangée par rangée.
        PhysicalKey.Escape => (1, false),
        >= PhysicalKey.Digit1 and <= PhysicalKey.Digit9 => (2 + (touche - PhysicalKey.Digit1), false),
        PhysicalKey.Digit0 => (11, false),
        PhysicalKey.Minus => (12, false),
        PhysicalKey.Equal => (13, false),
        PhysicalKey.Backspace => (14, false),
        PhysicalKey.Tab => (15, false),
        PhysicalKey.Q => (16, false),
        PhysicalKey.W => (17, false),
        PhysicalKey.E => (18, false),
        PhysicalKey.R => (19, false),
        PhysicalKey.T => (20, false),
        PhysicalKey.Y => (21, false),
        PhysicalKey.U => (22, false),
        PhysicalKey.I => (23, false),
        PhysicalKey.O => (24, false),
        PhysicalKey.P => (25, false),
        PhysicalKey.BracketLeft => (26, false),
        PhysicalKey.BracketRight => (27, false),
        PhysicalKey.Enter => (28, false),
        PhysicalKey.ControlLeft => (29, false),
        PhysicalKey.A => (30, false),
        PhysicalKey.S => (31, false),
        PhysicalKey.D => (32, false),
        PhysicalKey.F => (33, false),
        PhysicalKey.G => (34, false),
        PhysicalKey.H => (35, false),
        PhysicalKey.J => (36, false),
        PhysicalKey.K => (37, false),
        PhysicalKey.L => (38, false),
        PhysicalKey.Semicolon => (39, false),
        PhysicalKey.Quote => (40, false),
        PhysicalKey.Backquote => (41, false),
        PhysicalKey.ShiftLeft => (42, false),
        PhysicalKey.Backslash => (43, false),
        PhysicalKey.Z => (44, false),
        PhysicalKey.X => (45, false),
        PhysicalKey.C => (46, false),
        PhysicalKey.V => (47, false),
        PhysicalKey.B => (48, false),
        PhysicalKey.N => (49, false),
        PhysicalKey.M => (50, false),
        PhysicalKey.Comma => (51, false),
        PhysicalKey.Period => (52, false),
        PhysicalKey.Slash => (53, false),
        PhysicalKey.ShiftRight => (54, false),
        PhysicalKey.NumPadMultiply => (55, false),
        PhysicalKey.AltLeft => (56, false),
        PhysicalKey.Space => (57, false),
        PhysicalKey.CapsLock => (58, false),
        // Touches de fonction F1-F10, verrouillages et pavé numérique.
        >= PhysicalKey.F1 and <= PhysicalKey.F10 => (59 + (touche - PhysicalKey.F1), false),
        PhysicalKey.NumLock => (69, false),
        PhysicalKey.ScrollLock => (70, false),
        PhysicalKey.NumPad7 => (71, false),
        PhysicalKey.NumPad8 => (72, false),
        PhysicalKey.NumPad9 => (73, false),
        PhysicalKey.NumPadSubtract => (74, false),
        PhysicalKey.NumPad4 => (75, false),
        PhysicalKey.NumPad5 => (76, false),
        PhysicalKey.NumPad6 => (77, false),
        PhysicalKey.NumPadAdd => (78, false),
        PhysicalKey.NumPad1 => (79, false),
        PhysicalKey.NumPad2 => (80, false),
        PhysicalKey.NumPad3 => (81, false),
        PhysicalKey.NumPad0 => (82, false),
        PhysicalKey.NumPadDecimal => (83, false),
        // Clavier international ISO, F11-F24 et touches japonaises.
        PhysicalKey.IntlBackslash => (86, false),
        PhysicalKey.F11 => (87, false),
        PhysicalKey.F12 => (88, false),
        >= PhysicalKey.F13 and <= PhysicalKey.F23 => (100 + (touche - PhysicalKey.F13), false),
        PhysicalKey.KanaMode => (112, false),
        PhysicalKey.IntlRo => (115, false),
        PhysicalKey.F24 => (118, false),
        PhysicalKey.Convert => (121, false),
        PhysicalKey.NonConvert => (123, false),
        PhysicalKey.IntlYen => (125, false),
        // Touches étendues.
        PhysicalKey.NumPadEnter => (28, true),
        PhysicalKey.ControlRight => (29, true),
        PhysicalKey.NumPadDivide => (53, true),
        PhysicalKey.PrintScreen => (55, true),
        PhysicalKey.AltRight => (56, true),
        PhysicalKey.Home => (71, true),
        PhysicalKey.ArrowUp => (72, true),
        PhysicalKey.PageUp => (73, true),
        PhysicalKey.ArrowLeft => (75, true),
        PhysicalKey.ArrowRight => (77, true),
        PhysicalKey.End => (79, true),
        PhysicalKey.ArrowDown => (80, true),
        PhysicalKey.PageDown => (81, true),
        PhysicalKey.Insert => (82, true),
        PhysicalKey.Delete => (83, true),
        PhysicalKey.MetaLeft => (91, true),
        PhysicalKey.MetaRight => (92, true),
        PhysicalKey.ContextMenu => (93, true),
        _ => (0, false)
    };

    /// <summary>
    /// Touches de verrouillage (Verr. Maj, Verr. Num, Arrêt défil), hors touches étendues.
    /// </summary>
    public static bool EstVerrou(int scan, bool etendue)
        => !etendue && scan is 58 or 69 or 70;
}
