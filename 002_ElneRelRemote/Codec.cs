namespace ElneRel.Remote;

/// <summary>Le codec choisi pour l'écran du client : automatique, images seules, ou une vidéo imposée.</summary>
public enum Codec
{
    Auto,
    Images,
    H264,
    Hevc,
    Av1,
}
