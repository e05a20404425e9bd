/*
 * Receives the remote machine's screen images and shows them, and reopens the link after a break
 * while showing a countdown; it also takes a single capture saved as a PNG. BouclerAsync opens a
 * "video" link and sends an "ecran" request. It then starts a display task that reads frames from
 * a single-reader channel, and a keep-alive task. Each frame received is queued and answered with
 * the next request, which carries the current delay and any pending key-image demand. State shared
 * with the rest of the class includes _fluxVue, _demanderCle, _fluxCoupe and _redemarrage.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using SkiaSharp;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using ElneRel.Protocole;
using ElneRel.Relais;
using ElneRel.Remote.Modeles;
using Reponse = ElneRel.Relais.Reponse;
using Relais = ElneRel.Relais;
using Requete = ElneRel.Relais.Requete;

namespace ElneRel.Remote;

public partial class FenetreControle : Window
{
    /// <summary>Boucle de réception des images du poste ; rouvre la liaison
    /// après une coupure, avec un décompte affiché.</summary>
    private async Task BouclerAsync(CancellationToken jeton)
    {
        // Throughput window, reset every 2 s: for example, 60 images and 3,000,000 bytes over 2.0
        // s are shown as 30 images/s and 1,500,000 bytes/s.
        var mesure = Stopwatch.StartNew();
        var images = 0;
        long octets = 0;
        // Counts consecutive failed attempts. When it is nonzero, the opening request asks for a
        // key image, and the first accepted frame ends the break display.
        var coupures = 0;
        // Time the current break began, so elapsed seconds span every retry of the same break.
        var coupureEnCours = DateTime.MinValue;
        while (!jeton.IsCancellationRequested)
        {
            string? raison = null;
            var changeMode = false;
            // Cancelling this linked source ends only the current attempt, while jeton ends the
            // whole loop. The catch filters tell the two apart by checking jeton.
            using var coupure = CancellationTokenSource.CreateLinkedTokenSource(jeton);
            var lien = coupure.Token;
            Task? envoi = null;
            Task? lecture = null;
            Exception? erreurAffichage = null;
            try
            {
                await using var liaison = await OuvrirLiaisonAsync(lien, 12, "video");
                var fluxVue = new LiaisonFlux(liaison);
                _fluxVue = fluxVue;
                var file = Channel.CreateUnbounded<ImageRecue>(
                    new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

                try
                {
                    // Mode at opening; if EnVideo later differs, the receive loop leaves so the
                    // link is reopened in the new mode.
                    var voulue = EnVideo;
                    _attenteCle = false;
                    // Clears any key-image demand left from a previous attempt, since the opening
                    // request decides that itself.
                    Interlocked.Exchange(ref _demanderCle, 0);
                    await fluxVue.EnvoyerAsync(await DemandeAsync() with { Op = "ecran", ImageCle = coupures > 0 }, lien);

                    // Display runs on its own task, ignoring cancellation; it stops when the
                    // channel is completed. A display exception is kept and cancels the attempt so
                    // the receive loop stops too.
                    envoi = Task.Run(async () =>
                    {
                        try
                        {
                            await AfficherAsync(file.Reader, fluxVue, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            erreurAffichage = ex;
                            coupure.Cancel();
                        }
                    }, CancellationToken.None);

                    // The keep-alive task gets the same source as the display task, so it can end
                    // this attempt too.
                    lecture = TenirEnVieAsync(fluxVue, coupure);

                    while (!lien.IsCancellationRequested)
                    {
                        // Each frame owns its own buffer. It is disposed here on pong or refusal;
                        // otherwise it belongs to the channel reader, or to the drain in finally.
                        var flux = new MemoryStream();
                        var rep = await liaison.RecevoirSeulAsync(flux, lien);
                        fluxVue.Recu();
                        if (rep.Pong) { flux.Dispose(); continue; }
                        // A reply is rejected if it is not Ok, or if it carries neither tiles nor
                        // a video codec.
                        if (!rep.Ok || rep.Tuiles == null && !VideoH264.EstVideo(rep.Codec))
                        {
                            flux.Dispose();
                            // An end requested by the client stops the loop with no reconnection.
                            if (FinParLeClient(rep.Erreur))
                                return;
                            raison = rep.Erreur ?? "capture refusée";
                            if (voulue && _codec == Codec.Auto) _sansVideo = true;
                            break;
                        }
                        // First accepted frame after a break: it clears the break state and shows
                        // its length. RetablirAsync is started without being awaited.
                        if (coupures > 0)
                        {
                            coupures = 0;
                            _fluxCoupe = false;
                            var duree = (int)(DateTime.UtcNow - coupureEnCours).TotalSeconds;
                            var redemarre = RaisonRedemarrage() != null;
                            _redemarrage = null;
                            await Dispatcher.UIThread.InvokeAsync(() => { MontrerCoupure(0, duree, redemarre); });
                            RetablirAsync();
                        }
                        fluxVue.PingCompris |= rep.Ping;
                        _scancodes = rep.Scancodes;
                        _vueComprise = rep.VueComprise;
                        _cleConnue |= rep.Cle;
                        var recu = Stopwatch.GetTimestamp();
                        if (fluxVue.Retard == 0)
                            fluxVue.PlusVieille(recu);
                        file.Writer.TryWrite(new ImageRecue(rep, flux, recu));
                        // A new request is sent only after each frame arrives.
                        // Interlocked.Exchange reads and clears a key-image demand set elsewhere,
                        // so that demand is sent exactly once.
                        var requete = await DemandeAsync();
                        await fluxVue.EnvoyerAsync(requete with {
                            Retard = fluxVue.Retard,
                            ImageCle = Interlocked.Exchange(ref _demanderCle, 0) == 1,
                        }, lien);

                        images++;
                        octets += rep.Taille;
                        if (mesure.ElapsedMilliseconds >= 2000)
                        {
                            await MontrerMesureAsync(rep, images / mesure.Elapsed.TotalSeconds,
                                octets / mesure.Elapsed.TotalSeconds, fluxVue.Retard);
                            mesure.Restart();
                            images = 0;
                            octets = 0;
                        }

                        // A mode change made while frames are streaming ends the attempt without
                        // recording a reason.
                        if (EnVideo != voulue)
                        {
                            changeMode = true;
                            break;
                        }
                    }
                }
                finally
                {
                    // Only when the whole loop is cancelled is the remote asked to finish the
                    // screen.
                    if (jeton.IsCancellationRequested)
                        await FinirEcranAsync(liaison);
                    // Order matters: completing the channel ends the display task, cancelling ends
                    // the keep-alive, and both are awaited before the drain, so nothing else is
                    // still reading when the buffers are disposed.
                    file.Writer.TryComplete();
                    coupure.Cancel();
                    await Attendre(envoi, lecture);
                    // Images jamais affichées : on libère leur tampon.
                    while (file.Reader.TryRead(out var perdue)) perdue.Donnees.Dispose();
                }
            }
            catch (OperationCanceledException) when (!jeton.IsCancellationRequested)
            {
                // Coupure : handshake, lecture ou envoi interrompus ;
                // la boucle rouvre la liaison.
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                if (FinParLeClient(ex.Message))
                    break;
                if (Refus(ex))
                {
                    await ReconnexionRefuseeAsync(ex.Message);
                    break;
                }
                raison = ex.Message;
            }

            if (jeton.IsCancellationRequested) break;
            // Simple changement de mode : on rouvre aussitôt.
            if (changeMode && raison == null && erreurAffichage == null) continue;
            // An attempt cancelled with no refusal, exception or display error is reported as a
            // silent link.
            raison ??= erreurAffichage != null ? $"affichage : {erreurAffichage.Message}"
                                               : "liaison muette depuis 10 s";
            // Only the first failure of a break sets the start time; later ones only raise the
            // count used by DelaiReprise.
            if (coupures++ == 0)
            {
                _fluxCoupe = true;
                coupureEnCours = DateTime.UtcNow;
            }
            var attente = DelaiReprise(coupures);
            var echeance = DateTime.UtcNow + attente;
            var cause = RaisonRedemarrage() ?? raison;
            try
            {
                // The countdown is refreshed at most once per second, and the delay is clamped to
                // between 1 and 1000 ms so the last tick lands on the deadline. For example, with
                // 2.4 s left it shows 3 and waits 1000 ms, then shows 2, then 1 and waits 400 ms.
                while (DateTime.UtcNow < echeance)
                {
                    var depuis = (int)(DateTime.UtcNow - coupureEnCours).TotalSeconds;
                    var reste = (int)Math.Ceiling((echeance - DateTime.UtcNow).TotalSeconds);
                    await Dispatcher.UIThread.InvokeAsync(() => MontrerCoupure(reste, depuis, _redemarrage != null, cause));

                    await Task.Delay(TimeSpan.FromMilliseconds(
                        Math.Clamp((echeance - DateTime.UtcNow).TotalMilliseconds, 1, 1000)), jeton);
                }
            }
            catch (OperationCanceledException) { break; }
            // Shows zero remaining before the loop reopens the link.
            var depuisEssai = (int)(DateTime.UtcNow - coupureEnCours).TotalSeconds;
            await Dispatcher.UIThread.InvokeAsync(() => MontrerCoupure(0, depuisEssai, _redemarrage != null));
        }
    }

    /// <summary>Demande ponctuelle d'une image du poste, enregistrée en PNG
    /// puis ouverte.</summary>
    private async Task DemanderEcranAsync()
    {
        // Every failure, including cancellation through _fin, ends in an alert rather than
        // propagating to the caller.
        try
        {
            var dossier = DossierPc();
            var chemin = Path.Combine(dossier, $"ecran-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            await using var liaison = await OuvrirLiaisonAsync(_fin.Token, 3, null);
            Reponse rep;
            // The file is written while the reply streams in, so it exists before the outcome is
            // known; it is deleted on refusal.
            await using (var fichier = File.Create(chemin))
            {
                rep = await liaison.RecevoirAsync(new Requete { Op = "ecran" }, fichier, _fin.Token);
            }

            if (!rep.Ok)
            {
                File.Delete(chemin);
                Alerter(rep.Erreur ?? "capture refusée");
                return;
            }

            Alerter($"capture : {chemin}");
            // Shell execution opens the PNG with the system's default handler; the returned
            // process is only disposed.
            Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Alerter($"capture : {ex.Message}");
        }
    }
}
