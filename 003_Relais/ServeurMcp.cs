namespace ElneRel.Relais;

/// <summary>Le serveur MCP des agents IA : ici, la lecture des touches nommées qu'il partage
/// avec la console.</summary>
public static partial class ServeurMcp
{
    /// <summary>Les noms de touches et de modificateurs, en codes VK.</summary>
    private static readonly Dictionary<string, int> NomsTouches = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl"] = 0x11, ["control"] = 0x11, ["shift"] = 0x10, ["maj"] = 0x10, ["alt"] = 0x12,
        ["win"] = 0x5B, ["windows"] = 0x5B, ["esc"] = 0x1B, ["escape"] = 0x1B, ["echap"] = 0x1B,
        ["enter"] = 0x0D, ["entree"] = 0x0D, ["return"] = 0x0D, ["tab"] = 0x09, ["space"] = 0x20, ["espace"] = 0x20,
        ["backspace"] = 0x08, ["bs"] = 0x08, ["del"] = 0x2E, ["delete"] = 0x2E, ["suppr"] = 0x2E,
        ["ins"] = 0x2D, ["insert"] = 0x2D, ["up"] = 0x26, ["down"] = 0x28, ["left"] = 0x25, ["right"] = 0x27,
        ["home"] = 0x24, ["end"] = 0x23, ["pgup"] = 0x21, ["pageup"] = 0x21, ["pgdn"] = 0x22, ["pagedown"] = 0x22,
        ["apps"] = 0x5D, ["menu"] = 0x5D, ["prtsc"] = 0x2C, ["capslock"] = 0x14,
    };

    /// <summary>Un accord en noms de touches séparés par <c>+</c> (<c>ctrl+shift+esc</c>, <c>alt+f4</c>,
    /// <c>ctrl+s</c>) en codes VK, dans l'ordre ; <see cref="ArgumentException"/> pour un nom inconnu.</summary>
    public static List<int> CodesTouches(string accord)
    {
        var codes = new List<int>();
        foreach (var nom in accord.Split('+', StringSplitOptions.TrimEntries))
        {
            if (NomsTouches.TryGetValue(nom, out var vk))
                codes.Add(vk);
            else if (nom.Length == 1 && char.IsAsciiLetterOrDigit(nom[0]))
                codes.Add(char.ToUpperInvariant(nom[0]));
            else if (nom.Length >= 2 && nom[0] is 'F' or 'f' && int.TryParse(nom[1..], out var f) && f is >= 1 and <= 24)
                codes.Add(0x6F + f);  // F1 = 0x70
            else
                throw new ArgumentException($"touche inconnue : « {nom} »");
        }
        return codes;
    }
}
