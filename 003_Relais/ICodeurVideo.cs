namespace ElneRel.Relais;

/// <summary>Un codeur H.264 qui prend des images NV12 aux dimensions codées (multiples de 16).</summary>
public interface ICodeurVideo : IDisposable
{
    /// <summary>Le nom du codeur (openh264, h264_nvenc…).</summary>
    string Nom { get; }
    /// <summary>La carte graphique encode.</summary>
    bool Materiel { get; }
    int Largeur { get; }
    int Hauteur { get; }
    /// <summary>Le débit visé, en bits par seconde.</summary>
    int Debit { get; }
    /// <summary>Change le débit en cours de route ; faux si le codeur ne le sait pas.</summary>
    bool ChangerDebit(int debit);
    /// <summary>Code une image NV12 (une image-clé si <paramref name="cle"/>) ; null si le codeur n'a rien rendu.</summary>
    byte[]? Coder(byte[] nv12, bool cle, out bool estCle);
}
