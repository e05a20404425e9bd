using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace ElneRel.Relais;

/// <summary>
/// Le son du PC sous Linux : la source « monitor » de la sortie par défaut, enregistrée par l'API
/// simple de PulseAudio (16 kHz, mono, 16 bits). `libpulse-simple` se charge à la demande, comme la
/// lecture côté technicien (SortieSonLinux) : un PC sans PulseAudio répond par un échec propre.
/// Une tâche de fond lit le son en continu ; <see cref="Prendre"/> rend ce qui s'est accumulé.
/// </summary>
public sealed class CaptureSonLinux : IDisposable
{
    /// <summary>Octets d'une lecture : une trame de 20 ms.</summary>
    private const int Lecture = SonOpus.Trame * 2;
    /// <summary>Au plus 2 s de son en attente : au-delà, le plus ancien se perd.</summary>
    private const int AttenteMax = 100;

    private readonly nint _flux;
    private readonly BlockingCollection<byte[]> _recu = new(AttenteMax);
    private volatile bool _fin;

    private CaptureSonLinux(nint flux)
    {
        _flux = flux;
        new Thread(Lire) { IsBackground = true, Name = "capture du son" }.Start();
    }

    /// <summary>Ouvre l'enregistrement ; null et le motif quand PulseAudio manque ou refuse.</summary>
    public static CaptureSonLinux? Ouvrir(out string? motif)
    {
        var api = Fonctions.Value;
        if (api is null)
        {
            motif = "son : PulseAudio introuvable sur ce PC (libpulse-simple)";
            return null;
        }
        var format = new FormatSon { Format = 3, Frequence = SonOpus.Frequence, Voies = 1 };
        // Des fragments de 20 ms : le son part sans attendre le tampon par défaut du serveur (2 s).
        var attributs = new AttributsTampon
        {
            Maximum = uint.MaxValue, Cible = uint.MaxValue, Amorce = uint.MaxValue, Minimum = uint.MaxValue,
            Fragment = Lecture,
        };
        var flux = api.Nouveau(0, "ElneRel", 2, "@DEFAULT_MONITOR@", "son du PC pour le technicien", ref format, 0,
            ref attributs, out var erreur);
        if (flux == 0)
        {
            motif = $"son : PulseAudio injoignable ({api.Erreur(erreur)})";
            return null;
        }
        motif = null;
        return new CaptureSonLinux(flux);
    }

    /// <summary>Vrai quand la lecture s'est arrêtée (serveur PulseAudio parti) et que tout a été pris.</summary>
    public bool Finie => _recu.IsCompleted;

    /// <summary>
    /// Le PCM capturé depuis l'appel précédent ; attend au plus <paramref name="attente"/> qu'il y en
    /// ait au moins <paramref name="minimum"/> octets.
    /// </summary>
    public byte[] Prendre(int minimum, TimeSpan attente, CancellationToken jeton)
    {
        using var sortie = new MemoryStream();
        var limite = DateTime.UtcNow + attente;
        while (sortie.Length < minimum)
        {
            var reste = limite - DateTime.UtcNow;
            if (reste <= TimeSpan.Zero || !_recu.TryTake(out var bloc, (int)Math.Ceiling(reste.TotalMilliseconds), jeton)) break;
            sortie.Write(bloc);
        }
        while (_recu.TryTake(out var suite))
            sortie.Write(suite);
        return sortie.ToArray();
    }

    /// <summary>
    /// Lit jusqu'à la fin demandée ou à l'erreur, puis libère le flux : pa_simple_read attend le son
    /// sans limite (le moniteur d'une sortie au repos peut ne rien rendre), la fin n'attend donc pas ici.
    /// </summary>
    private void Lire()
    {
        var api = Fonctions.Value!;
        while (!_fin)
        {
            var bloc = new byte[Lecture];
            if (api.Lire(_flux, bloc, Lecture, out _) < 0) break;
            while (!_recu.TryAdd(bloc))
                _recu.TryTake(out _);
        }
        api.Liberer(_flux);
        _recu.CompleteAdding();
    }

    public void Dispose() => _fin = true;

    /// <summary>Chargement unique de l'API, sans dépendance publiée du logiciel.</summary>
    private static readonly Lazy<Pulse?> Fonctions = new(() =>
    {
        if (!OperatingSystem.IsLinux()
            || !NativeLibrary.TryLoad("libpulse-simple.so.0", out var libPulse)) return null;
        try
        {
            return new()
            {
                Nouveau = Marshal.GetDelegateForFunctionPointer<PaNouveau>(NativeLibrary.GetExport(libPulse, "pa_simple_new")),
                Lire = Marshal.GetDelegateForFunctionPointer<PaLire>(NativeLibrary.GetExport(libPulse, "pa_simple_read")),
                Liberer = Marshal.GetDelegateForFunctionPointer<PaLiberer>(NativeLibrary.GetExport(libPulse, "pa_simple_free")),
                // pa_strerror vient de libpulse, que libpulse-simple charge.
                Erreur = NativeLibrary.TryLoad("libpulse.so.0", out var lib)
                         && NativeLibrary.TryGetExport(lib, "pa_strerror", out var f)
                    ? n => Marshal.PtrToStringUTF8(Marshal.GetDelegateForFunctionPointer<PaErreur>(f)(n)) ?? $"erreur {n}"
                    : n => $"erreur {n}",
            };
        }
        catch (EntryPointNotFoundException) { return null; }
    });

    private sealed class Pulse
    {
        public required PaNouveau Nouveau { get; init; }
        public required PaLire Lire { get; init; }
        public required PaLiberer Liberer { get; init; }
        public required Func<int, string> Erreur { get; init; }
    }

    private struct FormatSon
    {
        public int Format;        // PA_SAMPLE_S16LE
        public uint Frequence;
        public byte Voies;
    }

    /// <summary>pa_buffer_attr ; uint.MaxValue laisse le serveur choisir.</summary>
    private struct AttributsTampon
    {
        public uint Maximum;
        public uint Cible;
        public uint Amorce;
        public uint Minimum;
        public uint Fragment;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint PaNouveau(
        nint serveur,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string nom,
        int sens,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string peripherique,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string flux,
        ref FormatSon format,
        nint voies,
        ref AttributsTampon attributs,
        out int erreur);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int PaLire(nint flux, byte[] donnees, nuint octets, out int erreur);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PaLiberer(nint flux);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint PaErreur(int erreur);
}
