using Spectre.Console;

namespace ElneRel.Relais;

/// <summary>Points d'accroche de l'interface du Remote : les rappels qu'elle renseigne (messages du
/// technicien, consentement, accord, écran noir) et l'état de l'écran noir.</summary>
public static class InterfaceClient
{
    public static Action<string>? MessageTechnicien { get; set; }   // message du technicien
    public static Action<string, string>? MessageTechnicienDe { get; set; }   // variante avec l'origine du message
    public static Func<string, Task<bool>>? Autoriser { get; set; }        // demande de consentement
    public static Func<string, TimeSpan, CancellationToken, Task<ReponseAccord>>? Accord { get; set; }   // demande d'accord avec délai
    public static bool EcranNoirActif => InterfaceDistante.Active?.EcranNoirActif ?? OperatingSystem.IsWindows() && Dialogue.ConfidentialiteActive;
    public static void ArreterEcranNoir() { if (InterfaceDistante.Active is { } i) i.ArreterEcranNoir(); else if (OperatingSystem.IsWindows()) Dialogue.Confidentialite(false); }
    public static Func<bool, bool>? EcranNoirDistant { get; set; }   // bascule de l'écran noir à distance
    public static Func<string, int, double, double, string, bool>? TableauDistant { get; set; }

}
