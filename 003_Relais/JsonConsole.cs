using System.Text.Json.Serialization;

namespace ElneRel.Relais;

/// <summary>
/// Sérialisation JSON (source generator) des messages de console : <see cref="Requete"/> et
/// <see cref="Reponse"/>. Les champs à leur valeur par défaut ne sont pas écrits.
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Requete))]
[JsonSerializable(typeof(Reponse))]
public sealed partial class JsonConsole : JsonSerializerContext;
