using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ElneRel.Relais;

// Codeur H.264 par FFmpeg chargé dynamiquement : la carte graphique encode quand elle le peut
// (NVENC, Quick Sync, AMF) au lieu du processeur ; la bibliothèque libre n'est que la dernière
// solution à essayer.
public sealed partial class CodeurFfmpeg : ICodeurVideo, IDisposable
{
    // Essayés dans l'ordre : du codeur matériel au logiciel.
    // nv12 : le plan de couleurs entrelacé, pour les codeurs matériels ; yuv420p pour les autres.
    private static readonly (string Nom, bool Materiel, bool Nv12)[] Codeurs =
    [
        ("h264_nvenc", true, true),
        ("h264_qsv", true, true),
        ("h264_amf", true, true),
        // OpenH264 chargé directement, puis le même par FFmpeg.
        ("openh264", false, false),
        ("libopenh264", false, false),
    ];

    public static IEnumerable<string> NomsMateriels =>
        Codeurs.Where(c => c.Materiel).Select(c => c.Nom);

    private sealed unsafe class Ffmpeg
    {
        public required delegate* unmanaged<byte*, nint> TrouverCodeur;
        public required delegate* unmanaged<nint, nint> AllouerContexte;
        public required delegate* unmanaged<nint, nint, nint, int> OuvrirContexte;
        public required delegate* unmanaged<nint*, void> LibererContexte;
        public required delegate* unmanaged<nint> AllouerImage;
        public required delegate* unmanaged<nint, int, int> TamponImage;
        public required delegate* unmanaged<nint, int> RendreModifiable;
        public required delegate* unmanaged<nint*, void> LibererImage;
        public required delegate* unmanaged<nint> AllouerPaquet;
        public required delegate* unmanaged<nint, void> ViderPaquet;
        public required delegate* unmanaged<nint*, void> LibererPaquet;
        public required delegate* unmanaged<nint, nint, int> EnvoyerImage;
        public required delegate* unmanaged<nint, nint, int> RecevoirPaquet;
        public required delegate* unmanaged<nint, byte*, byte*, int, int> Regler;
    }

    // Le premier des noms que le système sait charger, null sinon.
    private static nint? Ouvrir(string[] noms)
    {
        foreach (var nom in noms)
        {
            if (NativeLibrary.TryLoad(nom, out var p)) return p;
        }
        return null;
    }

    private static readonly Lazy<Ffmpeg> Fonctions = new(Charger);

    public static string Raison { get; private set; } = "";

    // Les décalages des champs lus dans AVFrame et AVPacket de FFmpeg.
    [StructLayout(LayoutKind.Explicit)]
    private struct Image
    {
        [FieldOffset(0)] public nint Donnees0;
        [FieldOffset(8)] public nint Donnees1;
        [FieldOffset(16)] public nint Donnees2;
        [FieldOffset(64)] public int Pas0;
        [FieldOffset(68)] public int Pas1;
        [FieldOffset(72)] public int Pas2;
        [FieldOffset(104)] public int Largeur;
        [FieldOffset(108)] public int Hauteur;
        [FieldOffset(116)] public int Format;
        [FieldOffset(124)] public int TypeImage;
        [FieldOffset(136)] public long Pts;
    }

    private struct Paquet
    {
        public nint Tampon;
        public long Pts;
        public long Dts;
        public nint Donnees;
        public int Taille;
        public int Flux;
        public int Drapeaux;
    }

    private nint _contexte;
    private nint _image;
    private nint _paquet;
    private readonly bool _nv12;
    private const int Encore = -11; // AVERROR(EAGAIN)

    // L'encodeur tient son propre horodatage, depuis sa création ; les horodatages doivent
    // croître strictement, sinon FFmpeg écarte l'image.
    private readonly long _debut = Stopwatch.GetTimestamp();
    private long _dernierPts = -1;

