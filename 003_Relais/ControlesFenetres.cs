using System.Text.Json;
using System.Text.Json.Serialization;
using Spectre.Console;
using JsonException = System.Text.Json.JsonException;

namespace ElneRel.Relais;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(List<ControlesFenetres.Controle>))]
internal partial class JsonControles : JsonSerializerContext;

internal static class ControlesFenetres
{
    /// <summary>
    /// Contrôle d'une fenêtre.
    /// </summary>
    /// <param name="Profondeur">Profondeur du contrôle dans l'arbre.</param>
    /// <param name="Handle">Handle du contrôle.</param>
    /// <param name="Classe">Nom class window du contrôle.</param>
    /// <param name="Texte">Texte affiché dans le contrôle.</param>
    /// <param name="X">Coordonnées X du contrôle.</param>
    /// <param name="Y">Coordonnées Y du contrôle.</param>
    /// <param name="Largeur">Largeur du contrôle.</param>
    /// <param name="Hauteur">Hauteur du contrôle.</param>
    /// <param name="Visible">True pour contrôle visible sinon False.</param>
    /// <param name="Actif">True pour contrôle actif sinon False.</param>
    public record Controle(
        int Profondeur,
        long Handle,
        string Classe,
        string Texte,
        int X,
        int Y,
        int Largeur,
        int Hauteur,
        bool Visible,
        bool Actif);
}
