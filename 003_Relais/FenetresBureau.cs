using System.Text.Json.Serialization;

namespace ElneRel.Relais;

/// <summary>Les fenêtres du bureau du PC, telles que la console les reçoit (op <c>fenetres</c>).</summary>
public static class FenetresBureau
{
    /// <summary>Une fenêtre du bureau, placée en pixels de l'écran.</summary>
    /// <param name="Titre">Le titre de la fenêtre.</param>
    /// <param name="Classe">Sa classe de fenêtre.</param>
    /// <param name="Processus">Le nom du processus qui la possède.</param>
    /// <param name="Reduite">Vrai quand elle est réduite.</param>
    /// <param name="PremierPlan">Vrai pour la fenêtre au premier plan.</param>
    public sealed record Fenetre(string Titre, string Classe, int Pid, string Processus, int X, int Y, int Largeur, int Hauteur,
        bool Visible, bool Reduite, bool PremierPlan);
}

/// <summary>Sérialisation JSON de la liste des fenêtres.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(List<FenetresBureau.Fenetre>))]
internal partial class JsonFenetres : JsonSerializerContext;