    private CodeurFfmpeg(string nom, bool materiel, bool nv12, int largeur, int hauteur, int debit) =>
        (Nom, Materiel, _nv12, Largeur, Hauteur, Debit) = (nom, materiel, nv12, largeur, hauteur, debit);
    public string Nom { get; }
    public bool Materiel { get; }
    public int Largeur { get; }
    public int Hauteur { get; }
    public int Debit { get; private set; }

    // Présent, c'est déjà gagné : le repli sait prendre le relais quand un choix tombe à l'usage.
    public static bool Disponible => CodeurOpenH264.Disponible || (Fonctions.Value is { } f &&
        Codeurs.Any(c => Trouver(f, c.Nom) != 0));

    public static ICodeurVideo? Creer(int largeur, int hauteur, int debit,
        IReadOnlySet<string>? enPanne = null)
    {
        var ff = Fonctions.Value;
        var bilan = new List<string>();
        // Un codeur fixé à la main est essayé à la place du classement — mais une panne le raye
        // comme les autres.
        var force = Environment.GetEnvironmentVariable("ELNEREL_CODEUR");
        // Les codeurs du classement sont essayés à tour de rôle : celui qui ne s'ouvre pas
        // est noté au bilan, et les suivants passent.
        foreach (var (nom, materiel, nv12) in Codeurs)
        {
            if (force is { Length: > 0 } && force != nom) continue;
            if (enPanne?.Contains(nom) == true) continue;
            if (nom == "openh264")
            {
                // Le codeur de Cisco n'est pas un accès FFmpeg.
                if (!CodeurOpenH264.Disponible) continue;
                try
                {
                    Raison = "";
                    return CodeurOpenH264.Creer(largeur, hauteur, debit);
                }
                catch (Exception e) when (e is InvalidOperationException or EntryPointNotFoundException)
                {
                    bilan.Add(e.Message);
                    continue;
                }
            }
            nint codeur;
            if (ff is null || (codeur = Trouver(ff, nom)) == 0) continue;
            var c = new CodeurFfmpeg(nom, materiel, nv12, largeur, hauteur, debit);
            if (c.Ouvrir(ff, codeur) is { } raison)
            {
                bilan.Add(nom + " : " + raison);
                c.Dispose();
                continue;
            }
            Raison = "";
            return c;
        }
        // Le bilan donne la marche à suivre à chaque raison de manquer.
        bilan.Add(ff is null
            ? "FFmpeg absent"
            : "FFmpeg sans codeur H.264 permis (h264_nvenc, h264_qsv, h264_amf, libopenh264)");
        if (!CodeurOpenH264.Disponible)
        {
            bilan.Add("installer libopenh264-8 (Debian, Ubuntu) ou openh264 (Fedora)");
        }
        Raison = string.Join(" ; ", bilan);
        return null;
    }

    // Les réglages du codeur : image 4:2:0, sans images B, et aucun tampon qui attende.
    private IEnumerable<(string Nom, string Valeur)> Reglages()
    {
        yield return ("video_size", $"{Largeur}x{Hauteur}");
        yield return ("pixel_format", _nv12 ? "nv12" : "yuv420p");
        yield return ("time_base", "1/60");
        yield return ("b", $"{Debit}");
        yield return ("maxrate", $"{Debit}");
        yield return ("bufsize", $"{Debit / 2}");
        // Une image d'ancrage toutes les 36 000 images.
        yield return ("g", "36000");
        yield return ("bf", "0");
        yield return ("flags", "+low_delay");
        switch (Nom)
        {
            case "libopenh264": // tranches en parallèle, débit régulé, images sautées permises
                yield return ("threads", Math.Clamp(Environment.ProcessorCount / 2, 1, 4).ToString());
                yield return ("rc_mode", "bitrate");
                yield return ("allow_skip_frames", "1");
                break;
            case "h264_nvenc": // le plus rapide, latence ultra-basse, rien n'attend
                yield return ("preset", "p1");
                yield return ("tune", "ull");
                yield return ("zerolatency", "1");
                yield return ("rc", "cbr");
                yield return ("delay", "0");
                break;
            case "h264_qsv": // la sortie rendue image par image
                yield return ("preset", "veryfast");
                yield return ("async_depth", "1");
                break;
            case "h264_amf":
                yield return ("usage", "ultralowlatency");
                yield return ("rc", "cbr");
                break;
        }
    }

