using System.Collections.Concurrent;

namespace ElneRel.Relais;

/// <summary>Un service a publier : nom et cible TCP ou UDP.</summary>
public sealed record Service(string Nom, string Cible, bool Udp, bool EstConsole = false)
{
/// <summary>
/// <c>--service pompe=automate.example:502</c> : sans port, la 502 Modbus.
/// </summary>
public (string Hote, int Port) SeparerCible(int portDefaut = 502)
{
var morceaux = Cible.Split(':');
return (morceaux[0], morceaux.Length > 1 ? int.Parse(morceaux[1]) : portDefaut);
}
/// <summary>Port <i>local</i> : la cible n'est alors qu'un numero de port de cet hote.</summary>
public int PortLocal => int.Parse(Cible);
}
/// <summary>
/// Configuration du binaire : un mode suivi de drapeaux <c>--nom valeur</c>.
/// </summary>
sealed public class Configuration
{
public IReadOnlyList<Service> Services => _services;
private readonly List<(string Nom, string Valeur)> _options = new();
/// <summary>Ajoute un service apres l'analyse.</summary>
public void AjouterService(Service service) => _services.Add(service);
public string Mode { get; private set; } = "";
private readonly List<Service> _services = new();
public static Configuration Analyser(IReadOnlyList<string> args)
{
var configuration = new Configuration { Mode = args.Count > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? args[0] : "" };
{
var i = configuration.Mode.Length > 0 ? 1 : 0;
while (i < args.Count)
{
if (args[i].StartsWith("--", StringComparison.Ordinal))
{
var suivant = (i + 1) < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal);
configuration._options.Add((args[i][2..], suivant ? args[++i] : ""));
}
i = i + 1;
}
}
var services = new List<Service>();
foreach (var (nom, valeur) in configuration._options)
{
var udp = nom.Equals("service-udp", StringComparison.OrdinalIgnoreCase);
if (!udp && !nom.Equals("service", StringComparison.OrdinalIgnoreCase)) continue;
var parties = valeur.Split('=', 2);
if (parties.Length != 2 || parties[0].Length == 0 || parties[1].Length == 0)
throw new ArgumentException($"--{nom} attendu sous la forme gauche=droite, recu : {valeur}");
services.Add(new Service(parties[0].Trim(), parties[1].Trim(), udp));
}
configuration._services.AddRange(services);
return configuration;
}
public string Texte(string nom, string defaut = "") { foreach (var (n, v) in _options) if (n.Equals(nom, StringComparison.OrdinalIgnoreCase)) return v.Length > 0 ? v : defaut; return defaut; }
public string? TexteOuNull(string nom) { foreach (var (n, v) in _options) if (n.Equals(nom, StringComparison.OrdinalIgnoreCase) && v.Length > 0) return v; return null; }
public bool Drapeau(string nom) { foreach (var (n, _) in _options) if (n.Equals(nom, StringComparison.OrdinalIgnoreCase)) return true; return false; }
public int Entier(string nom, int defaut) => int.TryParse(TexteOuNull(nom), out var valeur) ? valeur : defaut;
public void ExigerServices() { if (Services.Count == 0) throw new ArgumentException("au moins un --service ou --service-udp est necessaire"); }
/// <summary>Reconstitue la ligne de commande.</summary>
public string Reconstituer()
{
var morceaux = new List<string> { Mode };
foreach (var (n, v) in _options)
{
morceaux.Add("--" + n);
// Une valeur contenant des espaces se met entre guillemets.
if (v.Length > 0) morceaux.Add(v.Contains(' ') ? "\"" + v + "\"" : v);
}
return string.Join(' ', morceaux);
}
}
