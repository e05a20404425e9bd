namespace ElneRel.Relais;

/// <summary>Un décodeur du flux vidéo de l'écran (Media Foundation sous Windows, FFmpeg ailleurs).</summary>
public interface IDecodeurVideo : IDisposable
{
    /// <summary>Le codec décodé : h264, hevc ou av1.</summary>
    string Codec { get; }
    /// <summary>La largeur codée (multiple de 16).</summary>
    int Largeur { get; }
    /// <summary>La hauteur codée (multiple de 16 ; double en 4:4:4).</summary>
    int Hauteur { get; }
    /// <summary>Décode un exemplaire : l'image largeur × hauteur en BGRA, null tant que rien n'est rendu.</summary>
    byte[]? Decoder(byte[] donnees, int largeur, int hauteur, bool couleurs444, bool plageLimitee);
}
