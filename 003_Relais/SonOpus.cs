using System.Buffers.Binary;
using Concentus;
using Concentus.Enums;

namespace ElneRel.Relais;

/// <summary>
/// Le son du PC en Opus (Concentus) : 16 kHz, mono, trames de 20 ms. Un envoi « son » porte une
/// suite de trames, chacune précédée de sa longueur sur deux octets (gros-boutiste) ; le PCM est en
/// 16 bits petit-boutiste.
/// </summary>
public static class SonOpus
{
    public const int Frequence = 16000;
    /// <summary>Échantillons d'une trame de 20 ms.</summary>
    public const int Trame = Frequence / 50;

    /// <summary>Le codeur du PC : PCM vers trames Opus ; la fin incomplète d'un envoi attend le suivant.</summary>
    public sealed class Codeur
    {
        private readonly IOpusEncoder _codeur = OpusCodecFactory.CreateEncoder(Frequence, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        private readonly List<short> _reste = [];

        public byte[] Coder(byte[] pcm)
        {
            for (var i = 0; i + 1 < pcm.Length; i += 2)
                _reste.Add(BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i)));
            using var sortie = new MemoryStream();
            var paquet = new byte[1275];
            var longueur = new byte[2];
            var debut = 0;
            for (; debut + Trame <= _reste.Count; debut += Trame)
            {
                var taille = _codeur.Encode(_reste.GetRange(debut, Trame).ToArray(), Trame, paquet, paquet.Length);
                BinaryPrimitives.WriteUInt16BigEndian(longueur, (ushort)taille);
                sortie.Write(longueur);
                sortie.Write(paquet, 0, taille);
            }
            _reste.RemoveRange(0, debut);
            return sortie.ToArray();
        }
    }

    /// <summary>Le décodeur du technicien : un envoi de trames vers le PCM à jouer.</summary>
    public sealed class Decodeur
    {
        private readonly IOpusDecoder _decodeur = OpusCodecFactory.CreateDecoder(Frequence, 1);

        public byte[] Decoder(byte[] donnees)
        {
            using var sortie = new MemoryStream();
            var echantillons = new short[Trame * 6];   // jusqu'à 120 ms par trame
            var octets = new byte[echantillons.Length * 2];
            for (var i = 0; i + 2 <= donnees.Length;)
            {
                int taille = BinaryPrimitives.ReadUInt16BigEndian(donnees.AsSpan(i));
                i += 2;
                if (taille == 0 || i + taille > donnees.Length)
                    break;
                var n = _decodeur.Decode(donnees.AsSpan(i, taille), echantillons, echantillons.Length);
                i += taille;
                for (var j = 0; j < n; j++)
                    BinaryPrimitives.WriteInt16LittleEndian(octets.AsSpan(2 * j), echantillons[j]);
                sortie.Write(octets, 0, 2 * n);
            }
            return sortie.ToArray();
        }
    }
}
