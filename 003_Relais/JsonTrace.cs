using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneRel.Relais;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(EchangeTrace))]
internal partial class JsonTrace : JsonSerializerContext { }
