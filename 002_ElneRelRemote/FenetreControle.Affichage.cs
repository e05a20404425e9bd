/*
 * Handles Ctrl+V clipboard handoff, fetching the client's copy, sending files to the client
 * through a picker or drag-and-drop, re-prompting for the access code when the client refuses it,
 * keep-alive pings, and frame display. Received frames come off a channel: still-image tiles are
 * decoded off the UI thread and pasted onto the shared bitmap, while H.264 frames are decoded and
 * posted unless stale or waiting for a key frame. DemanderCle sets _attenteCle and _demanderCle,
 * which the display loop and the request side both read. Cursor state (_flecheImage,
 * _flechePointe, _flecheCurseur) lives across frames and is replaced only when a new arrow image
 * arrives.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using ElneRel.Protocole;
using ElneRel.Relais;

namespace ElneRel.Remote;

public partial class FenetreControle : Window
{
    /// <summary>
    /// Pushes whatever is copied here to the client, then sends the key vk. On the text and
    /// fallback paths the key is sent even when the clipboard write fails.
    /// </summary>
    private async Task CollerPuisToucheAsync(int vk)
    {
        // The last copy came from the client, so the local clipboard has nothing newer to push and
        // only the key goes out.
        if (CopieDuClient())
        {
            // Rien de neuf ici depuis : c'est le client qui a copié, il colle de son côté.
            Erreurs.Trace("Ctrl+V : rien de neuf ici depuis la copie chez le client : il colle la sienne");
            CtrlV(vk);
            return;
        }
        var copie = await LireCopieAsync();
        var erreurLecture = copie.Erreur;
        try
        {
            // Files take priority over text. That path returns without reaching the warning or the
            // CtrlV calls below.
            if (copie.Reels.Count + copie.Virtuels.Count > 0) { await CollerFichiersAsync(copie, vk); return; }
            var presse = Clipboard;
            var texte = presse is not null ? await presse.TryGetTextAsync() : null;
            if (!string.IsNullOrEmpty(texte))
            {
                // Text was found, so an error from reading files no longer matters and must not
                // trigger the warning.
                erreurLecture = null;
                Erreurs.Trace($"Ctrl+V : texte de {texte.Length} caractères");
                var rep = await DemanderAsync(new Requete { Op = "presse-papiers", Action = "ecrire", Texte = texte });
                if (rep.Ok) _synchro.NoterPartage(texte);
                else Alerter("presse-papiers : " + rep.Erreur);
                CtrlV(vk);
                return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // ??= keeps the error from LireCopieAsync when there is one, rather than replacing it
            // with this later exception.
            erreurLecture ??= ex.Message;
        }
        // Reached when nothing could be pasted: the user is warned, and the key is still sent.
        await AvertirSansCopieAsync(erreurLecture);
        CtrlV(vk);
    }
    /// <summary>
    /// Pulls the client's clipboard after a 250 ms wait. Cancelling _fin ends the wait, and that
    /// cancellation is not caught here.
    /// </summary>
    private async Task RecupererPressePapiersAsync()
    {
        try
        {
            await Task.Delay(250, _fin.Token);
            var rep = await DemanderAsync(new Requete { Op = "presse-papiers", Action = "lire" });
            if (!rep.Ok) return;
            // A missing content type is treated as text.
            if (rep.Contenu is null or "texte")
            {
                if (!string.IsNullOrEmpty(rep.SortieStandard) && Clipboard is { } presse)
                {
                    _synchro.NoterPartage(rep.SortieStandard);
                    await presse.SetTextAsync(rep.SortieStandard);
                    Alerter("copié chez le client : disponible ici (Ctrl+V)");
                }
            }
            else if (rep.Contenu is "image" or "fichiers")
            {
                // For an image or files only the marker is set, so the next Ctrl+V sends the key
                // without pushing the local clipboard.
                NoterCopieDuClient();
                Alerter("image ou fichiers copiés chez le client : seul le texte passe pour l'instant");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Alerter("presse-papiers : " + ex.Message);
        }
    }

    #region Envoi de fichiers — ordinateur à ordinateur via le serveur
    private static string FichierDossiers => Path.Combine(ModeSupport.DossierDonnees, "dossiers-fichiers.json");

    /// <summary>Dossiers où l'on va souvent : mémorisés, proposés au prochain envoi.</summary>
    private static DossiersFichiers LireDossiers()
    {
        // Folders that no longer exist are filtered out on every read. Any read or parse failure
        // yields two empty lists, and the file is not rewritten.
        try
        {
            var donnees = FichierAtomique.LireJson<DossiersFichiers>(FichierDossiers);
            return new DossiersFichiers(
                (donnees?.Favoris ?? new()).Where(Directory.Exists).ToList(),
                (donnees?.Recents ?? new()).Where(Directory.Exists).ToList());
        }
        catch (Exception) { return new DossiersFichiers(new(), new()); }
    }

    private static void NoterDossier(string dossier)
    {
        var donnees = LireDossiers();
        // Most recent first, with case-insensitive de-duplication and at most six entries. With
        // recents [B, A, C] and dossier "a", the list becomes [a, B, C].
        var recents = new List<string> { dossier };
        recents.AddRange(donnees.Recents.Where(r => !string.Equals(r, dossier, StringComparison.OrdinalIgnoreCase)).Take(5));
        // Write errors from I/O or access rights are ignored; the list is simply not remembered.
        try { FichierAtomique.EcrireJson(FichierDossiers, donnees with { Recents = recents }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* pas bloquant */ }
    }

    /// <summary>
    /// Close handler. Cancel must be set before the first await, because the closing event
    /// completes synchronously.
    /// </summary>
    private async void FermerAvecTransferts(object? sender, WindowClosingEventArgs e)
    {
        // Close() below comes back through this handler, and _fermetureConfirmee lets that second
        // pass through.
        if (_fermetureConfirmee || !RegleTransferts.ConfirmationRequise(FenetreFichiers.ActifsPour(_ordinateur.Client))) return;
        e.Cancel = true;
        var choix = await Dialogue.TransfertEnCoursAsync(this, FenetreFichiers.Resume(_ordinateur.Client),
            "Arrêter et fermer", true);
        // Rester keeps the window open; Arreter stops this client's transfers first; any other
        // choice closes and leaves the transfers running.
        if (choix == Dialogue.ChoixTransfert.Rester) return;
        if (choix == Dialogue.ChoixTransfert.Arreter) FenetreFichiers.ArreterTout(_ordinateur.Client);
        _fermetureConfirmee = true;
        Close();
    }

    private void Fichiers_Click(object? sender, RoutedEventArgs e)
    {
        var dossiers = LireDossiers();
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var gestion = new MenuItem { Header = "Explorateur de fichiers (ce PC ↔ client)…" };
        gestion.Click += (_, _) => _ = OuvrirGestionFichiersAsync();
        menu.Items.Add(gestion);
        void Choix(string libelle, string? dossier)
        {
            var element = new MenuItem { Header = libelle };
            element.Click += (_, _) => _ = ChoisirFichiersAsync(dossier);
            menu.Items.Add(element);
        }
        // The plain picker entry opens in the most recent folder, or in the picker's default when
        // there is none.
        Choix("Choisir des fichiers…", dossiers.Recents.FirstOrDefault());
        if (dossiers.Favoris.Count > 0)
        {
            menu.Items.Add(Titre("Favoris"));
            foreach (var f in dossiers.Favoris) Choix(f, f);
        }
        if (dossiers.Recents.Count > 0)
        {
            menu.Items.Add(Titre("Récents"));
            foreach (var r in dossiers.Recents) Choix(r, r);
        }
        menu.Items.Add(new Separator());
        // A disabled entry that serves only as a hint.
        menu.Items.Add(new MenuItem { Header = "Ou glissez des fichiers sur l'image", IsEnabled = false });
        menu.ShowAt(BoutonFichiers);
    }

    private async Task ChoisirFichiersAsync(string? dossier)
    {
        // A null or unresolvable folder leaves SuggestedStartLocation null.
        var lieu = dossier is null ? null : await StorageProvider.TryGetFolderFromPathAsync(dossier);
        var choisis = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Envoyer sur le Bureau de " + _ordinateur.Titre,
            AllowMultiple = true, SuggestedStartLocation = lieu
        });
        // Picks without a local path are dropped by OfType<string>. A cancelled picker passes an
        // empty list.
        await EnvoyerFichiersAsync(choisis.Select(f => f.TryGetLocalPath()).OfType<string>().ToList());
    }

    /// <summary>
    /// Offers a copy only for files, and never in view-only mode.
    /// </summary>
    private void Image_Survol(object? sender, DragEventArgs e)
        => e.DragEffects = e.DataTransfer.Contains(Avalonia.Input.DataFormat.File) && !_voirSeulement
            ? DragDropEffects.Copy : DragDropEffects.None;

    private async void Image_Depot(object? sender, DragEventArgs e)
    {
        // View-only windows ignore drops, and so do drops that carry no files.
        if (_voirSeulement || e.DataTransfer.TryGetFiles() is not { } fichiers) return;
        await EnvoyerFichiersAsync(fichiers.Select(f => f.TryGetLocalPath()).OfType<string>().ToList());
    }

    /// <summary>Délai avant de réessayer après des échecs : 1, 2, 4 puis 8 s au plus.</summary>
    internal static TimeSpan DelaiReprise(int echecs) => TimeSpan.FromSeconds(Math.Min(8, 1 << Math.Clamp(echecs - 1, 0, 3)));

    /// <summary>
    /// Refus venu du poste : code, jeton, signature ou autorisation.
    /// Un message « absent » n'est pas un refus : il ne dépend pas du code.
    /// </summary>
    internal static bool Refus(Exception e) => e is InvalidOperationException or UnauthorizedAccessException
        && !e.Message.Contains("absent", StringComparison.OrdinalIgnoreCase)
        && e.Message is { } m
        && new[] { "code ", "refus", "jeton", "authentification", "signature", "droit", "autoris", "interdit", "lecture seule" }
            .Any(mot => m.Contains(mot, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// If the stored code already differs from the refused one, another caller has entered a new
    /// code, so the retry can go ahead at once. Otherwise every concurrent caller shares the single
    /// dialog task held in _demandeCode.
    /// </summary>
    private Task<bool> NouveauCodeAsync(string essaye, string raison)
    {
        lock (_verrouCode)
        {
            if (AssistancePonctuelle.CodePour(_ordinateur.Client) != essaye) return Task.FromResult(true);
            return _demandeCode ??= DemanderCodeAsync(raison);
        }
    }

    private async Task<bool> DemanderCodeAsync(string raison)
    {
        // The stored code is forgotten before asking.
        AssistancePonctuelle.OublierCodeGarde(_ordinateur.Client);
        // The dialog runs on the UI thread; the caller may be on a network thread.
        var saisi = await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            TexteEtat.Text = $"{_ordinateur.Titre} refuse le code : {raison}";
            var message = raison + "\n\nNouveau code donné par la personne (6 chiffres)";
            while (true)
            {
                var texte = await Dialogue.CodeAsync(this, $"Code pour {_ordinateur.Titre}", message,
                    _ordinateur.Client, AssistancePonctuelle.CodePour(_ordinateur.Client));
                // Cancel or empty input ends the prompt. The completed false task then stays in
                // _demandeCode, so later calls with the same refused code get false without a new
                // dialog.
                if (texte is null or "") return null;
                // Non-digits are stripped, so "123 456" becomes "123456" and is accepted.
                var code = string.Concat(texte.Where(char.IsAsciiDigit));
                if (code.Length == 6) return code;
                message = "Le code a 6 chiffres.";
            }
        });
        lock (_verrouCode)
        {
            if (saisi is null) return false;
            // The new code is stored and the shared task cleared, so a later refusal opens a fresh
            // dialog.
            AssistancePonctuelle.Retenir(_ordinateur.Client, saisi);
            _demandeCode = null;
            return true;
        }
    }

    /// <summary>
    /// Awaits each task in turn, skipping nulls and swallowing every exception, so a faulted task
    /// does not stop the others from being awaited.
    /// </summary>
    private static async Task Attendre(params Task?[] taches)
    {
        foreach (var t in taches)
        {
            if (t is null) continue;
            try { await t; }
            catch (Exception) { /* fin de session sans gravité */ }
        }
    }

    /// <summary>
    /// Un poste silencieux plus longtemps que <see cref="SilenceMortelle"/> est perdu : on coupe la session.
    /// Sinon un ping garde le flux ouvert quand rien n'a été envoyé depuis un moment.
    /// </summary>
    private static async Task TenirEnVieAsync(LiaisonFlux flux, CancellationTokenSource coupure)
    {
        // Polls every 250 ms and acts only once the stream is known to understand pings.
        var lien = coupure.Token;
        try
        {
            while (!lien.IsCancellationRequested)
            {
                await Task.Delay(250, lien);
                if (flux.PingCompris)
                {
                    if (flux.DepuisReception > SilenceMortelle)
                    {
                        // Muette records that the session ended through silence before coupure
                        // ends it.
                        flux.Muette = true;
                        coupure.Cancel();
                        return;
                    }
                    if (flux.DepuisEnvoi >= PingSession)
                        await flux.EnvoyerAsync(new Requete { Op = "ecran-ping" }, lien);
                }
            }
        }
        catch (OperationCanceledException)
        {
            /* fin de session */
        }
        catch (Exception)
        {
            // Any send failure also ends the session through coupure.
            coupure.Cancel();
        }
    }
    /// <summary>
    /// Consumes frames in arrival order until the channel closes or jeton is cancelled.
    /// </summary>
    private async Task AfficherAsync(ChannelReader<ImageRecue> file, LiaisonFlux flux, CancellationToken jeton)
    {
        await foreach (var image in file.ReadAllAsync(jeton))
        {
            try
            {
                var r = image.R;
                // Tile frames have no inter-frame dependency and are always decoded and posted.
                if (!VideoH264.EstVideo(r.Codec))
                {
                    // Le décodage (le coût) hors du fil d'interface.
                    var tuiles = Decoder(r, image.Donnees);
                    await Dispatcher.UIThread.InvokeAsync(() => Poser(r, tuiles));
                    continue;
                }
                // Key-frame gating applies only once _cleConnue is set.
                if (_cleConnue)
                {
                    // A key frame ends the wait. Non-key frames are skipped while waiting, because
                    // they cannot be decoded without their reference.
                    if (r.Cle) _attenteCle = false;
                    else if (_attenteCle) continue;                                 // un trou d'image est sans remède
                    else if (Stopwatch.GetElapsedTime(image.Recue).TotalMilliseconds > 500)
                    {
                        // A non-key frame received more than 500 ms ago drops the queued non-key
                        // backlog and requests a key frame.
                        JeterVideo(file);                                           // périmée : au suivant
                        continue;
                    }
                }
                byte[] bgra;
                // A decode failure resets the decoder and waits for a key frame, but only under
                // key gating and outside cancellation. Any other failure ends the loop.
                try { bgra = await DecoderVideoAsync(r, image.Donnees.ToArray()); }
                catch (Exception) when (_cleConnue && !jeton.IsCancellationRequested)
                {
                    // Rien de cassé ne s'affiche jusqu'à la prochaine image clé.
                    _decodeur?.Dispose();
                    _decodeur = null;
                    DemanderCle();
                    continue;
                }
                await Dispatcher.UIThread.InvokeAsync(() => PoserVideo(r, bgra));
            }
            finally
            {
                // Runs on every path, continue included, so each frame's buffer is disposed.
                // PlusVieille gets the receipt time of the next queued frame, or 0 when the queue
                // is empty.
                image.Donnees.Dispose();
                // L'arrivée de la plus vieille image encore en file, ou aucune.
                flux.PlusVieille(file.TryPeek(out var suivante) ? suivante.Recue : 0L);
            }
        }
    }

    /// <summary>La file est pleine : on jette les images encore en retard, sans passer par le décodeur, et on redemande une image clé.</summary>
    private void JeterVideo(ChannelReader<ImageRecue> file)
    {
        // Stops at the first key frame or non-video item, so that one stays queued for the loop.
        while (file.TryPeek(out var r) && VideoH264.EstVideo(r.R.Codec) && !r.R.Cle && file.TryRead(out var jetable))
            jetable.Donnees.Dispose();
        DemanderCle();
    }

    /// <summary>Au prochain tour de boucle : on attend et on redemande une image clé.</summary>
    private void DemanderCle()
    {
        // _tuilesAPoser is cleared, and _demanderCle is set atomically for the thread that builds
        // the next request.
        _attenteCle = true;
        _tuilesAPoser = null;
        Interlocked.Exchange(ref _demanderCle, 1);
    }

    /// <summary>
    /// The measurement line is logged on every call, whether or not statistics are shown. Latency
    /// appears only when above 0, delay only above 100 ms, and "direct" only when a peer-to-peer
    /// link exists.
    /// </summary>
    private Task MontrerMesureAsync(Reponse r, double imagesParSeconde, double octetsParSeconde, int retard)
    {
        var mesure = $"{imagesParSeconde:0.0} img/s · {octetsParSeconde / 1024:0} Ko/s · {r.Largeur}×{r.Hauteur}" +
                     (VideoH264.EstVideo(r.Codec) ? " · " + VideoH264.Nom(r.Codec) + (r.Couleurs444 ? " 4:4:4" : "") : "") +
                     (_latence > 0 ? $" · latence {_latence} ms" : "") +
                     (retard > 100 ? $" · retard {retard} ms" : "") +
                     (EtablissementP2P.Lien(EtablissementP2P.Cle(Serveur.Port, _ordinateur.Client)) is not null
                        ? " · direct"
                        : " · via serveur");
        // Coordonnées : l'image affichée est une vue, pas le bureau — il faut les noter pour comprendre une plainte.
        _journalMesures.Noter(DateTime.Now, _ordinateur.Titre,
            _qualite switch { 0 => "rapide", 2 => "nette", _ => "normale" },
            $"{mesure} · image {r.LargeurImage}×{r.HauteurImage}" + (r.Vue is { } v ? $" · zone {v.X},{v.Y}" : ""));
        return Dispatcher.UIThread.InvokeAsync(() =>
        {
            // An unexpired alert takes precedence over the measurement text.
            if (_alerte is not null && DateTime.UtcNow < _alerteJusqua) { TexteEtat.Text = _alerte; return; }
            if (_statistiques)
            {
                // _mesureEnCours is raised only for the duration of the text assignment.
                _mesureEnCours = true;
                TexteEtat.Text = mesure + (Controle ? " · contrôle actif" : " · voir seulement");
                _mesureEnCours = false;
                CadreEtat.IsVisible = true;
            }
            else if (DateTime.UtcNow > _messageJusqua)
                CadreEtat.IsVisible = false;
        }).GetTask();
    }

    /// <summary>
    /// Built on the UI thread because it reads layout and window state. Quality 0 maps to 50, 2 to
    /// 90, anything else to 70. Calibration is sent only for 0 and 2.
    /// </summary>
    private Task<Requete> DemandeAsync()
        => Dispatcher.UIThread.InvokeAsync(() => new Requete
        {
            Op = "ecran-image",
            Largeur = LargeurAffichee(),
            ModeImage = _clientTexte || !EnVideo ? RegleCapture.Commande(_ecrans, dehors: _ecranDehors) : "tuiles-h264",
            Qualite = _qualite switch { 0 => 50, 2 => 90, _ => 70 },
            Etalonnage = _qualite is 0 or 2 ? _etalonnage : 0,
            Virgule444 = _virgule444, Postdecodage = _postdecodage && !_qualiteFixe,
            EnvoyerCurseur = _appliquerCurseur && (Controle || _montrerCurseur),
        }).GetTask();
