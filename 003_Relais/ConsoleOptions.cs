namespace ElneRel.Relais;

/// <summary>La console de support de ce PC : son site, la lecture seule et le journal des commandes reçues.</summary>
public sealed record ConsoleOptions(string Site, bool LectureSeule, JournalConsole Journal);
