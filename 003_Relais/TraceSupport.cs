using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
namespace ElneRel.Relais
{
using System.Buffers;
public static class TraceSupport
{
/// <summary>
/// Message de la réponse du relais lorsque l'accès est coupé (<see cref="AccesCoupe"/>).
/// </summary>
public const string MessageCoupure = "acces des agents IA et des scripts coupe par le technicien (bouton dans l'onglet Agents IA de ElneRel-Technicien)";

/// <summary>Au-delà, <c>trace-cli.log</c> bascule sur <c>trace-cli.1.log</c> (un seul cran gardé).</summary>
private const long TailleMax = 10L << 20;

/// <summary>Plafond d'une sortie inscrite dans la trace : journal, arbre ou résultat d'une commande peuvent peser
/// des Mo, et la trace sert au diagnostic, pas à l'archivage.</summary>
private const int SortieMax = 4000;

public static bool Actif { get; private set; }

public static bool AccesCoupe => File.Exists(FichierCoupure);

public static string Fichier { get; } = Path.Combine(ModeSupport.DossierDonnees, "trace-cli.log");

/// <summary>Drapeau de coupure de l'accès, posé à côté de la trace.</summary>
public static string FichierCoupure { get; } = Path.Combine(Path.GetDirectoryName(Fichier)!, "ia-coupee");

/// <summary>Même trace, une ligne JSON par échange.</summary>
public static string FichierJson { get; } = Path.ChangeExtension(Fichier, ".jsonl");

private static readonly object Verrou = new();
private static string _origine = "cli";
private static readonly AsyncLocal<string?> SiteCourant = new();
private static readonly AsyncLocal<bool> Muet = new();
private static readonly AsyncLocal<(Requete Requete, long Depart)?> EnAttente = new();
public static void Activer(string origine)
{ Actif = true; _origine = origine; }
public static void Site(string nom) => SiteCourant.Value = nom;

public static void Taire() => Muet.Value = true;

public static void Note(string texte)
{ if (Actif) Ecrire($"{Entete()}  {texte}\n", new EchangeTrace { Heure = DateTime.Now, Origine = _origine, Processus = Environment.ProcessId, Op = "note", Commande = texte }); }

/// <summary>Retient la requête masquée et l'heure d'envoi jusqu'à la réponse.</summary>
internal static void Requete(Requete requete)
{ if (Actif && !Muet.Value) EnAttente.Value = (requete.Masquee(), Stopwatch.GetTimestamp()); }

/// <summary>
/// Écrit le bloc requête -> réponse, sauf pour un <c>put</c> encore prêt, un <c>ping</c> et un <c>journal</c> sans sortie.
/// </summary>
internal static void Reponse(Reponse reponse)
{
if (!Actif || Muet.Value || EnAttente.Value is not var (requete, depart)) return;
if (reponse.Ok && reponse.Pret && requete.Op == "put") return;
EnAttente.Value = null;
if (requete.Op == "ping" || requete.Op == "journal" && reponse.Ok && string.IsNullOrEmpty(reponse.SortieStandard)) return;
var duree = Stopwatch.GetElapsedTime(depart);
Ecrire(Bloc(requete, reponse, null, duree), Echange(requete, reponse, null, duree));
}
/// <summary>Écrit la requête en attente avec le message de l'exception qui l'a interrompue.</summary>
internal static void Echec(Exception e)
{
if (!Actif || Muet.Value || EnAttente.Value is not var (requete, depart)) return;
EnAttente.Value = null;
var duree = Stopwatch.GetElapsedTime(depart);
Ecrire(Bloc(requete, null, e.Message, duree), Echange(requete, null, e.Message, duree));
}

static string Entete() => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  [{_origine} {Environment.ProcessId}]";

static string Bloc(Requete r, Reponse? rep, string? exception, TimeSpan duree)
{
var s = new StringBuilder();
s.Append(Entete()).Append("  ").Append(SiteCourant.Value ?? "?").Append("  >> ").Append(r.Op);
Ajouter(s, "session", r.Session);
if (r.Shell is not null and not "powershell") Ajouter(s, "shell", r.Shell);
Ajouter(s, "chemin", r.Chemin);
Ajouter(s, "vers", r.Vers);
Ajouter(s, "dossier", r.Dossier);
if (r.Pid != 0) Ajouter(s, "pid", r.Pid.ToString(CultureInfo.InvariantCulture));
if (r.Op == "put") Ajouter(s, "taille", r.Taille.ToString("n0", CultureInfo.InvariantCulture));
if (r.Op == "entree")
{
Ajouter(s, "action", r.Action);
Ajouter(s, "bouton", r.Bouton);
if (r.Action is "deplace" or "bas" or "haut" or "molette") Ajouter(s, "position", $"{r.X.ToString("P1", CultureInfo.InvariantCulture)} x {r.Y.ToString("P1", CultureInfo.InvariantCulture)}");
if (r.Touche != 0) Ajouter(s, "touche", $"0x{r.Touche:X2}");
if (r.Texte is not null) Ajouter(s, "texte", "\"" + r.Texte + "\"");
}
s.Append('\n');
if (!string.IsNullOrEmpty(r.Commande)) Indenter(s, r.Commande);
if (!string.IsNullOrEmpty(r.Arguments)) Indenter(s, r.Arguments);
s.Append("    << ");
if (exception is not null)
{
s.Append("ECHEC : ").Append(exception);
}
else if (rep is not null && !rep.Ok)
{
s.Append("ERREUR : ").Append(rep.Erreur);
}
else if (rep is not null)
{
s.Append("ok");
if (r.Op is "exec" or "session-exec" or "lancer") s.Append(", code ").Append(rep.Code);
if (rep.Sha256 is not null) s.Append(", ").Append(rep.Taille.ToString("n0", CultureInfo.InvariantCulture)).Append(" octets");
if (rep.Entrees is { } entrees) s.Append(", ").Append(entrees.Count).Append(" entrees");
if (rep.Processus is { } processus) s.Append(", ").Append(processus.Count).Append(" processus");
if (rep.Systeme is { } systeme) s.Append(", PC ").Append(systeme.Machine).Append(", ").Append(systeme.Utilisateur);
if (rep.Largeur > 0) s.Append(", ecran ").Append(rep.Largeur).Append('x').Append(rep.Hauteur);
if (rep.Tronque) s.Append(", sortie tronquee par la console");
}
s.Append("  (").Append(duree.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)).Append(" s)\n");
if (rep is not null)
{
if (!string.IsNullOrEmpty(rep.SortieStandard)) Indenter(s, Couper(rep.SortieStandard));
if (!string.IsNullOrEmpty(rep.SortieErreur)) Indenter(s, "[stderr] " + Couper(rep.SortieErreur));
}
return s.ToString();
}

/// <summary>
/// Champs nus du .jsonl, parallèles au bloc lisible.
/// </summary>
static EchangeTrace Echange(Requete r, Reponse? rep, string? exception, TimeSpan duree)
{
// Cible : chemin d'un fichier, « vers -> » d'un renommage ; commandes et arguments ont leur colonne.
var cible = r.Op switch
{
"put" => $"{r.Chemin}  ({Octets(r.Taille)})",
"mv" => $"{r.Chemin} -> {r.Vers}",
"kill" => $"processus {r.Pid}",
"entree" => r.Action switch
{
"texte" => $"tape \"{r.Texte}\"",
"touche" => $"touche 0x{r.Touche:X2}",
"molette" => "molette",
"deplace" => $"souris a {r.X.ToString("P0", CultureInfo.InvariantCulture)} x {r.Y.ToString("P0", CultureInfo.InvariantCulture)}",
_ => $"{r.Action} {r.Bouton} a {r.X.ToString("P0", CultureInfo.InvariantCulture)} x {r.Y.ToString("P0", CultureInfo.InvariantCulture)}",
},
_ => r.Chemin ?? r.Dossier ?? "",
};
var cmd = string.Join("\n", new[] { r.Commande, r.Arguments }.Where(t => !string.IsNullOrEmpty(t)));
var resultat = new List<string>();
if (exception is not null) resultat.Add(exception);
else if (rep is not null && !rep.Ok) resultat.Add(rep.Erreur ?? "erreur");
else if (rep is not null)
{
if (r.Op is "exec" or "session-exec" or "lancer") resultat.Add($"code {rep.Code}");
if (rep.Sha256 is not null) resultat.Add(Octets(rep.Taille));
if (rep.Entrees is { } entrees) resultat.Add($"{entrees.Count} entrees");
if (rep.Processus is { } processus) resultat.Add($"{processus.Count} processus");
if (rep.Systeme is { } systeme) resultat.Add($"PC {systeme.Machine}, {systeme.Utilisateur}");
if (rep.Largeur > 0) resultat.Add($"ecran {rep.Largeur}x{rep.Hauteur}");
if (rep.Tronque) resultat.Add("sortie tronquee");
}
var sortie = new StringBuilder();
if (rep is not null)
{
if (!string.IsNullOrEmpty(rep.SortieStandard)) sortie.Append(Couper(rep.SortieStandard.Trim()));
if (!string.IsNullOrEmpty(rep.SortieErreur)) sortie.Append(sortie.Length > 0 ? "\n" : "").Append("[stderr] ").Append(Couper(rep.SortieErreur.Trim()));
}
return new EchangeTrace {
Heure = DateTime.Now,
Origine = _origine,
Processus = Environment.ProcessId,
Site = SiteCourant.Value ?? "",
Op = r.Op,
Cible = cible,
Commande = cmd,
Reussi = exception is null && rep is { Ok: true },
Resultat = string.Join(", ", resultat),
Secondes = Math.Round(duree.TotalSeconds, 1),
Sortie = sortie.ToString(),
};
}

static string Octets(long n) => n switch
{
>= 1 << 20 => (n / (double)(1 << 20)).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " Mo",
>= 1 << 10 => $"{n >> 10} Ko",
_ => $"{n} octets",
};

static void Ajouter(StringBuilder s, string nom, string? valeur)
{ if (!string.IsNullOrEmpty(valeur)) s.Append("  ").Append(nom).Append('=').Append(valeur); }

static string Couper(string texte) =>
texte.Length <= SortieMax ? texte : texte[..SortieMax] + $"\n... ({texte.Length - SortieMax:n0} caracteres de plus)";

static void Indenter(StringBuilder s, string texte)
{ foreach (var ligne in texte.TrimEnd().Replace("\r\n", "\n").Split('\n')) s.Append("       ").Append(ligne).Append('\n'); }

static void Ecrire(string bloc, EchangeTrace echange)
{
lock (Verrou)
{
Ajouter(Fichier, ".1.log", bloc);
Ajouter(FichierJson, ".1.jsonl", JsonSerializer.Serialize(echange, JsonTrace.Default.EchangeTrace) + "\n");
}
}

static void Ajouter(string fichier, string ancien, string texte)
{
try
{
Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
// Pivotage avant l'écriture ; écrasement du cran précédent : un seul reste écrit.
var infos = new FileInfo(fichier);
if (infos.Exists && infos.Length > TailleMax)
File.Move(fichier, Path.ChangeExtension(fichier, ancien), overwrite: true);
// Pas de File.AppendAllText : ouverture avec partage complet.
for (var tentatives = 0; ; tentatives++)
try
{
using var f = new FileStream(fichier, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
f.Write(Encoding.UTF8.GetBytes(texte));
break;
}
catch (IOException) when (tentatives < 5)
{
Thread.Sleep(20);
}
}
catch (Exception)
{ /* la trace ne casse jamais la commande */ }
}

/// <summary>
/// Relit une ligne du .jsonl ; null si elle n'est pas du JSON valide.
/// </summary>
public static EchangeTrace? Lire(string ligne)
{
try { return JsonSerializer.Deserialize(ligne, JsonTrace.Default.EchangeTrace); }
catch (JsonException) { return null; }
}

/// <summary>
/// Affiche la fin de la trace (16 Ko), puis la suit avec <c>--suivre</c> ou <c>-f</c>.
/// </summary>
public static async Task<int> AfficherAsync(string[] args, CancellationToken jeton)
{
Console.OutputEncoding = Encoding.UTF8;
Console.Error.WriteLine($"trace : {Fichier}");

long position = 0;
if (File.Exists(Fichier))
position = Math.Max(0, new FileInfo(Fichier).Length - 16384);

// Première passe : les 16 derniers Ko. Les passes suivantes, avec --suivre : les nouveaux octets.
do
{
if (File.Exists(Fichier))
{
using var flux = new FileStream(Fichier, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
if (flux.Length < position) position = 0; // remis à plat entre deux passes
flux.Position = position;
using var lecteur = new StreamReader(flux, Encoding.UTF8);
Console.Write(await lecteur.ReadToEndAsync(jeton));
position = flux.Length;
}

if (!args.Contains("--suivre") && !args.Contains("-f"))
break;

try { await Task.Delay(500, jeton); }
catch (OperationCanceledException) { break; }
}
while (true);

return 0;
}
}

/// <remarks>
/// Un échange de la trace, une ligne de <see cref="TraceSupport.FichierJson"/>.
/// </remarks>
public sealed record EchangeTrace
{
public DateTime Heure { get; init; }
public string Origine { get; init; } = "";
public int Processus { get; init; }
public string Site { get; init; } = "";
public string Op { get; init; } = "";
public string Cible { get; init; } = "";
public string Commande { get; init; } = "";
public bool Reussi { get; init; }
public string Resultat { get; init; } = "";
public double Secondes { get; init; }
public string Sortie { get; init; } = "";
}
}
