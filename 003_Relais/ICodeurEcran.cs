namespace ElneRel.Relais;

/// <summary>Un codeur du flux vidéo de l'écran sous Windows (Media Foundation).</summary>
public interface ICodeurEcran : IDisposable
{
    /// <summary>Le codec produit : h264, hevc ou av1.</summary>
    string Codec { get; }
    /// <summary>Change le débit en cours de route ; faux si le codeur ne le sait pas.</summary>
    bool ChangerDebit(int debit);
}
