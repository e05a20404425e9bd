using System.Text.Json.Serialization;
using OngletsFenetre;

namespace ElneRel.Relais;

/// <summary>
/// Source generator de serialisation JSON des onglets (HMI persistant).
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(List<Onglet>))]
internal partial class JsonOnglets : JsonSerializerContext;
