/*
 * Runs a console field check of the remote link and returns an exit code: 2 without a technician
 * session, 1 on any failure, 0 on success. A first local encrypted connection asks for screen
 * images one at a time and checks that every announced tile decodes. In video mode it also paints
 * the tiles onto a running frame and feeds twenty frames to a recorder. A second connection then
 * moves the mouse. Both phases share one 60-second cancellation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ElneRel.Relais;
using ElneRel.Support;
using SkiaSharp;

namespace ElneRel.Remote;

/// <summary>
/// Essai de terrain par la liaison chiffrée locale : quelques images d'écran
/// (enregistrées en vidéo sur demande), puis un déplacement de la souris au centre.
/// </summary>
public static class Essai
{
    public static async Task<int> ExecuterAsync(string pc, bool video = false)
    {
        Console.WriteLine("dossier des donnees : " + ModeSupport.DossierDonnees);
        Console.WriteLine("technicien : " + (ConnexionTechnicien.Technicien ?? "(pas de session : se connecter dans l'application)"));
        if (ConnexionTechnicien.Technicien == null)
            return 2;

        // One token bounds both connections, so the screen frames and the mouse step together get
        // 60 seconds.
        using var fin = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        try
        {
            var chrono = Stopwatch.StartNew();
            await using var liaison = await LiaisonConsole.OuvrirAsync("127.0.0.1", Serveur.Port, fin.Token, 3, false, pc, null);
            Console.WriteLine($"liaison chiffree vers {pc} : {chrono.ElapsedMilliseconds} ms");

            var suite = new Requete
            {
                Op = "ecran-suite",
                Format = "flux-tuiles",
                // Sans mode d'image, le PC rend une capture PNG sans tuiles : l'essai échouait toujours.
                ModeImage = RegleCapture.Commande(1),
                Qualite = 70,
                LargeurMax = 1280,
                SansFond = true,
            };
            // The first request goes out as "ecran" and each later one as "ecran-suite". A
            // follow-up is sent only after the previous reply is read, so no more than one request
            // is ever pending.
            await liaison.EnvoyerSeulAsync(suite with { Op = "ecran" }, fin.Token);

            Enregistreur? enregistreur = null;
            SKBitmap? image = null;
            // Video needs 20 frames and the plain check 5. The same count decides when the
            // recording stops.
            int dernier = video ? 20 : 5;
            for (int numero = 1; numero <= dernier; numero++)
            {
                using var flux = new MemoryStream();
                var reponse = await liaison.RecevoirSeulAsync(flux, fin.Token);
                if (!reponse.Ok || reponse.Tuiles == null)
                {
                    Console.WriteLine("ERREUR ecran : " + reponse.Erreur);
                    return 1;
                }

                if (video)
                {
                    // Une image complète ou un changement de taille repart d'un fond neuf.
                    if (image == null || reponse.Complete || image.Width != reponse.LargeurImage)
                    {
                        image?.Dispose();
                        image = new SKBitmap(reponse.LargeurImage, reponse.HauteurImage, SKColorType.Bgra8888, SKAlphaType.Premul);
                    }

                    using (var canvas = new SKCanvas(image))
                    {
                        foreach (var tuile in FenetreControle.Decoder(reponse, flux))
                        {
                            using var morceau = new SKBitmap(new SKImageInfo(tuile.L, tuile.H, SKColorType.Bgra8888, SKAlphaType.Premul));
                            // Each tile is copied as 4 bytes per pixel, so a 64×64 tile is 16,384
                            // bytes.
                            Marshal.Copy(tuile.Pixels, 0, morceau.GetPixels(), tuile.L * tuile.H * 4);
                            canvas.DrawBitmap(morceau, tuile.X, tuile.Y);
                        }
                    }

                    if (enregistreur == null)
                    {
                        // The recorder is created once, from the size of the first frame. Later
                        // frames are resized to that size instead of changing it.
                        var (largeur, hauteur) = Enregistreur.Taille(image.Width, image.Height);
                        enregistreur = await Enregistreur.DemarrerAsync(
                            Path.Combine(Path.GetTempPath(), $"essai-drarodex-{DateTime.Now:HHmmss}.mp4"), largeur, hauteur, false);
                    }

                    using (var copie = image.Resize(
                        new SKImageInfo(enregistreur.Largeur, enregistreur.Hauteur, SKColorType.Bgra8888, SKAlphaType.Premul),
                        new SKSamplingOptions(SKCubicResampler.Mitchell)))
                    {
                        enregistreur.Ajouter(copie.Bytes);
                        await Task.Delay(100);
                    }
                }

                // Recording stops at frame 20, the last one in video mode, so the summary line
                // comes before the final image line.
                if (video && numero == 20 && enregistreur != null)
                {
                    await enregistreur.ArreterAsync();
                    Console.WriteLine($"video : {enregistreur.Fichier} ({new FileInfo(enregistreur.Fichier!).Length / 1024} Ko, {enregistreur.Largeur}x{enregistreur.Hauteur}, {enregistreur.Duree.TotalSeconds:0.0} s)");
                }

                // No follow-up is sent after the last frame, so no reply is left unread when the
                // connection is disposed.
                if (numero < dernier)
                    await liaison.EnvoyerSeulAsync(suite, fin.Token);

                // Decoded here in both modes. When the decoded count differs from the announced
                // tile count, the check fails with 1.
                var tuiles = FenetreControle.Decoder(reponse, flux);
                Console.WriteLine($"image {numero} : ecran {reponse.Largeur}x{reponse.Hauteur}, image {reponse.LargeurImage}x{reponse.HauteurImage}, {reponse.Tuiles.Count} tuiles ({tuiles.Count} decodees), {reponse.Taille / 1024} Ko");
                if (tuiles.Count != reponse.Tuiles.Count)
                    return 1;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERREUR : " + ex.Message);
            return 1;
        }

        try
        {
            // A fresh connection is opened for the input step because the first one was disposed
            // when its block ended.
            await using var liaison = await LiaisonConsole.OuvrirAsync("127.0.0.1", Serveur.Port, fin.Token, 3, false, pc, null);
            // The output reports the point 0.5, 0.5 as the screen center.
            var reponse = await liaison.EchangerAsync(new Requete { Op = "entree", Action = "deplace", X = 0.5, Y = 0.5 }, fin.Token);
            Console.WriteLine(reponse.Ok ? "souris : deplacee au centre" : "ERREUR souris : " + reponse.Erreur);
            return reponse.Ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERREUR souris : " + ex.Message);
            return 1;
        }
    }
}
