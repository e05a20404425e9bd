/*
 * Fetches profile pictures from the relay on request and keeps the PNG bytes in a shared cache
 * keyed by fingerprint. It also builds round badges that show the picture, a Tuga icon, or
 * initials on a terracotta background. RondAsync returns a badge already drawn with the fallback,
 * then loads the picture on a pool thread and redraws through Poser on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>Photos de profil : on les charge à la demande, on les garde en cache, on les dessine en rond.</summary>
public static class Photos
{
    // Indexé par empreinte — deux techniciens de même prénom ne se confondent plus.
    private static readonly Dictionary<string, byte[]> ParEmpreinte = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards ParEmpreinte, which is read and written both from pool threads started by RondAsync
    /// and from callers on the UI thread.
    /// </summary>
    private static readonly Lock Verrou = new();

    /// <summary>
    /// Without a fingerprint the cache is skipped and the relay is always queried. Any failure,
    /// whether connection, refused reply or bad base64, returns null instead of throwing.
    /// </summary>
    public static async Task<byte[]?> LireAsync(string login, string? empreinte = null)
    {
        if (empreinte is not null)
        {
            lock (Verrou)
                if (ParEmpreinte.TryGetValue(empreinte, out var cache)) return cache;
        }
        try
        {
            // L'avatar est servi par le relais, depuis sa base.
            var (plateforme, flux) = await ConnexionTechnicien.OuvrirAsync(CancellationToken.None);
            // Both the connection and its stream are disposed when the method returns, on success
            // or on error.
            using var _ = plateforme; await using var __ = flux;
            await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "avatar", Texte = login }, CancellationToken.None);
            var rep = await ConsoleProtocole.LireReponseAsync(flux, CancellationToken.None);
            if (!rep.Ok || rep.Contenu is null) return null;
            var png = Convert.FromBase64String(rep.Contenu);
            // The key is computed from the bytes received, so a later call passing that
            // fingerprint gets the cached copy without a round trip.
            lock (Verrou) ParEmpreinte[Avatars.EmpreinteDe(png)] = png;
            return png;
        }
        catch (Exception) { return null; }
    }

    public static string Initiales(string nom)
    {
        var m = nom.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Takes the first letter of the first two words, so "jean paul marie" gives "JP". An empty
        // or blank name gives an empty string.
        return new string(m.Take(2).Select(x => char.ToUpperInvariant(x[0])).ToArray());
    }

    /// <summary>Une pastille ronde : la photo, ou les initiales sur fond terre cuite.</summary>
    public static Border Rond(string nom, byte[]? png, double cote)
    {
        var pastille = new Border
        {
            Width = cote, Height = cote, CornerRadius = new CornerRadius(cote / 2),
            ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center,
        };
        Poser(pastille, nom, png);
        return pastille;
    }

    /// <summary>La même pastille, mais qui se remplit une fois la photo arrivée — le réseau
    /// ne bloque pas l'interface.</summary>
    public static Border RondAsync(string nom, string login, string? empreinte, double cote)
    {
        var pastille = Rond(nom, null, cote);
        // Without a fingerprint no request is made and the badge keeps its fallback.
        if (empreinte is not null)
            _ = Task.Run(async () =>
            {
                var png = await LireAsync(login, empreinte);
                // Poser changes controls, so it is posted to the UI thread rather than called from
                // the pool thread.
                if (png is not null)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => Poser(pastille, nom, png));
            });
        return pastille;
    }

    public static void Poser(Border pastille, string nom, byte[]? png)
    {
        if (png is not null)
        {
            try
            {
                // Clears any fallback colour so it does not show around the picture.
                pastille.Background = null;
                // If the bytes do not decode, the exception is swallowed and the badge falls
                // through to the icon or initials.
                pastille.Child = new Image { Source = new Bitmap(new MemoryStream(png)), Stretch = Avalonia.Media.Stretch.UniformToFill };
                return;
            }
            catch (Exception) { }
        }
        if (Tuga.Est(nom))
        {
            pastille.Background = null; pastille.Child = Tuga.Icone(pastille.Width);
        }
        else
        {
            pastille.Background = new SolidColorBrush(Palette.Terracotta);
            // The font size scales with the badge, so a 40-pixel badge gets 14.4-point initials.
            pastille.Child = new TextBlock
            {
                Text = Initiales(nom), Foreground = new SolidColorBrush(Palette.EncreLogo), FontWeight = FontWeight.Bold,
                FontSize = pastille.Width * 0.36,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
        }
    }

    public static event Action? MaPhotoChangee;
    /// <summary>
    /// Handlers run synchronously on the thread that calls this method.
    /// </summary>
    public static void SignalerChangement() => MaPhotoChangee?.Invoke();
}