    // Seul NVENC change de débit en cours de route ; les autres codeurs gardent celui de
    // l'ouverture.
    public bool ChangerDebit(int debit)
    {
        if (Nom != "h264_nvenc") return false;
        var f = Fonctions.Value;
        Regler(f, _contexte, "b", debit.ToString());
        Regler(f, _contexte, "maxrate", debit.ToString());
        Debit = debit;
        return true;
    }
}

// La bibliothèque libre : le processeur encode, sur toute machine.
public sealed unsafe partial class CodeurOpenH264 : ICodeurVideo, IDisposable
{
    private nint _codeur;
    private bool _optionsSures;

    private CodeurOpenH264(int largeur, int hauteur, int debit) =>
        (Largeur, Hauteur, Debit) = (largeur, hauteur, debit);
    public static bool Disponible => Bibliotheque.Value != 0;
    public string Nom => "openh264";
    public bool Materiel => false;
    public int Largeur { get; }
    public int Hauteur { get; }
    public int Debit { get; private set; }

    // La sortie, allouée une fois, sert à chaque appel.
    private long _image;
    private byte[]? _i420;
    private readonly byte[] _sortie = new byte[72728];

    private nint Fonction(int n) => ((nint*)*(nint*)_codeur)[n];

    // Structures de codec_app_def.h d'OpenH264.
    private struct ParametresBase
    {
        public int Usage, Largeur, Hauteur, Debit, ModeDebit;
        public float ImagesParSeconde;
    }

    // Les quatre pointeurs de plan.
    [InlineArray(4)]
    private struct PlansImage
    {
        private nint _plan;
    }

    private struct ImageSource
    {
        public int Format;
        public fixed int Pas[4];
        public PlansImage Donnees;
        public int Largeur, Hauteur;
        public long Heure;
    }

    private const int TailleCouche = 40;
    private const int DebutType = 5128;
    private const int TailleInfo = 5144;

    static CodeurOpenH264()
    {
        string[] noms = ["libopenh264.so.8", "libopenh264.so.7", "libopenh264.so.6",
                         "libopenh264.so.5", "libopenh264.so"];
        Bibliotheque = new(() =>
        {
            foreach (var nom in noms)
            {
                if (OperatingSystem.IsWindows()) break; // ces noms ne valent que hors Windows
                if (NativeLibrary.TryLoad(nom, out var p)) return p;
            }
            return 0;
        });
    }
    private static readonly Lazy<nint> Bibliotheque;

}

public static class CollageFichiers
{
    // Hors du profil : des fichiers en cours de collage ne traînent pas dans les dossiers
    // visibles.
    public const string Racine = "C:\\ProgramData\\ElneRel-colle";

    // Sépare les éléments qui ont un chemin sur ce PC de ceux qui n'en ont pas.
    public static (List<string> Chemins, List<T> Autres) Trier<T>(IEnumerable<T> elements,
        Func<T, string?> chemin)
    {
        var chemins = new List<string>();
        var autres = new List<T>();
        foreach (var e in elements)
        {
            var c = chemin(e);
            if (c is { Length: > 0 }) chemins.Add(c);
            else autres.Add(e);
        }
        return (chemins, autres);
    }

    // Le chemin, sous la racine, d'un nom reçu du client : morceaux vides, « . » et « .. »
    // écartés, chaque morceau nettoyé ; s'il ne reste rien, null.
    public static string? PlaceVirtuelle(string racine, string nom)
    {
        var morceaux = nom.Split(['\\', '/'])
            .Where(m => m is not ("" or "." or ".."))
            .Select(Nettoyer).ToList();
        return morceaux.Count == 0 ? null : Path.Combine([racine, .. morceaux]);
    }

