/*
 * Plays mono 16-bit PCM sound through PulseAudio's simple API, which is loaded at runtime. Ouvrir
 * gets the shared function table, opens a playback stream and wraps its handle; Ecrire sends
 * buffers to that stream, and Dispose frees it. A missing library, a missing export or a failed
 * stream makes Ouvrir return null, so callers treat sound as absent.
 */
using System;
using System.Runtime.InteropServices;

namespace ElneRel.Remote;

/// <summary>
/// Sortie son du client sous Linux, par l'API simple de PulseAudio.
/// La première utilisation charge `libpulse-simple` à la demande : le client graphique
/// ne dépend ainsi pas d'un paquet Pulse et Windows/un poste sans PulseAudio
/// retombent en silence propre comme pour un matériel absent.
/// </summary>
public sealed class SortieSonLinux : IDisposable
{
    private nint _flux;
    private SortieSonLinux(nint flux) => _flux = flux;

    public static SortieSonLinux? Ouvrir(int frequence)
    {
        // The table is resolved once per process, and a null table means no usable library.
        var api = Fonctions.Value;
        if (api is null) return null;
        // One channel at the given rate: 48000 Hz gives 48000 × 2 bytes = 96000 bytes per second.
        var format = new FormatSon { Format = 3, Frequence = (uint)frequence, Voies = 1 };
        // Direction 1 is playback, and the zero pointers select Pulse defaults. The error code is
        // discarded, so a zero handle is the only failure signal.
        var flux = api.Nouveau(0, "ElneRel Remote", 1, 0, "son du PC du client", ref format, 0, 0,
            out _);
        return flux == 0 ? null : new(flux);
    }

    public bool Ecrire(byte[] pcm)
    {
        if (pcm.Length == 0) return true;
        // An instance exists only after Ouvrir found the table, so Value is not null here. A
        // negative return means the write failed.
        return Fonctions.Value!.Ecrire(_flux, pcm, (nuint)pcm.Length, out _) >= 0;
    }

    public void Dispose()
    {
        if (_flux != 0) Fonctions.Value!.Liberer(_flux);
        // Zeroing the handle turns a second Dispose into a no-op.
        _flux = 0;
    }

    /// <summary>Chargement unique de l'API sans dépendance publiée du logiciel.</summary>
    private static readonly Lazy<Pulse?> Fonctions = new(() =>
    {
        if (!OperatingSystem.IsLinux()
            || !NativeLibrary.TryLoad("libpulse-simple.so.0", out var libPulse)) return null;
        try
        {
            // A missing symbol throws EntryPointNotFoundException, which the catch turns into
            // null.
            return new()
            {
                Nouveau = Marshal.GetDelegateForFunctionPointer<PaNouveau>(
                    NativeLibrary.GetExport(libPulse, "pa_simple_new")),
                Ecrire = Marshal.GetDelegateForFunctionPointer<PaEcrire>(
                    NativeLibrary.GetExport(libPulse, "pa_simple_write")),
                Liberer = Marshal.GetDelegateForFunctionPointer<PaLiberer>(
                    NativeLibrary.GetExport(libPulse, "pa_simple_free"))
            };
        }
        catch (EntryPointNotFoundException) { return null; }
    });

    private sealed class Pulse
    {
        public required PaNouveau Nouveau { get; init; }
        public required PaEcrire Ecrire { get; init; }
        public required PaLiberer Liberer { get; init; }
    }
    /// <summary>
    /// Passed by ref to native code, so field order and types must follow the pa_sample_spec
    /// layout.
    /// </summary>
    private struct FormatSon
    {
        public int Format;        // PA_SAMPLE_S16LE
        public uint Frequence;
        public byte Voies;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint PaNouveau(
        nint serveur,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string nom,
        int sens,
        nint peripherique,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string flux,
        ref FormatSon format,
        nint voies,
        nint attributs,
        out int erreur);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int PaEcrire(nint flux, byte[] donnees, nuint octets, out int erreur);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PaLiberer(nint flux);
}