#endregion

#region Rendu (UI)
    private int LargeurAffichee()
    {
        // Bounds are in device-independent units; multiplying by RenderScaling gives physical
        // pixels.
        var echelle = RenderScaling;
        var l = CadreImage.Bounds.Width * echelle;
        var h = CadreImage.Bounds.Height * echelle;
        // Before layout the size is zero, and 1600 is asked for instead.
        if (l <= 0 || h <= 0) return 1600;
        // On ne livre jamais plus que ce que l'ecran peut montrer : pleine hauteur, pas pleine largeur.
        if (_ecranLargeur > 0 && _ecranHauteur > 0) l = Math.Min(l, h * _ecranLargeur / _ecranHauteur);
        return Math.Max(320, (int)l);
    }

    /// <summary>Le travail de CPU hors du fil d'interface : décodage des tuiles.</summary>
    internal static List<TuileDecodee> Decoder(Reponse r, MemoryStream memoire)
    {
        // GetBuffer exposes the stream's array, which can be longer than the data. Tiles sit back
        // to back in r.Tuiles order.
        var donnees = memoire.GetBuffer();
        var tuiles = new List<TuileDecodee>(r.Tuiles.Count);
        var o = 0;
        foreach (var t in r.Tuiles)
        {
            var etendue = donnees.AsSpan(o, t.Taille);
            // The offset advances before decoding, so a failed tile does not shift the ones after
            // it.
            o += t.Taille;
            using var tuile = SKBitmap.Decode(etendue, new SKImageInfo(t.L, t.H, SKColorType.Bgra8888, SKAlphaType.Premul));
            if (tuile is null) continue;    // une tuile perdue, la suivante suffit
            // The size is clamped to what the decoder actually produced.
            tuiles.Add(new TuileDecodee(t.X, t.Y, Math.Min(t.L, tuile.Width), Math.Min(t.H, tuile.Height), tuile.Bytes));
        }
        return tuiles;
    }

    /// <summary>
    /// Runs on the UI thread. PreparerImage is told to treat the frame as full only when it is
    /// complete and has no view zone.
    /// </summary>
    private void Poser(Reponse r, List<TuileDecodee> tuiles)
    {
        _ecranLargeur = r.Largeur;
        _ecranHauteur = r.Hauteur;
        _moniteurs = r.Moniteurs;
        PreparerImage(r, r.Complete && r.Vue is null);
        // Each tile row is L·4 bytes of BGRA. Pixels are written while the bitmap is locked, and
        // the redraw is requested after the lock is released.
        using (var accroche = _image.Lock())
            foreach (var t in tuiles)
                Coller(accroche, t.Pixels, 0, t.L * 4, t.X, t.Y, t.L, t.H, r.LargeurImage, r.HauteurImage, r.Vue);
        ImageEcran.InvalidateVisual();
        AjusterTailleReelle();
        PoserFleche(r);
        EnregistrerImage(r);
    }

    /// <summary>
    /// Le curseur de l'hôte : sa nouvelle image et son point actif, le curseur posé sur l'image,
    /// et la flèche dessinée par-dessus quand on ne fait que regarder.
    /// </summary>
    private void PoserFleche(Reponse r)
    {
        // The response is kept without its base64 image, preserving position and shape.
        _reponseFleche = r.FlecheImage is null ? r : r with { FlecheImage = null };
        MontrerUac(r.UacInvisible);
        if (r.FlecheImage is { } png)                            // une nouvelle, et son point actif
            try
            {
                // Old bitmap and cursor are disposed only after the new ones exist. A bad image
                // keeps the previous one.
                using var flux = new MemoryStream(Convert.FromBase64String(png));
                var image = new Bitmap(flux);
                var ancienne = _flecheImage;
                _flecheImage = image;
                _flechePointe = new PixelPoint(r.FlechePointeX, r.FlechePointeY);
                _flecheCurseur?.Dispose();
                _flecheCurseur = new Cursor(image, _flechePointe);
                ancienne?.Dispose();
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException) { /* on garde la précédente */ }
        // Draws the host arrow only in view-only mode, when the arrow id is positive, an image is
        // known, the position is valid and the image is laid out.
        var coter = !Controle && r.FlecheId is > 0 && _flecheImage is not null && r.CurseurX >= 0 && r.Largeur > 0
            && ImageEcran.Bounds.Width > 0;
        var cacher = !Controle && !_sansCurseur && r.CurseurX >= 0 && !EnVideo;
        // In control mode the host's own cursor is used, else a standard shape or the default. In
        // view-only mode the cursor is hidden when the arrow is drawn or hiding applies.
        var curseur = Controle ? _flecheCurseur ?? CurseurStandard(r.FormeCurseur)
                             : (coter || cacher) ? Cache : null;
        // Left alone while drawing.
        if (!_dessin && ImageEcran.Cursor != curseur) ImageEcran.Cursor = curseur;
        if (!coter || _flecheImage is null)                                 // flèche de texte, main, rien
        {
            FlecheClient.IsVisible = false;
            return;
        }
        // La flèche suit l'image : son point actif tombe pile à la position du bureau.
        var origine = ImageEcran.TranslatePoint(new Point(0, 0), CadreImage) ?? new Point(0, 0);
        // Image width per desktop pixel. CurseurX is a fraction of the width: with 960 shown, 1920
        // real and CurseurX 0.5, the hotspot lands at 480 plus the origin.
        var echelle = ImageEcran.Bounds.Width / r.Largeur;
        FlecheClient.Source = _flecheImage;
        FlecheClient.Width = _flecheImage.PixelSize.Width * echelle;
        FlecheClient.Height = _flecheImage.PixelSize.Height * echelle;
        FlecheClient.Margin = new Thickness(origine.X + r.CurseurX * ImageEcran.Bounds.Width - _flechePointe.X* echelle,
            origine.Y + r.CurseurY * ImageEcran.Bounds.Height - _flechePointe.Y * echelle,
            0, 0);
        FlecheClient.IsVisible = true;
    }

    /// <summary>Le curseur standard d'Avalonia pour une forme de l'hôte ; null s'il n'y en a pas (rien n'est posé).</summary>
    private static Cursor? CurseurStandard(string? forme)
    {
        // Unknown or missing shapes map to null, so no cursor is set.
        var type = forme switch
        {
            "texte" => StandardCursorType.Ibeam, "main" => StandardCursorType.Hand,
            "attente" => StandardCursorType.Wait, "attente-fleche" => StandardCursorType.AppStarting,
            "croix" => StandardCursorType.Cross, "redim-nwse" => StandardCursorType.TopLeftCorner,
            "redim-nesw" => StandardCursorType.TopRightCorner, "redim-we" => StandardCursorType.SizeWestEast,
            "redim-ns" => StandardCursorType.SizeNorthSouth, "redim-tout" => StandardCursorType.SizeAll,
            "interdit" => StandardCursorType.No, "aide" => StandardCursorType.Help, _ => (StandardCursorType?)null,
        };
        if (type is not { } t) return null;
        // One cursor per shape name is built and cached. The lock guards the shared static
        // dictionary.
        lock (Standards) return Standards.TryGetValue(forme!, out var c) ? c : Standards[forme!] = new Cursor(t);
    }
    #endregion
}
