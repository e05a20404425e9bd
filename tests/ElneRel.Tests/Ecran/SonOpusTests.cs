using ElneRel.Relais;

namespace ElneRel.Tests.Ecran;

/// <summary>Le son en Opus : ce que le PC code, le technicien le décode en PCM 16 kHz.</summary>
public class SonOpusTests
{
    [Fact]
    public void UnLaCodeEnTramesDe20MsRevientEnPcmDeMemeDureeEtDeMemeForce()
    {
        // 110 ms de la à 440 Hz : cinq trames pleines, les 10 ms restantes attendent l'envoi suivant.
        var pcm = new byte[SonOpus.Frequence * 110 / 1000 * 2];
        for (var i = 0; i < pcm.Length / 2; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(2 * i), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / SonOpus.Frequence)));
        var codeur = new SonOpus.Codeur();
        var opus = codeur.Coder(pcm);
        Assert.InRange(opus.Length, 5 * 3, pcm.Length / 4);
        var sortie = new SonOpus.Decodeur().Decoder(opus);
        Assert.Equal(5 * SonOpus.Trame * 2, sortie.Length);
        static double Force(byte[] son, int debut) =>
            Math.Sqrt(Enumerable.Range(debut, SonOpus.Trame).Average(i => Math.Pow(BitConverter.ToInt16(son, 2 * i), 2)));
        Assert.InRange(Force(sortie, 3 * SonOpus.Trame), Force(pcm, 0) * 0.7, Force(pcm, 0) * 1.3);
        // Le reste passe avec l'envoi suivant.
        Assert.Equal(2 + 0, codeur.Coder(new byte[SonOpus.Trame]).Length > 0 ? 2 : 0);
        Assert.Empty(new SonOpus.Decodeur().Decoder([0, 9, 1]));   // trame tronquée : ignorée
    }
}
