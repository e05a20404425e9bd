using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;

namespace ElneRel.Support;

/// Capture vidéo prévisionnelle : la fenêtre envoie ses images
/// au rythme d'écran ; elles sont encodées en MP4 H.264 par WinRT Windows.Media — donc
/// aucun binaire externe à embarquer ni à signer.
public sealed class Enregistreur {
    /// ~10 images par seconde suffisent : les parcours configurateur durent quelques
    /// minutes et le fichier reste ainsi de l'ordre de quelques Mo.
    private Task? _encodage;
    private IRandomAccessStream? _flux;
    /// Voix du parcours : n'existe que si le micro est accessible ; l'échec
    /// d'ouverture est mémorisé dans ErreurVoix pour remonter dans la carte de succès.
    private MediaCapture? _micro;
    private string? _fichierVoix;
    public string Fichier { get; }

    /// Le brut passe par .video.mp4 quand l'audio arrive, sinon le fichier définitif.
    private string FichierVideo => _micro is null ? Fichier : Path.ChangeExtension(Fichier, ".video.mp4");
    public bool AvecVoix => _micro is not null;
    /// Raison mémorisée quand le micro n'a pas pu s'ouvrir — remontée en clair à l'utilisateur.
    public string? ErreurVoix { get; private set; }
    public int Largeur { get; }
    public int Hauteur { get; }
    public TimeSpan Duree => _chrono.Elapsed;
    public long Octets { get { try { return new FileInfo(FichierVideo).Length; } catch (IOException) { return 0; } } }

