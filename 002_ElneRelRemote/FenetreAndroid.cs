/*
 * Shows a fixed-width, non-resizable window with a QR code for the Android APK link, the same link
 * as selectable text, and install instructions. Lien() reads the link from the "android" field of
 * the relay settings file and falls back to the default link if reading fails or the value is
 * empty. The constructor calls it once, renders the QR code to a PNG bitmap, and frees that bitmap
 * when the window closes.
 */
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElneRel.Relais;
using QRCoder;

namespace ElneRel.Remote;

/// <summary>
/// Affiche un QR code menant a l'APK Android : on le lit avec l'appareil photo du telephone,
/// on telecharge, on installe.
/// </summary>
public sealed class FenetreAndroid : Window
{
    public const string LienParDefaut = "https://downloads.example/remote/telechargement/ElneRel-Remote-Android.apk";

    /// <summary>Lien de l'APK : surchargeable via le champ "android" des reglages du relais,
    /// pour suivre un changement d'hebergement sans reinstaller le bureau.</summary>
    public static string Lien()
    {
        // Any exception is swallowed so the default link is returned, including a missing file,
        // invalid JSON, or an "android" value that is not a string (GetString throws then).
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(ModeSupport.FichierReglages));
            // The pattern needs a non-null string of length above zero, so a JSON null or an empty
            // string falls through to the default.
            if (doc.RootElement.TryGetProperty("android", out var android) && android.GetString() is { Length: > 0 } lien)
                return lien;
        }
        catch (Exception) { }
        return LienParDefaut;
    }

    private readonly Bitmap _qr;

    public FenetreAndroid()
    {
        // The link is read once, so the QR code and the printed text always match.
        var lien = Lien();
        Title = "Application Android - ElneRel Remote";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var dessin = new QRCodeGenerator();
        using var donnees = dessin.CreateQrCode(lien, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(donnees);
        // GetGraphic(10) draws each module as 10 pixels, and the Image then scales the result to
        // 260 by 260.
        using var memoire = new MemoryStream(png.GetGraphic(10));
        _qr = new Bitmap(memoire);

        var panneau = new StackPanel { Margin = new Thickness(28, 24) };
        panneau.Children.Add(new TextBlock { Text = "ElneRel Remote sur Android", FontSize = 20, FontWeight = FontWeight.Bold });
        panneau.Children.Add(new TextBlock
        {
            Text = "Lisez ce code avec l'appareil photo du téléphone, puis ouvrez le fichier téléchargé. " +
                   "Android demande d'autoriser l'installation depuis le navigateur.",
            Classes = { "Aide" }, Margin = new Thickness(0, 6, 0, 16),
        });
        panneau.Children.Add(new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(14), Padding = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Center, BoxShadow = BoxShadows.Parse("0 4 18 0 " + Palette.Texte(Palette.Encre12)),
            Child = new Avalonia.Controls.Image { Source = _qr, Width = 260, Height = 260 },
        });
        panneau.Children.Add(new SelectableTextBlock
        {
            Text = lien, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
        });
        panneau.Children.Add(new TextBlock
        {
            Text = "Ensuite, la connexion avec votre compte de technicien (e-mail, mot de passe, code).",
            Classes = { "Aide" }, Margin = new Thickness(0, 10, 0, 0),
        });
        Content = panneau;
        // The bitmap stays alive while the Image displays it and is only freed here.
        Closed += (_, _) => _qr.Dispose();
    }
}
