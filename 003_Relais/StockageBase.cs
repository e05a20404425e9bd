/*
 * Keeps the registers in a database through Entity Framework Core: PostgreSQL when built from a
 * connection string, or whatever provider the given options name. Each JSON collection is a table
 * of key and raw JSON rows, mirrored in a per-collection cache that Charger fills once and
 * Appliquer keeps in step with every write. The first touch of a collection, of the journal or of
 * the photo folder copies in what file mode left behind, unless a row in reprises says it was
 * already done. Every overriding method holds _verrou, so the cache and the one-shot flags only
 * change under that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ElneRel.Relais;

/// <summary>La même chose, en base de données — PostgreSQL, ou son propre fichier.</summary>
public sealed class StockageBase : Stockage {
    /// <summary>
    /// No context is kept between calls; Ouvrir builds a fresh, short-lived one from these options
    /// each time.
    /// </summary>
    private readonly DbContextOptions<ContexteBase> _options;

    public StockageBase(string chaine) : this(new DbContextOptionsBuilder<ContexteBase>().UseNpgsql(chaine).Options) { }

    public StockageBase(DbContextOptions<ContexteBase> options) {
        _options = options;
        using ContexteBase ctx = Ouvrir();
        // On PostgreSQL the tables are created by hand with IF NOT EXISTS, matching the columns
        // mapped in OnModelCreating; other providers get the schema from the model through
        // EnsureCreated.
        if (ctx.Database.IsNpgsql()) {
            foreach (string table in Collection.Objets) {
                ctx.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS " + table + " (cle text PRIMARY KEY, donnees jsonb NOT NULL, modifie timestamptz NOT NULL)");
            }
            ctx.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS historique (id bigserial PRIMARY KEY, quand timestamptz NOT NULL, texte text NOT NULL)");
            ctx.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS photos (nom text PRIMARY KEY, octets bytea NOT NULL)");
            ctx.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS reprises (nom text PRIMARY KEY, quand timestamptz NOT NULL)");
        } else {
            ctx.Database.EnsureCreated();
        }
    }

    private ContexteBase Ouvrir() => new(_options);

    /// <summary>Ce qui a déjà été repris sous ce nom.</summary>
    private static bool Reprise(ContexteBase ctx, string nom) => ctx.Reprises.Any(r => r.Nom == nom);

    /// <summary>
    /// Idempotent, and saves at once, so the mark survives even if a later step fails.
    /// </summary>
    private static void NoterReprise(ContexteBase ctx, string nom) {
        if (Reprise(ctx, nom)) return;
        ctx.Reprises.Add(new RepriseFaite {Nom = nom, Quand = DateTime.UtcNow});
        ctx.SaveChanges();
    }

    // l'objet modifié au passage plutôt qu'écrasé : la clé, pas l'objet, tient lieu
    // d'identité, et on n'a pas à savoir l'écrire pour vider une ligne de sa table
    private readonly Lock _verrou = new();
    /// <summary>
    /// Collection name to a case-insensitive map of key to (key as stored, raw JSON); the stored
    /// key keeps the exact case found in the table.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, (string Cle, string Donnees)>> _cache = new();
    /// <summary>
    /// Set before the work is attempted, so each take-over runs at most once per instance.
    /// </summary>
    private bool _historiqueRepris;
    private bool _photosReprises;

    /// <summary>
    /// A collection with rows, or with no file to read, is marked as taken over without reading
    /// anything. Example: empty table, comptes file present, no reprises row: the file is parsed,
    /// Appliquer inserts its entries, then the mark is written.
    /// </summary>
    private Dictionary<string, (string Cle, string Donnees)> Charger(string collection, string fichier, bool liste) {
        if (_cache.TryGetValue(collection, out Dictionary<string, (string Cle, string Donnees)>? d)) return d;
        d = new(StringComparer.OrdinalIgnoreCase);
        bool reprise;
        using (ContexteBase ctx = Ouvrir()) {
            foreach (LigneObjet l in ctx.Set<LigneObjet>(collection).AsNoTracking()) d[l.Cle] = (l.Cle, l.Donnees);
            reprise = Reprise(ctx, collection);
            // une première ouverture après avoir quitté le mode fichiers :
            // eux reprennent la main sur une base restée vide, une fois
            if (!reprise && (d.Count > 0 || !File.Exists(fichier))) {
                NoterReprise(ctx, collection);
                reprise = true;
            }
        }
        if (!reprise) {
            var voulu = new Dictionary<string, string>();
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(fichier));
            // une liste garde son ordre dans sa clé, un dictionnaire la sienne
            if (liste && doc.RootElement.ValueKind == JsonValueKind.Array) {
                int i = 0;
                // Elements get keys 000000000, 000000001 and so on, so sorting by key restores
                // file order. If the root has the wrong kind, voulu stays empty and the collection
                // is only marked.
                foreach (JsonElement e in doc.RootElement.EnumerateArray()) voulu[Rang(i++)] = e.GetRawText();
            } else if (!liste && doc.RootElement.ValueKind == JsonValueKind.Object) {
                foreach (JsonProperty p in doc.RootElement.EnumerateObject()) voulu[p.Name] = p.Value.GetRawText();
            }
            Appliquer(collection, d, voulu);
            using ContexteBase ctx = Ouvrir();
            NoterReprise(ctx, collection);
        }
        // Cached only once the table and the mark are in place; later calls never read the table
        // again.
        _cache[collection] = d;
        return d;
    }

    /// <summary>
    /// Nine zero-padded digits, e.g. 7 gives "000000007", so ordinal order equals numeric order up
    /// to 999,999,999.
    /// </summary>
    private static string Rang(int i) => i.ToString("D9", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Rend la table égale — ni de trop, ni pas assez ; changer une collection
    /// de forme se fait ici, pas en passant par-dessus l'autre.</summary>
    private void Appliquer(string collection, Dictionary<string, (string Cle, string Donnees)> lignes, Dictionary<string, string> voulu) {
        // One timestamp for every row written in this call.
        DateTime quand = DateTime.UtcNow;
        using ContexteBase ctx = Ouvrir();
        DbSet<LigneObjet> t = ctx.Set<LigneObjet>(collection);
        bool change = false;
        // Ordinal here while lignes ignores case: stored "Alice" against wanted "alice" is
        // deleted, then re-added under the new case.
        HashSet<string> exactes = new(voulu.Keys, StringComparer.Ordinal);
        foreach ((string cle, (string Cle, string Donnees) ligne) in lignes.Where(l => !exactes.Contains(l.Value.Cle)).ToList()) {
            // Deletes by key without loading the row; the data value given is never read.
            t.Remove(new() {Cle = ligne.Cle, Donnees = "{}"});
            lignes.Remove(cle);
            change = true;
        }
        foreach ((string cle, string donnees) in voulu) {
            // Rows whose raw JSON text is unchanged are skipped, so a rewrite touches only what
            // differs.
            if (lignes.TryGetValue(cle, out (string Cle, string Donnees) ligne) && ligne.Donnees == donnees) continue;
            var l = new LigneObjet {Cle = cle, Donnees = donnees, Modifie = quand};
            if (lignes.ContainsKey(cle)) t.Update(l);
            else t.Add(l);
            lignes[cle] = (cle, donnees);
            change = true;
        }
        if (!change) return;
        try {
            ctx.SaveChanges();
        } catch {
            // lignes was already changed in memory; dropping it makes the next Charger reload from
            // the table.
            _cache.Remove(collection);
            throw;
        }
    }

    public override Dictionary<string, T> LireDictionnaire<T>(string collection, string fichier) {
        lock (_verrou) {
            var d = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            // Keys come from the stored case, not from the cache key.
            foreach ((string Cle, string Donnees) c in Charger(collection, fichier, false).Values) d[c.Cle] = JsonSerializer.Deserialize<T>(c.Donnees)!;
            return d;
        }
    }

    public override void EcrireDictionnaire<T>(string collection, string fichier, IReadOnlyDictionary<string, T> elements) {
        // Two keys differing only by case make ToDictionary throw before anything is written.
        lock (_verrou) Appliquer(collection, Charger(collection, fichier, false), elements.ToDictionary(e => e.Key, e => JsonSerializer.Serialize(e.Value), StringComparer.OrdinalIgnoreCase));
    }

    public override List<T> LireListe<T>(string collection, string fichier) {
        // With Rang keys, ordinal key order is list order; with a custom cle it is the order of
        // those keys.
        lock (_verrou) return Charger(collection, fichier, true).Values.OrderBy(l => l.Cle, StringComparer.Ordinal).Select(l => JsonSerializer.Deserialize<T>(l.Donnees)!).ToList();
    }

    public override void EcrireListe<T>(string collection, string fichier, IReadOnlyList<T> elements, Func<T, string>? cle = null) {
        // Without cle the index is the key, so inserting x before [a, b] rewrites row 0 to x and
        // row 1 to a, and adds row 2 for b; a cle keeps each element on its own row.
        lock (_verrou) Appliquer(collection, Charger(collection, fichier, true), elements.Select((e, i) => (Cle: cle?.Invoke(e) ?? Rang(i), Donnees: JsonSerializer.Serialize(e))).ToDictionary(l => l.Cle, l => l.Donnees, StringComparer.OrdinalIgnoreCase));
    }

    private void ReprendreHistorique(ContexteBase ctx, string fichier) {
        if (_historiqueRepris) return;
        _historiqueRepris = true;
        if (Reprise(ctx, Collection.Historique)) return;
        // Only into an empty journal; empty lines are dropped and all imported lines share one
        // timestamp.
        if (File.Exists(fichier) && !ctx.Historique.Any()) {
            DateTime quand = DateTime.UtcNow;
            ctx.Historique.AddRange(File.ReadLines(fichier).Where(l => l.Length > 0).Select(l => new LigneJournal {Quand = quand, Texte = l}));
            ctx.SaveChanges();
        }
        NoterReprise(ctx, Collection.Historique);
    }

    public override void AjouterLigne(string fichier, string ligne) {
        lock (_verrou) {
            using ContexteBase ctx = Ouvrir();
            // Runs first, so old lines are in the table before the new one is added.
            ReprendreHistorique(ctx, fichier);
            ctx.Historique.Add(new LigneJournal {Quand = DateTime.UtcNow, Texte = ligne});
            ctx.SaveChanges();
        }
    }

    public override IReadOnlyList<string> Lignes(string fichier) {
        lock (_verrou) {
            using ContexteBase ctx = Ouvrir();
            ReprendreHistorique(ctx, fichier);
            // Ordered by Id, the database-generated key.
            return [.. ctx.Historique.AsNoTracking().OrderBy(l => l.Id).Select(l => l.Texte)];
        }
    }

    private void ReprendrePhotos(ContexteBase ctx, string dossier) {
        // For the logo folder nothing is copied and the flag stays unset, so a later call with
        // another folder can still do the take-over.
        if (_photosReprises || Logos.EstDossier(dossier)) return;
        _photosReprises = true;
        if (Reprise(ctx, Collection.Photos)) return;
        if (Directory.Exists(dossier) && !ctx.Photos.Any()) {
            ctx.Photos.AddRange(Directory.GetFiles(dossier).Select(f => new Photo {Nom = Path.GetFileName(f), Octets = File.ReadAllBytes(f)}));
            ctx.SaveChanges();
        }
        NoterReprise(ctx, Collection.Photos);
    }

    public override byte[]? LireOctets(string fichier) {
        lock (_verrou) {
            using ContexteBase ctx = Ouvrir();
            // Rows are keyed by file name only; the folder matters only for the take-over, so
            // same-named files in two folders share one row.
            ReprendrePhotos(ctx, Path.GetDirectoryName(Path.GetFullPath(fichier))!);
            return ctx.Photos.AsNoTracking().Where(p => p.Nom == Path.GetFileName(fichier)).Select(p => p.Octets).FirstOrDefault();
        }
    }

    public override void EcrireOctets(string fichier, byte[] octets) {
        lock (_verrou) {
            using ContexteBase ctx = Ouvrir();
            ReprendrePhotos(ctx, Path.GetDirectoryName(Path.GetFullPath(fichier))!);
            string nom = Path.GetFileName(fichier);
            // Updates the row in place when found, otherwise inserts it.
            Photo? p = ctx.Photos.Find(nom);
            if (p != null) p.Octets = octets;
            else ctx.Photos.Add(new Photo {Nom = nom, Octets = octets});
            ctx.SaveChanges();
        }
    }

    public override void GarderOctets(string dossier, IReadOnlySet<string> garder) {
        lock (_verrou) {
            using ContexteBase ctx = Ouvrir();
            ReprendrePhotos(ctx, dossier);
            // le dossier des logos ne mêle pas ses noms à ceux des photos
            bool logos = Logos.EstDossier(dossier);
            // Filters in memory; rows of the other kind are untouched. Example: keeping {a.png} in
            // the logo folder deletes only logo-named rows other than a.png.
            ctx.Photos.RemoveRange(ctx.Photos.AsEnumerable().Where(p => Logos.EstNom(p.Nom) == logos && !garder.Contains(p.Nom)).ToList());
            ctx.SaveChanges();
        }
    }
}

/// <summary>Un registre en une ligne, la donnée dans sa forme JSON.</summary>
public sealed class LigneObjet {
    /// <summary>
    /// Primary key, as mapped in OnModelCreating.
    /// </summary>
    public string Cle { get; set; } = "";
    public string Donnees { get; set; } = "";
    public DateTime Modifie { get; set; }
}

public sealed class LigneJournal {
    /// <summary>
    /// Key by Entity Framework's Id convention, mapped to the bigserial column.
    /// </summary>
    public long Id { get; set; }
    public DateTime Quand { get; set; }
    public string Texte { get; set; } = "";
}

/// <summary>Ce qui s'est déjà fait reprendre — on ne reprend qu'une fois chaque chose.</summary>
public sealed class RepriseFaite {
    public string Nom { get; set; } = "";
    public DateTime Quand { get; set; }
}

public sealed class Photo {
    public string Nom { get; set; } = "";
    public byte[] Octets { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Holds the journal, photo and reprise sets; the eight object tables are reached through
/// Set&lt;LigneObjet&gt;(name).
/// </summary>
public sealed class ContexteBase : DbContext {
    public ContexteBase(DbContextOptions<ContexteBase> options) : base(options) { }

    public DbSet<LigneJournal> Historique => Set<LigneJournal>();
    public DbSet<Photo> Photos => Set<Photo>();
    public DbSet<RepriseFaite> Reprises => Set<RepriseFaite>();

    protected override void OnModelCreating(ModelBuilder modele) {
        bool postgres = Database.IsNpgsql();
        foreach (string table in Stockage.Collection.Objets) {
            // One CLR type shared by eight named entity types, one per table in Collection.Objets.
            modele.SharedTypeEntity<LigneObjet>(table, b => {
                b.ToTable(table);
                b.HasKey(l => l.Cle);
                b.Property(l => l.Cle).HasColumnName("cle");
                PropertyBuilder<string> donnees = b.Property(l => l.Donnees).HasColumnName("donnees");
                // jsonb only on PostgreSQL; other providers keep their default string column.
                if (postgres) donnees.HasColumnType("jsonb");
                b.Property(l => l.Modifie).HasColumnName("modifie");
            });
        }
        modele.Entity<LigneJournal>(b => {
            b.ToTable("historique");
            b.Property(l => l.Id).HasColumnName("id");
            b.Property(l => l.Quand).HasColumnName("quand");
            b.Property(l => l.Texte).HasColumnName("texte");
        });
        modele.Entity<RepriseFaite>(b => {
            b.ToTable("reprises");
            b.HasKey(r => r.Nom);
            b.Property(r => r.Nom).HasColumnName("nom");
            b.Property(r => r.Quand).HasColumnName("quand");
        });
        modele.Entity<Photo>(b => {
            b.ToTable("photos");
            b.HasKey(p => p.Nom);
            b.Property(p => p.Nom).HasColumnName("nom");
            b.Property(p => p.Octets).HasColumnName("octets");
        });
    }
}
