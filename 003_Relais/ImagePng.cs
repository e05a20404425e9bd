/*
 * Reads and writes PNG images, using only byte spans, the runtime's zlib stream and its own chunk
 * CRC. Lire wraps LireStrict, turning parse failures into null. LireStrict walks the chunks and
 * checks each CRC, then collects the IDAT payloads and inflates them. It then unfilters each row
 * and expands it to 4-byte RGBA. Ecrire goes the other way: it emits IHDR, one unfiltered IDAT and
 * IEND through Morceau. Both directions share Crc and TableCrc.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.IO.Compression;

namespace ElneRel.Relais;

/// <summary>Lecteur/écrivain PNG minimal, sans framework graphique. Tout ce qui n'est pas pris en
/// charge est refusé (null) en silence, comme un fichier absent.</summary>
public static class ImagePng
{
    private static readonly byte[] Signature = [ 137, 80, 78, 71, 13, 10, 26, 10 ];

    /// <summary>Décode une image RGBA (8 bits/canal). null si le format n'est pas supporté
    /// (palette absente, profondeur ≠ 8, entrelacement Adam7…) ou si les données sont
    /// corrompues — l'appelant n'en a pas à se soucier.</summary>
    public static (int largeur, int hauteur, byte[] rgba)? Lire(byte[] png, int coteMax)
    {
        // Only these four exception types become null; any other exception still reaches the
        // caller.
        try { return LireStrict(png, coteMax); }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException or
            OverflowException) { return null; }
    }

    private static (int largeur, int hauteur, byte[] rgba)? LireStrict(byte[] png, int coteMax)
    {
        // Every PNG must start with these eight bytes; a shorter input is rejected before any
        // chunk is read.
        if (png.Length < Signature.Length || !png.AsSpan(0, Signature.Length).SequenceEqual(Signature))
            return null;
        int largeur = 0, hauteur = 0, couleur = -1;
        byte[] palette = null, transparence = null;
        using var idat = new MemoryStream();
        var offset = 8;
        bool fin = false;
        while (!fin)
        {
            // Each chunk needs 12 bytes of framing: a 4-byte length, a 4-byte type and a 4-byte
            // CRC.
            if (offset + 12 > png.Length) return null;
            var longueur = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            var type = System.Text.Encoding.ASCII.GetString(png, offset + 4, 4);
            // Widening to long stops a huge length from overflowing the bounds test. Example:
            // offset 8 and length 13 need 33 bytes.
            if (longueur < 0 || offset + 12L + longueur > png.Length) return null;
            var donnees = png.AsSpan(offset + 8, longueur);
            // The CRC covers the type and the data but not the length.
            if (BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset + 8 + longueur)) !=
                Crc(png.AsSpan(offset + 4, 4 + longueur))) return null;
            switch (type)
            {
                case "IHDR":
                    // The check on couleur rejects a second IHDR. Bytes 10 to 12 must all be 0, so
                    // any interlaced image is refused here.
                    if (longueur != 13 || couleur >= 0) return null;
                    largeur = BinaryPrimitives.ReadInt32BigEndian(donnees);
                    hauteur = BinaryPrimitives.ReadInt32BigEndian(donnees[4..]);
                    couleur = donnees[9];
                    if (largeur < 1 || hauteur < 1 || largeur > coteMax || hauteur > coteMax ||
                        donnees[8] != 8 || couleur is not 0 and not 2 and not 3 and not 4 and not 6 ||
                        donnees[10] != 0 || donnees[11] != 0 || donnees[12] != 0) return null;
                    break;
                case "PLTE":
                    // The palette must hold between 1 and 256 whole RGB triplets.
                    if (longueur % 3 != 0 || longueur <= 0 || longueur > 256 * 3) return null;
                    palette = donnees.ToArray();
                    break;
                case "tRNS":
                    // Transparency is only kept for palette images; tRNS in any other mode rejects
                    // the file.
                    if (couleur != 3) return null;
                    transparence = donnees.ToArray();
                    break;
                case "IDAT":
                    // IDAT payloads are concatenated, because one zlib stream may be split across
                    // several chunks.
                    idat.Write(donnees);
                    break;
                case "IEND":
                    fin = true;
                    break;
                default:
                    // Critique inconnu → on refuse ; auxiliaire (minuscule en premier) → on saute.
                    if (couleur < 0 || char.IsUpper(type[0])) return null;
                    break;
            }
            offset += 12 + longueur;
        }
        if (couleur < 0 || (couleur == 3 && palette is null)) return null;
        // These are bytes per pixel at 8 bits: gray 1, RGB 3, palette index 1, gray+alpha 2, RGBA
        // 4.
        var canaux = couleur switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        var rangee = largeur * canaux;
        // Each row carries one leading filter byte; an RGB image 10 pixels wide has 31-byte rows.
        var filtree = new byte[(rangee + 1) * hauteur];
        idat.Position = 0;
        using (var inflat = new ZLibStream(idat, CompressionMode.Decompress))
        {
            for (var lu = 0; lu < filtree.Length;)
            {
                var n = inflat.Read(filtree, lu, filtree.Length - lu);
                // Data that ends early rejects the image; any bytes beyond the expected size are
                // never read.
                if (n == 0) return null;
                lu += n;
            }
        }
        // Défiltrage (PNG section 9) : chaque ligne = un octet de filtre puis rangee octets.
        var brut = new byte[rangee * hauteur];
        for (var y = 0; y < hauteur; y++)
        {
            var filtre = filtree[y * (rangee + 1)];
            var ligne = filtree.AsSpan(y * (rangee + 1) + 1, rangee);
            var dest = brut.AsSpan(y * rangee, rangee);
            // The row above the first one is treated as all zeros.
            var precedente = y == 0 ? new byte[rangee] : brut.AsSpan((y - 1) * rangee, rangee);
            for (var x = 0; x < rangee; x++)
            {
                // At 8 bits per channel, the left neighbour of the same channel is canaux bytes
                // back; bytes in the first pixel use 0.
                var a = x < canaux ? 0 : dest[x - canaux];
                var b = precedente[x];
                var c = x < canaux ? 0 : precedente[x - canaux];
                // The average filter floors its result: a=10, b=5 gives 7.
                var predit = filtre switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => throw new InvalidDataException("filtre PNG inconnu"),
                };
                // The byte cast wraps modulo 256, so 200 + 100 stores 44.
                dest[x] = (byte)(ligne[x] + predit);
            }
        }
        var rgba = new byte[largeur * hauteur * 4];
        for (var i = 0; i < largeur * hauteur; i++)
        {
            var o = rgba.AsSpan(i * 4, 4);
            switch (couleur)
            {
                case 0: o[0] = o[1] = o[2] = brut[i]; o[3] = 255; break;
                case 2: brut.AsSpan(i * 3, 3).CopyTo(o); o[3] = 255; break;
                case 3:
                    var index = brut[i];
                    // A palette index beyond the palette's length rejects the whole image.
                    if (index * 3 + 2 >= palette.Length) return null;
                    palette.AsSpan(index * 3, 3).CopyTo(o);
                    // Palette entries with no tRNS value stay opaque.
                    o[3] = transparence is not null && index < transparence.Length ? transparence[index] : (byte)255;
                    break;
                case 4: o[0] = o[1] = o[2] = brut[i * 2]; o[3] = brut[i * 2 + 1]; break;
                default: brut.AsSpan(i * 4, 4).CopyTo(o); break;
            }
        }
        return (largeur, hauteur, rgba);
    }

    /// <summary>
    /// Predicts from left, up and upper-left. Ties favour a, then b. Example: a=10, b=20, c=15
    /// gives p=15 and distances 5, 5 and 0, so c is chosen.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a); var pb = Math.Abs(p - b); var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>Écrit un RGBA 8 bits/canal en PNG sans filtre.</summary>
    public static byte[] Ecrire(int largeur, int hauteur, byte[] rgba)
    {
        using var sortie = new MemoryStream();
        sortie.Write(Signature);
        var entete = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(entete, largeur);
        BinaryPrimitives.WriteInt32BigEndian(entete.AsSpan(4), hauteur);
        entete[8] = 8;                                  // profondeur
        entete[9] = 6;                                  // RGBA
        Morceau(sortie, "IHDR", entete);
        using (var compresse = new MemoryStream())
        {
            // The zlib stream must be disposed before ToArray so its final block is written;
            // leaveOpen keeps compresse usable.
            using (var zlib = new ZLibStream(compresse, CompressionLevel.SmallestSize, leaveOpen: true))
            {
                for (var y = 0; y < hauteur; y++)
                {
                    zlib.WriteByte(0);                  // filtre « aucun »
                    zlib.Write(rgba, y * largeur * 4, largeur * 4);
                }
            }
            Morceau(sortie, "IDAT", compresse.ToArray());
        }
        Morceau(sortie, "IEND", []);
        return sortie.ToArray();
    }

    /// <summary>
    /// Writes the length and type, then the data, then a CRC computed over the type and the data.
    /// </summary>
    private static void Morceau(Stream sortie, string nom, byte[] donnees)
    {
        Span<byte> octetsLongueur = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(octetsLongueur, donnees.Length);
        System.Text.Encoding.ASCII.GetBytes(nom, octetsLongueur[4..]);
        sortie.Write(octetsLongueur);
        sortie.Write(donnees);
        Span<byte> crcOctets = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcOctets,
            Crc([.. octetsLongueur[4..], .. donnees]));
        sortie.Write(crcOctets);
    }

    /// <summary>
    /// Builds the 256-entry lookup table for the reflected CRC-32 that PNG chunks use.
    /// </summary>
    private static readonly uint[] TableCrc = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc(ReadOnlySpan<byte> octets)
    {
        // The register starts with all bits set and is inverted at the end, as PNG's CRC requires.
        var crc = 0xFFFFFFFFu;
        foreach (var octet in octets) crc = TableCrc[(crc ^ octet) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }
}
