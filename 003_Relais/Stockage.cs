using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// Accès aux données des registres. C'est l'outil de lecture et d'écriture
/// des comptes, des sessions, des entreprises, des demandes et du fonds
/// des logos.
/// <para/>
/// Selon ce qu'on lui demande :
/// <para/>
/// - <b>en fichiers</b> — le mode simple, celui d'une machine toute seule : les
/// données dans des fichiers à côté du programme ;
/// - <b>en base de données</b> — quand on a dit où, par la variable d'environnement
/// <c>ELNEREL_BASE</c>.
/// <para/>
/// Le reste du programme ne sait pas dans quel monde il vit : il demande
/// « mes comptes », on les lui donne. C'est ce qui fait tenir ensemble un
/// seul programme, une machine seule, et un parc entier occupé à la même chose.
/// <para/>
/// Deux règles pour tout le monde :
/// <para/>
/// - réécrire l'objet entier plutôt que le bricoler, pour qu'un fichier ne
/// soit jamais moitié fait ;
/// - ne lire et n'écrire tout ce qui vit que par ici, pour qu'une requête et
/// une autre ne se marchent pas dessus.
/// </summary>
public abstract class Stockage {
    /// <summary>Le stockage d'une entreprise dans le parc : sa base à elle,
    /// ou ce qui tient lieu de base.</summary>
    public const string Variable = "ELNEREL_BASE";

    private static readonly Lazy<Stockage?> Base =
        new(() => { string? c = Environment.GetEnvironmentVariable(Variable); return c is {Length: > 0} ? new StockageBase(c) : null; });

    private static readonly StockageFichiers Fichiers = new();

    protected static readonly JsonSerializerOptions Indente = new() {WriteIndented = true};

    public static Stockage Courant => Base.Value ?? Fichiers;

    public abstract Dictionary<string, T> LireDictionnaire<T>(string collection, string fichier);
    public abstract void EcrireDictionnaire<T>(string collection, string fichier, IReadOnlyDictionary<string, T> elements);

    public abstract List<T> LireListe<T>(string collection, string fichier);
    public abstract void EcrireListe<T>(string collection, string fichier, IReadOnlyList<T> elements, Func<T, string>? cle = null);

    public abstract void AjouterLigne(string fichier, string ligne);
    public abstract IReadOnlyList<string> Lignes(string fichier);
    public abstract byte[]? LireOctets(string fichier);
    public abstract void EcrireOctets(string fichier, byte[] octets);
    public abstract void GarderOctets(string dossier, IReadOnlySet<string> garder);

    /// <summary>Les objets gérés comme des objets JSON d'un seul tenant.</summary>
    public static class Collection {
        public const string Comptes = "comptes";
        public const string Sessions = "sessions";
        public const string Demandes = "demandes";
        public const string Entreprises = "entreprises";
        public const string Annuaire = "annuaire";
        public const string Inscriptions = "inscriptions";
        public const string Statistiques = "stats";
        public const string Avatars = "avatars";

        public const string Historique = "historique";
        public const string Photos = "photos";
        public const string Reprises = "reprises";

        public static readonly string[] Objets = {Comptes, Sessions, Demandes, Entreprises, Annuaire, Inscriptions, Statistiques, Avatars};
    }

    protected static Dictionary<string, T> SansCasse<T>(IDictionary<string, T>? d) =>
        d == null ? new(StringComparer.OrdinalIgnoreCase) : new(d, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Les fichiers à côté du programme, comme hier. C'est le mode d'une
/// machine toute seule, les configurations des postes compris.</summary>
public sealed class StockageFichiers : Stockage {
    public override Dictionary<string, T> LireDictionnaire<T>(string collection, string fichier) =>
        SansCasse(FichierAtomique.LireJson<Dictionary<string, T>>(fichier, null, n => Console.Error.WriteLine(n)));

    public override void EcrireDictionnaire<T>(string collection, string fichier, IReadOnlyDictionary<string, T> elements) =>
        FichierAtomique.EcrireJson(fichier, elements, Indente);

    public override List<T> LireListe<T>(string collection, string fichier) =>
        FichierAtomique.LireJson<List<T>>(fichier, null, n => Console.Error.WriteLine(n)) ?? new();

    public override void EcrireListe<T>(string collection, string fichier, IReadOnlyList<T> elements, Func<T, string>? cle = null) =>
        FichierAtomique.EcrireJson(fichier, elements, Indente);

    public override void AjouterLigne(string fichier, string ligne) => File.AppendAllText(fichier, ligne + "\n");

    public override IReadOnlyList<string> Lignes(string fichier) => File.Exists(fichier) ? File.ReadAllLines(fichier) : Array.Empty<string>();

    public override byte[]? LireOctets(string fichier) => File.Exists(fichier) ? File.ReadAllBytes(fichier) : null;
    public override void EcrireOctets(string fichier, byte[] octets) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fichier))!);
        File.WriteAllBytes(fichier, octets);
    }

    public override void GarderOctets(string dossier, IReadOnlySet<string> garder) {
        foreach (string f in Directory.Exists(dossier) ? Directory.GetFiles(dossier) : Array.Empty<string>()) {
            if (!garder.Contains(Path.GetFileName(f))) File.Delete(f);
        }
    }
}