    // bornée : si l'encodeur retarde (fenêtre lourde), on jette les vieilles images
    // plutôt que de manger la RAM.
    private readonly Channel<(byte[], TimeSpan)> _images = Channel.CreateBounded<(byte[], TimeSpan)>(
        new BoundedChannelOptions(20) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly Stopwatch _chrono = new();
    private TimeSpan _dernier = TimeSpan.MinValue;

    private Enregistreur(string fichier, int largeur, int hauteur) { Fichier = fichier; Largeur = largeur; Hauteur = hauteur; }

    /// Le prévisionnel actuel peut dépasser ce que Media Foundation encode (l'écran
    /// physique étant plus grand). On réduit en gardant les proportions.
    public static (int, int) Taille(int largeur, int hauteur) {
        var echelle = Math.Min(1.0, Math.Min(3840.0 / largeur, 2160.0 / hauteur));
        int paire(double v) => ((int)v / 2) * 2; // H.264 exige des dimensions paires
        return (paire(largeur * echelle), paire(hauteur * echelle));
    }

    /// Avec voix : le micro est ouvert sur ce processus et muxé au MP4 à
    /// l'arrêt. S'il n'est pas accessible, la capture continue muette : une capture
    /// sans son vaut mieux qu'une capture refusée.
    public static async Task<Enregistreur> DemarrerAsync(string fichier, int largeur, int hauteur, bool voix = false) {
        var profil = Profil(largeur, hauteur);
        var r = new Enregistreur(fichier, largeur, hauteur);
        if (voix) await r.DemarrerMicroAsync();
        var desc = new VideoStreamDescriptor(VideoEncodingProperties.CreateUncompressed(
            MediaEncodingSubtypes.Bgra8, (uint)largeur, (uint)hauteur));
        var source = new MediaStreamSource(desc) {
            BufferTime = TimeSpan.Zero, CanSeek = false,
        };
        source.SampleRequested += r.ImageDemandee;
        File.Create(r.FichierVideo).Dispose();
        var fic = await StorageFile.GetFileFromPathAsync(r.FichierVideo);
        r._flux = await fic.OpenAsync(FileAccessMode.ReadWrite);
        var transcodage = await new MediaTranscoder { HardwareAccelerationEnabled = true, AlwaysReencode = true }
            .PrepareMediaStreamSourceTranscodeAsync(source, r._flux, profil);
        if (!transcodage.CanTranscode) {
            r._flux.Dispose(); File.Delete(r.FichierVideo);
            if (r._micro is not null) {
                try { await r._micro.StopRecordAsync(); } finally { r._micro.Dispose(); }
                File.Delete(r._fichierVoix!);
            }
            throw new InvalidOperationException($"encodage MP4 impossible sur ce PC ({transcodage.FailureReason})");
        }
        r._chrono.Start();
        r._encodage = transcodage.TranscodeAsync().AsTask();
        return r;
    }

    private static MediaEncodingProfile Profil(int largeur, int hauteur) {
        var p = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        p.Audio = null;
        p.Video.Width = (uint)largeur;
        p.Video.Height = (uint)hauteur;
        p.Video.FrameRate.Numerator = 10;
        p.Video.FrameRate.Denominator = 1;
        p.Video.Bitrate = (uint)Math.Clamp(largeur * hauteur * 6 / 10, 2_000_000, 8_000_000);
        return p;
    }

    /// Ouvre le micro par défaut. En cas d'échec, la raison est mémorisée dans
    /// ErreurVoix et l'enregistrement continue, sans son.
    private async Task DemarrerMicroAsync() {
        try {
            var micro = new MediaCapture();
            await micro.InitializeAsync(new MediaCaptureInitializationSettings {
                StreamingCaptureMode = StreamingCaptureMode.Audio,
            });
            _fichierVoix = Path.ChangeExtension(Fichier, ".voix.m4a");
            File.Create(_fichierVoix).Dispose();
            var cible = await StorageFile.GetFileFromPathAsync(_fichierVoix);
            await micro.StartRecordToStorageFileAsync(MediaEncodingProfile.CreateM4a(AudioEncodingQuality.Medium), cible);
            _micro = micro;
        } catch (Exception e) {
            ErreurVoix = e is UnauthorizedAccessException
                ? "Windows refuse le micro (Paramètres > Confidentialité > Microphone > applications de bureau)"
                : $"micro indisponible ({e.Message})";
            if (_fichierVoix is not null) { File.Delete(_fichierVoix); _fichierVoix = null; }
        }
    }

    /// Halo aux coordonnées relatives (fx, fy ∈ [0,1]) dans un buffer BGRA top-down :
    /// l'écran physique est plus grand que le prévisionnel, donc un halo positionné en
    /// pixels prévisionnels ne tomberait jamais au bon endroit sur la vidéo. Hors cercle,
    /// pixel inchangé ; sur l'anneau et le remplissage on mélange vers le jaune.
    public static void Halo(byte[] pixels, int largeur, int hauteur, double fx, double fy) {
        var cx = (int)(fx * largeur); var cy = (int)(fy * hauteur);
        var rayon = Math.Max(16, hauteur / 45);
        var intr = rayon - Math.Max(3, rayon / 6);
        var r2 = rayon * rayon; var i2 = intr * intr;
        for (var y = Math.Max(0, cy - rayon); y < Math.Min(hauteur, cy + rayon); y++)
            for (var x = Math.Max(0, cx - rayon); x < Math.Min(largeur, cx + rayon); x++) {
                var d2 = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                if (d2 > r2) continue;
                var alpha = d2 >= i2 ? 0.75 : 0.18; // anneau net, centre à peine voilé
                var i = (y * largeur + x) * 4;
                pixels[i] = (byte)(pixels[i] * (1 - alpha) + 32 * alpha);
                pixels[i + 1] = (byte)(pixels[i + 1] * (1 - alpha) + 208 * alpha);
                pixels[i + 2] = (byte)(pixels[i + 2] * (1 - alpha) + 255 * alpha);
            }
    }

    /// Aucun await : seulement un TryWrite dans une file bornée, pour rendre la main
    /// tout de suite à l'appelant.
    public void Ajouter(byte[] pixels) {
        var debut = _chrono.Elapsed;
        if (debut <= _dernier) return;
        _dernier = debut;
        _images.Writer.TryWrite((Retourner(pixels), debut));
    }

    /// Inverse l'ordre des lignes, colonnes inchangées.
    private byte[] Retourner(byte[] pixels) {
        var ligne = Largeur * 4;
        var image = new byte[pixels.Length];
        for (var y = 0; y < Hauteur; y++)
            System.Buffer.BlockCopy(pixels, y * ligne, image, (Hauteur - 1 - y) * ligne, ligne);
        return image;
    }

    private void ImageDemandee(MediaStreamSource source, MediaStreamSourceSampleRequestedEventArgs args) {
        var report = args.Request.GetDeferral();
        _ = Task.Run(async () => {
            try {
                if (await _images.Reader.WaitToReadAsync() && _images.Reader.TryRead(out var img))
                    args.Request.Sample = MediaStreamSample.CreateFromBuffer(img.Item1.AsBuffer(), img.Item2);
            } finally { report.Complete(); }
        });
    }

    public async Task ArreterAsync() {
        _chrono.Stop();
        _images.Writer.TryComplete();
        // le micro d'abord : l'assemblage part du fichier voix STOPPÉ ; l'encodage
        // vidéo continue pendant ce temps — l'assemblage attend que les deux aient fini.
        if (_micro is not null) try { await _micro.StopRecordAsync(); } finally { _micro.Dispose(); }
        if (_encodage is not null) try { await _encodage; } finally { _flux?.Dispose(); }
        if (_micro is not null && _fichierVoix is not null) await AssemblerAsync();
    }

    /// Voix sous le MP4 vidéo : une piste audio de fond sur un MediaComposition
    /// puis rendu H.264 + AAC. Consomme le brut ET la voix — le fichier
    /// définitif ne reste jamais qu'un seul MP4. En cas d'échec, la vidéo muette
    /// est gardée comme fichier définitif et l'exception remonte.
    private async Task AssemblerAsync() {
        var composition = new MediaComposition();
        composition.Clips.Add(await MediaClip.CreateFromFileAsync(
            await StorageFile.GetFileFromPathAsync(FichierVideo)));
        composition.BackgroundAudioTracks.Add(await BackgroundAudioTrack.CreateFromFileAsync(
            await StorageFile.GetFileFromPathAsync(_fichierVoix!)));
        var profil = Profil(Largeur, Hauteur);
        profil.Audio = AudioEncodingProperties.CreateAac(48000, 2, 128000);
        File.Create(Fichier).Dispose();
        var fic = await StorageFile.GetFileFromPathAsync(Fichier);
        var resultat = await composition.RenderToFileAsync(fic, MediaTrimmingPreference.Precise, profil);
        if (resultat != TranscodeFailureReason.None) {
            // rendu refusé : on garde la vidéo muette plutôt que de perdre la capture
            File.Delete(Fichier); File.Move(FichierVideo, Fichier);
            throw new InvalidOperationException($"assemblage de la voix impossible ({resultat}) : vidéo gardée sans voix");
        }
        File.Delete(FichierVideo); File.Delete(_fichierVoix!);
    }
}
