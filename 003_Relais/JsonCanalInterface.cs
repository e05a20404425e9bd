using System.Text.Json.Serialization;

namespace ElneRel.Relais;

/// <summary>Contexte JSON des lignes du canal d'interface, généré à la construction.</summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(CanalInterface.Ligne))]
internal partial class JsonCanalInterface : JsonSerializerContext { }
