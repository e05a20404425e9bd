/*
 * Lets the user pick an image, then drag it and zoom it inside a 280-pixel square frame marked
 * with a dashed circle, and uploads the framed square as a small PNG. ChoisirAsync decodes and
 * shrinks the file into _source, then resets the centre and zoom. Dragging, the mouse wheel and
 * the slider change _cx, _cy or the zoom, and each of them ends in Placer. Placer clamps the
 * centre, moves the shown image and rebuilds the preview through Exporter. Saving and removing
 * both go through EnvoyerAsync, which hands PNG bytes, or null for removal, to
 * PhotoTechnicien.ChangerAsync and closes the window on success.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Shapes = Avalonia.Controls.Shapes;
using ElneRel.Relais;
using SkiaSharp;

namespace ElneRel.Remote;

/// <summary>Réglage de la photo de compte : on la tire dans le rond puis on règle le zoom, comme un site.
/// Ce n'est pas une retouche d'image : c'est le résultat visé — un visage centré, présent partout.
/// L'envoi se fait au clic ; il se répercute tout seul sur toutes les fenêtres.</summary>
public sealed class FenetrePhoto : Window
{
    /// <summary>Côté du cadre, en pixels d'écran.</summary>
    private const double Cadre = 280;

    private readonly Canvas _toile;
    private readonly Image _image;        // l'image montrée, déjà à la bonne échelle
    private readonly Image _apercu;       // ce qui partira vraiment, rogné dans le rond d'à côté
    private readonly Slider _zoom;
    private readonly TextBlock _etat;
    private readonly Button _enregistrer;
    /// <summary>
    /// Disposed and replaced only in ChoisirAsync, after the new image has been decoded and
    /// resized.
    /// </summary>
    private SKBitmap? _source;            // l'image choisie, ramenée à 1200 px au plus
    /// <summary>
    /// The point of the source image that sits under the frame's centre, which is 140 screen pixels
    /// from each edge; Placer keeps it far enough from the borders that the frame is always
    /// covered.
    /// </summary>
    private double _cx, _cy;              // centre du cadre, en pixels de l'image choisie

    public FenetrePhoto(bool aUnePhoto)
    {
        _toile = new Canvas { Width = Cadre, Height = Cadre };
        _image = new Image { Stretch = Stretch.Fill };
        _apercu = new Image { Stretch = Stretch.UniformToFill };
        // The zoom multiplies Echelle, so at 4 the frame shows a quarter of the width it shows at
        // 1.
        _zoom = new Slider { Minimum = 1, Maximum = 4, Value = 1, Width = 220 };
        _etat = new TextBlock { Classes = { "Aide" }, TextWrapping = TextWrapping.Wrap };
        _enregistrer = new Button { Content = "Enregistrer", Classes = { "Principal" }, Padding = new Thickness(18, 0), IsEnabled = false };

        Title = "Ma photo - ElneRel Remote";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (IBrush)Avalonia.Application.Current!.FindResource("Fond")!;
        _toile.Children.Add(_image);

        // Le cadre : coins arrondis, tirable, avec le rond tracé par-dessus.
        var cadre = new Border
        {
            Width = Cadre,
            Height = Cadre,
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.SizeAll),
            Background = (IBrush)Avalonia.Application.Current!.FindResource("SurfaceDouce")!,
            Child = new Panel
            {
                Children =
                {
                    _toile,
                    new Shapes.Ellipse
                    {
                        Stroke = Brushes.White,
                        StrokeThickness = 2,
                        StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4, 3 },
                        IsHitTestVisible = false,
                        Margin = new Thickness(1),
                    },
                },
            },
        };
        Tirer(cadre);
        // Any change of Value goes through here, including the reset in ChoisirAsync and the wheel
        // handler in Tirer.
        _zoom.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) Placer(); };

        var choix = new Button { Content = "Choisir une image…", Classes = { "Fantome" } };
        choix.Click += async (_, _) => await ChoisirAsync();

        var retirer = new Button { Content = "Retirer ma photo", Classes = { "Lien" }, IsVisible = aUnePhoto };
        // Null means removal; EnvoyerAsync sends it as is.
        retirer.Click += async (_, _) => await EnvoyerAsync(null);

        var annuler = new Button { Content = "Annuler", Classes = { "Fantome" } };
        annuler.Click += (_, _) => Close();
        _enregistrer.Click += async (_, _) =>
        {
            // A null result means no size fit the byte limit; Exporter has already written the
            // message.
            var png = Exporter();
            if (png is not null) await EnvoyerAsync(png);
        };

        // « Retirer » est tout à gauche ; à droite, les deux boutons de décision.
        var bas = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        var decisions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        decisions.Children.Add(annuler);
        decisions.Children.Add(_enregistrer);
        DockPanel.SetDock(decisions, Dock.Right);
        bas.Children.Add(decisions);
        bas.Children.Add(retirer);

        Content = new StackPanel
        {
            Margin = new Thickness(28, 24),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Ma photo", Classes = { "GrandTitre" } },
                new TextBlock
                {
                    Text = "Elle paraît dans l'application, et chez le client quand vous êtes connecté à son PC.",
                    Classes = { "Aide" },
                    TextWrapping = TextWrapping.Wrap,
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 18,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        cadre,
                        new StackPanel
                        {
                            Spacing = 6,
                            VerticalAlignment = VerticalAlignment.Top,
                            Children =
                            {
                                new Border
                                {
                                    Width = 64,
                                    Height = 64,
                                    CornerRadius = new CornerRadius(32),
                                    ClipToBounds = true,
                                    Background = (IBrush)Avalonia.Application.Current!.FindResource("Trait")!,
                                    Child = _apercu,
                                },
                                new TextBlock { Text = "Aperçu", Classes = { "Aide" }, HorizontalAlignment = HorizontalAlignment.Center },
                            },
                        },
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children = { new TextBlock { Text = "Zoom", VerticalAlignment = VerticalAlignment.Center }, _zoom },
                },
                choix,
                _etat,
                bas,
            },
        };

        // The picker opens as soon as the window appears; if it is cancelled, the window stays
        // with Enregistrer disabled.
        Opened += async (_, _) => await ChoisirAsync();
    }

    private async Task ChoisirAsync()
    {
        var fichiers = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choisir une photo",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Images") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp" } } },
        });
        // Cancelling keeps any image already loaded, along with its placement.
        if (fichiers.Count == 0) return;
        try
        {
            await using var flux = await fichiers[0].OpenReadAsync();
            using var brut = new MemoryStream();
            await flux.CopyToAsync(brut);
            // Decode gives null for unreadable data, so it is turned into an exception that the
            // catch reports.
            using var decodee = SKBitmap.Decode(brut.ToArray()) ?? throw new InvalidDataException("image illisible");
            // Trop d'image à tirer et à garder en mémoire pour rien : 1200 px suffit largement.
            double k = Math.Min(1, 1200.0 / Math.Max(decodee.Width, decodee.Height));
            // The longest side is capped at 1200: a 4000×3000 image gets k = 0.3 and becomes
            // 1200×900, and a smaller image keeps k = 1. Math.Max(1, …) keeps a very thin image at
            // least one pixel wide and high.
            var source = decodee.Resize(new SKImageInfo(Math.Max(1, (int)(decodee.Width * k)), Math.Max(1, (int)(decodee.Height * k))),
                new SKSamplingOptions(SKCubicResampler.Mitchell)) ?? throw new InvalidDataException("image illisible");
            // The old bitmap is freed only once the new one exists, so a failed load leaves the
            // current image in use.
            _source?.Dispose();
            _source = source;
            // The shown Avalonia bitmap is built from a PNG encoding of the resized source.
            using var montree = SKImage.FromBitmap(_source).Encode(SKEncodedImageFormat.Png, 100);
            _image.Source = new Bitmap(montree.AsStream());

            // A new image starts centred at zoom 1. Placer is called explicitly below, because
            // setting Value to 1 raises no change when it is already 1.
            _cx = _source.Width / 2.0;
            _cy = _source.Height / 2.0;
            _zoom.Value = 1;
            _enregistrer.IsEnabled = true;
            _etat.Text = "Tirez l'image pour la placer dans le rond.";
            Placer();
        }
        catch (Exception exc)
        {
            _etat.Text = "Image non lue : " + exc.Message;
        }
    }

    /// <summary>Échelle : au zoom 1, le petit côté de l'image remplit juste le cadre.</summary>
    private double Echelle => _source is null ? 1 : Cadre / Math.Min(_source.Width, _source.Height) * _zoom.Value;

    /// <summary>Remet l'image à sa place dans la toile, puis rafraîchit l'aperçu à partir de ce que l'on exporterait.</summary>
    private void Placer()
    {
        if (_source is null) return;
        // For a 1200×900 source at zoom 1, e = 280 / 900 ≈ 0.311, so the shown image is about
        // 373×280.
        double e = Echelle;
        // Half the frame (140 screen pixels) expressed in source pixels. With e ≈ 0.311 that is
        // 450, so on a 900-pixel height _cy is forced to exactly 450 and _cx may range from 450 to
        // 750.
        double moitie = 140 / e;
        _cx = Math.Clamp(_cx, moitie, _source.Width - moitie);   // on ne peut pas sortir l'image du cadre
        _cy = Math.Clamp(_cy, moitie, _source.Height - moitie);
        _image.Width = _source.Width * e;
        _image.Height = _source.Height * e;
        // Shifting by 140 − _cx·e puts source point _cx at the middle of the 280-pixel canvas.
        Canvas.SetLeft(_image, 140 - _cx * e);
        Canvas.SetTop(_image, 140 - _cy * e);

        // The preview is rebuilt with a full export on every drag step and every zoom change.
        var png = Exporter();
        if (png is not null)
            _apercu.Source = new Bitmap(new MemoryStream(png));
    }

    /// <summary>Tirage au doigt ou à la souris, et molette pour le zoom.</summary>
    private void Tirer(Control cadre)
    {
        // Holds the last pointer position during a drag and is null otherwise; it belongs to this
        // frame's handlers only.
        Point? avant = null;
        cadre.PointerPressed += (_, e) =>
        {
            avant = e.GetPosition(cadre);
            // Capture keeps move and release events coming when the pointer leaves the frame
            // mid-drag.
            e.Pointer.Capture(cadre);
        };
        cadre.PointerMoved += (_, e) =>
        {
            if (avant is not { } p) return;
            var actuel = e.GetPosition(cadre);
            // Moving the pointer right moves the image right, so the centre moves left in the
            // source. Dividing by Echelle converts screen pixels to source pixels: 31 screen
            // pixels at e ≈ 0.311 shift the centre about 100 source pixels.
            _cx -= (actuel.X - p.X) / Echelle;
            _cy -= (actuel.Y - p.Y) / Echelle;
            avant = actuel;
            Placer();
        };
        cadre.PointerReleased += (_, e) =>
        {
            avant = null;
            e.Pointer.Capture(null);
        };
        // Each wheel unit changes the zoom by 0.2 within the slider's range, and the new value
        // reaches Placer through the slider's change handler.
        cadre.PointerWheelChanged += (_, e) =>
            _zoom.Value = Math.Clamp(_zoom.Value + e.Delta.Y * 0.2, _zoom.Minimum, _zoom.Maximum);
    }

    /// <summary>PNG de l'image telle qu'elle est placée dans le cadre.</summary>
    private byte[]? Exporter()
    {
        if (_source is null) return null;
        // This is the same square Placer shows in the frame, since the centre has already been
        // clamped there.
        double moitie = 140 / Echelle;
        var decoupe = new SKRect((float)(_cx - moitie), (float)(_cy - moitie), (float)(_cx + moitie), (float)(_cy + moitie));
        // The sizes are tried from largest to smallest, and the first PNG of at most 48 KiB
        // (49,152 bytes) is returned. The output is the whole square; the circle exists only on
        // screen and in the preview's rounded border.
        foreach (int taille in new[] { 128, 112, 96 })
        {
            // Every size is redrawn from the source crop rather than shrunk from the previous
            // attempt.
            using var sortie = new SKBitmap(taille, taille, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var toile = new SKCanvas(sortie))
            using (var source = SKImage.FromBitmap(_source))
            using (var papier = new SKPaint { IsAntialias = true })
                // Cubique: l'agrandissement pixélise net sinon.
                toile.DrawImage(source, decoupe, new SKRect(0, 0, taille, taille), new SKSamplingOptions(SKCubicResampler.Mitchell), papier);
            using var png = SKImage.FromBitmap(sortie).Encode(SKEncodedImageFormat.Png, 100);
            byte[] brut = png.ToArray();
            if (brut.Length <= 48 * 1024) return brut;
        }
        // Because Placer also calls Exporter, this message can appear while dragging, before any
        // click on Enregistrer.
        _etat.Text = "Image trop chargée pour une photo de compte : choisissez-en une plus simple.";
        return null;
    }

    private async Task EnvoyerAsync(byte[]? png)
    {
        // Only Enregistrer is disabled during the send; Retirer and Annuler stay usable.
        _enregistrer.IsEnabled = false;
        _etat.Text = png is null ? "Retrait de la photo…" : "Envoi…";
        try
        {
            await PhotoTechnicien.ChangerAsync(png);
            // Other windows are notified only after the change has succeeded, just before closing.
            Photos.SignalerChangement();
            Close();
        }
        catch (Exception exc)
        {
            _etat.Text = "Photo refusée : " + exc.Message;
            // Enregistrer comes back only if an image is loaded, so a failed removal with no image
            // chosen leaves it disabled.
            _enregistrer.IsEnabled = _source is not null;
        }
    }
}
