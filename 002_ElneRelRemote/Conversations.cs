using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// La conversation du PC aidé avec chaque technicien connecté, par clé de session. Les messages arrivent
/// relayés sur le fil d'interface.
/// </summary>
public static class Conversations
{
    private static readonly Dictionary<string, List<Message>> _fils = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Un message du technicien (DuTechnicien) ou de la personne aidée.</summary>
    public sealed record Message(string Texte, bool DuTechnicien);

    /// <summary>Un message nouveau, avec la clé de la session.</summary>
    public static event Action<string, Message>? Nouveau;

    /// <summary>Les messages du technicien pas encore lus.</summary>
    public static int NonLusTotal { get; private set; }

    /// <summary>Reçoit les messages des techniciens.</summary>
    public static void Installer()
        => InterfaceClient.MessageTechnicienDe = (cle, texte)
            => Dispatcher.UIThread.Post(() => Ajouter(cle, new Message(texte, DuTechnicien: true)));

    /// <summary>Les messages échangés avec ce technicien, du plus ancien au plus récent.</summary>
    public static IReadOnlyList<Message> De(string cle)
        => _fils.TryGetValue(cle, out var fil) ? [.. fil] : [];

    /// <summary>Répond au technicien de cette session.</summary>
    public static void Envoyer(string cle, string texte)
    {
        AssistancePonctuelle.RepondreAuTechnicien(texte, cle);
        Ajouter(cle, new Message(texte, DuTechnicien: false));
    }

    /// <summary>Tout a été vu.</summary>
    public static void ToutLu() => NonLusTotal = 0;

    private static void Ajouter(string cle, Message message)
    {
        if (!_fils.TryGetValue(cle, out var fil))
            _fils[cle] = fil = [];
        fil.Add(message);
        if (message.DuTechnicien) NonLusTotal++;
        Nouveau?.Invoke(cle, message);
    }
}
