using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneRel.Relais;

/// <summary>Un échange de processus, élément de la trace d'exécution.</summary>
public sealed record EchangeTrace(
    DateTime Heure, string Origine, int Processus, string Site, string Op,
    string Cible, string Commande, bool Reussi, string Resultat, double Secondes, string Sortie);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(EchangeTrace))]
internal partial class JsonTrace : JsonSerializerContext { }
