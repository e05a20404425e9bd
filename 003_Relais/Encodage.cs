namespace ElneRel.Relais;

/// <summary>Ce que le décodeur de la plateforme sait faire des codecs vidéo.</summary>
public static class Encodage
{
    /// <summary>Les codecs vus du décodeur FFmpeg.</summary>
    public static class Codec
    {
        /// <summary>FFmpeg a ici un décodeur de ce codec autre que ceux de l'accès <paramref name="exclu"/>
        /// (un accès matériel d'une autre plateforme, comme mediacodec, ne décode rien sur ce PC).</summary>
        public static bool DecodableAvec(string codec, string exclu)
            => DecodeurFfmpeg.NomsDecodeurs(codec).Any(nom => !nom.Contains(exclu, StringComparison.Ordinal));
    }
}
