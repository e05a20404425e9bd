using System.Runtime.InteropServices;

namespace ElneRel.Relais;

/// <summary>Les fonctions Win32 appelées directement.</summary>
internal static class Natif
{
    internal static class Kernel32
    {
        /// <summary>La session de la console physique, uint.MaxValue sans session.</summary>
        [DllImport("kernel32.dll")]
        internal static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>La session Windows du client d'un tube nommé.</summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientSessionId(IntPtr tube, out uint session);
    }

    internal static class Wtsapi32
    {
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool WTSQuerySessionInformation(IntPtr serveur, uint session, int classe,
            out IntPtr tampon, out uint octets);

        [DllImport("wtsapi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr memoire);
    }
}
