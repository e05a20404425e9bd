using System.Buffers.Binary;

namespace ElneRel.Relais;

/// <summary>
/// Des datagrammes UDP portés par un flux de session : chacun est précédé de sa longueur
/// (2 octets, gros-boutiste), pour que l'autre côté le rende entier.
/// </summary>
public static class PompeUdp
{
    /// <summary>Écrit un datagramme sur le flux, longueur comprise, et le pousse aussitôt.</summary>
    public static async Task EcrireDatagrammeAsync(Stream flux, ReadOnlyMemory<byte> donnees, CancellationToken jeton)
    {
        var trame = new byte[2 + donnees.Length];
        BinaryPrimitives.WriteUInt16BigEndian(trame, checked((ushort)donnees.Length));
        donnees.CopyTo(trame.AsMemory(2));
        await flux.WriteAsync(trame, jeton).ConfigureAwait(false);
        await flux.FlushAsync(jeton).ConfigureAwait(false);
    }

    /// <summary>Lit le prochain datagramme, ou <c>null</c> quand l'autre côté a fermé la session.</summary>
    public static async Task<byte[]?> LireDatagrammeAsync(Stream flux, CancellationToken jeton)
    {
        var entete = new byte[2];
        if (!await PompeTcp.LireExactementAsync(flux, entete, jeton).ConfigureAwait(false))
        {
            return null;
        }
        var donnees = new byte[BinaryPrimitives.ReadUInt16BigEndian(entete)];
        return await PompeTcp.LireExactementAsync(flux, donnees, jeton).ConfigureAwait(false) ? donnees : null;
    }
}