    // Les signes interdits dans un nom de fichier, et les caractères de contrôle, deviennent « _ ».
    private static string Nettoyer(string morceau) =>
        new(morceau.Select(c => c < ' ' || "<>:\"|?*".Contains(c) ? '_' : c).ToArray());

    // Dit ce que le collage fait quand il ne fait rien pour le client : presse-papiers de ce
    // PC illisible, ou rien de neuf à coller.
    public static string? Avertissement(string? erreurLecture, string? contenuClient,
        IEnumerable<string>? elementsClient)
    {
        if (erreurLecture is not null) return "presse-papiers de ce PC illisible (" + erreurLecture + ") : le client colle ce qu'il a déjà";
        return contenuClient switch
        {
            "fichiers" => "rien à coller depuis ce PC : le client colle ses anciens fichiers ("
                          + string.Join(", ", (elementsClient ?? []).Select(Path.GetFileName))
                          + ")",
            "image" => "rien à coller depuis ce PC : le client colle son ancienne image",
            _ => null,
        };
    }

    // Un dossier d'attente par collage, sous un horodatage qu'on sait reconnaître à la main.
    private const string FormatDossier = "yyyyMMdd-HHmmss";
    public static string DossierAttente(DateTime quand) =>
        Racine + @"\" + quand.ToString(FormatDossier, System.Globalization.CultureInfo.InvariantCulture);

    // Un dossier d'attente de plus d'un jour est périmé.
    public static bool Perime(string nom, DateTime maintenant) =>
        DateTime.TryParseExact(nom, FormatDossier, System.Globalization.CultureInfo.InvariantCulture,
                               System.Globalization.DateTimeStyles.None, out var cree)
        && maintenant - cree > TimeSpan.FromHours(24);

    // Les dossiers à créer, les fichiers à copier et les éléments à annoncer, tout dans le
    // dossier d'attente ; deux éléments de même nom sont départagés.
    public static Plan Preparer(IEnumerable<string> sources, string attente)
    {
        var dossiers = new List<string> { attente };
        var fichiers = new List<Fichier>();
        var elements = new List<string>();
        var pris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        foreach (var source in sources)
        {
            var chemin = source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var estDossier = Directory.Exists(chemin);
            if (!estDossier && !File.Exists(chemin)) continue;
            var labas = attente + @"\" + NomLibre(Path.GetFileName(chemin), pris);
            elements.Add(labas);
            if (!estDossier)
            {
                fichiers.Add(new Fichier(chemin, labas, new FileInfo(chemin).Length));
                continue;
            }
            dossiers.Add(labas);
            dossiers.AddRange(Directory.EnumerateDirectories(chemin, "*", options)
                .Select(d => Sous(labas, chemin, d)));
            fichiers.AddRange(Directory.EnumerateFiles(chemin, "*", options)
                .Select(f => new Fichier(f, Sous(labas, chemin, f), new FileInfo(f).Length)));
        }
        return new Plan(dossiers, fichiers, elements, fichiers.Sum(f => f.Taille));
    }

    private static string Sous(string labas, string racine, string chemin) =>
        labas + @"\" + Path.GetRelativePath(racine, chemin).Replace(Path.DirectorySeparatorChar, '\\');

    // « nom (2).ext », « nom (3).ext »… tant que le nom est déjà pris.
    private static string NomLibre(string nom, HashSet<string> pris)
    {
        var libre = nom;
        for (var n = 2; !pris.Add(libre); n++)
        {
            libre = $"{Path.GetFileNameWithoutExtension(nom)} ({n}){Path.GetExtension(nom)}";
        }
        return libre;
    }

    public sealed record Plan(IReadOnlyList<string> Dossiers, IReadOnlyList<Fichier> Fichiers,
                              IReadOnlyList<string> Elements, long Total);
    public sealed record Fichier(string Ici, string Labas, long Taille);
}
