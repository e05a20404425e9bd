using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ElneRel.Protocole;
using ElneRel.Relais;

namespace ElneRel.Remote;

public partial class FenetreControle : Window
{
    /// <summary>True si le message annonce la fin de la session : la session est alors annulée et
    /// l'annonce de fin passe au thread UI (une seule fois).</summary>
    private bool FinParLeClient(string? message)
    {
        if (ControleVue.LireFin(message) == ControleVue.Fin.Aucune)
        {
            return false;
        }
        if (Interlocked.Exchange(ref _finClient, 1) == 0)
        {
            _finA = DateTime.UtcNow;
            try { _session?.Cancel(); } catch (ObjectDisposedException) { }
            // La boîte modale bloque le dispatcher jusqu'à la réponse : elle ne part pas ici, dans le travail passé au transport.
            Dispatcher.UIThread.Post(() =>
            {
                // Le pointage par mac ne doit pas garder une console fermée pour une session vivante.
                SessionsParIdChange?.Invoke();
                _ = AnnoncerFinAsync(message);
            });
        }
        return true;
    }

    private async Task AnnoncerFinAsync(string? message)
    {
        ControleVue.Annonce n = ControleVue.Annoncer(message, _ordinateur.ParId);
        if (n.Fin == ControleVue.Fin.Bloquee)
        {
            TexteEtat.Text = n.Etat;
            await Dialogue.MessageAsync(this, n.Message, ElneRel.Remote.Icone.Bouclier, n.Titre);
            Close();
            return;
        }
        if (n.Fin == ControleVue.Fin.Refus)
        {
            // Le pointage par mac revient à l'instant.
            FenetreAccueil.NoterRefus(_ordinateur.Client);
            TexteEtat.Text = n.Etat;
            await Dialogue.MessageAsync(this, n.Message, ElneRel.Remote.Icone.Info, n.Titre);
            Close();
            return;
        }
        TexteEtat.Text = n.Etat;
        if (_ordinateur.ParId)
        {
            // Un ID demande son code à chaque fois : on reproposerait quatre mots sans voix qui le donne.
            ElneRel.Relais.AssistancePonctuelle.OublierCode(_ordinateur.Client);
            await Dialogue.MessageAsync(this, n.Message, ElneRel.Remote.Icone.Info, n.Titre);
            Close();
            return;
        }
        if (!await Dialogue.ConfirmerAsync(this, n.Message, "Se reconnecter", "Fermer", ElneRel.Remote.Icone.Info, n.Titre))
        {
            Close();
            return;
        }
        if (_fin.IsCancellationRequested)
        {
            return;
        }
        TimeSpan attente = _vue.AvantReconnexion(_finA);
        try
        {
            while (attente > TimeSpan.Zero)
            {
                TexteEtat.Text = ControleVue.TexteReconnexion(attente);
                await Task.Delay(1000, _fin.Token);
                attente -= TimeSpan.FromSeconds(1);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (!await FinirSessionAsync())
        {
            return;
        }
        TexteEtat.Text = "reconnexion...";
        Interlocked.Exchange(ref _finClient, 0);
        Demarrer();
    }

    /// <summary>Montre le temps qu'il reste d'une session outils d'administration. Le temps restant
    /// vient de la session locale : aucun message n'a circulé pour l'afficher.</summary>
    private void MettreAJourBadge()
    {
        bool montrer = ConnexionTechnicien.SessionLimiteeActive && _ordinateur.ParId;
        BadgeSession.IsVisible = montrer;
        if (!montrer)
        {
            return;
        }
        TimeSpan? reste = ConnexionTechnicien.AdminReste(_ordinateur.Client);
        BadgeSession.Text = ControleVue.Badge(reste);
        BadgeSession.Foreground = (IBrush)Application.Current!.FindResource(
            reste is null ? "Encre" : "TerracottaFonce")!;
        ToolTip.SetTip(BadgeSession, ControleVue.InfobulleBadge(reste is not null));
    }
    // Une seule question à la fois par ID.
    private static readonly Dictionary<string, Task<bool>> DemandesAdmin = new();

    /// <summary>Demande le code d'authentification d'une session limitée. Coalescée par PC : deux consoles sur le même ID ne doivent pas ouvrir deux questions successives.</summary>
    public static Task<bool> DemanderOutilsAdminAsync(string pc, string raison)
    {
        lock (DemandesAdmin)
        {
            if (DemandesAdmin.TryGetValue(pc, out Task<bool>? en_cours) && !en_cours.IsCompleted)
            {
                return en_cours;
            }
            Task<bool> tache = Dispatcher.UIThread.InvokeAsync(() => DemanderOutilsAdminSurFenetreAsync(pc, raison));
            DemandesAdmin[pc] = tache;
            // La clé sort de la table quand la demande est finie.
            tache.ContinueWith(_ =>
            {
                lock (DemandesAdmin)
                {
                    if (DemandesAdmin.TryGetValue(pc, out Task<bool>? fini) && ReferenceEquals(fini, tache))
                    {
                        DemandesAdmin.Remove(pc);
                    }
                }
            }, TaskScheduler.Default);
            return tache;
        }
    }

    /// <summary>Demande le code d'authentification sur la console de l'ID, ou sur la fenêtre principale si elle n'est plus ouverte.</summary>
    private static async Task<bool> DemanderOutilsAdminSurFenetreAsync(string pc, string raison)
    {
        Window? fenetre = Ouvertes.TryGetValue(pc, out var ouverte) ? ouverte
            : Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau
                && bureau.MainWindow is { PlatformImpl: not null } accueil ? accueil : null;
        if (fenetre is null)
        {
            return false;
        }
        fenetre.Activate();
        string libelle = (raison.Contains("fermés", StringComparison.Ordinal)
                ? "Les outils d'administration se sont fermés (30 min sans usage). " : "")
            + "Code de l'application d'authentification pour les outils d'administration de l'ID "
            + Relais.AssistancePonctuelle.Lisible(pc) + ".\nLa session reste limitée : seulement ce PC, fermés après 30 min sans usage.";
        while (true)
        {
            string? brut = await Dialogue.TexteAsync(fenetre, "Outils d'administration", libelle, "");
            if (brut is null)
            {
                break;
            }
            string code = new string(brut.Where(char.IsAsciiDigit).ToArray());
            if (code.Length != 6)
            {
                libelle = "Le code de l'application d'authentification a 6 chiffres.";
                continue;
            }
            try
            {
                await ConnexionTechnicien.EleverAsync(pc, code, CancellationToken.None);
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or SocketException)
            {
                if (ex.Message.Contains("double authentification", StringComparison.Ordinal)
                    || ex.Message.Contains("bloqués", StringComparison.Ordinal))
                {
                    await Dialogue.MessageAsync(fenetre, ex.Message,
                        ElneRel.Remote.Icone.Avertissement, "Outils d'administration");
                    return false;
                }
                libelle = $"Refusé : {ex.Message}.\nCode de l'application d'authentification pour l'ID {Relais.AssistancePonctuelle.Lisible(pc)}.";
            }
        }
        return false;
    }
    /// <summary>Vrai tant que le son du PC distant est écouté.</summary>
    private bool SonActif => _son is not null;

    // -------------------------------------------------------------------------------------------------
    // Son du PC : π-269.
    private void BasculerSon()
    {
        if (_son is { } tokenActuel)
        {
            tokenActuel.Cancel();
            _son = null;
            Alerter("son du PC coupé");
            return;
        }
        _son = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
        _ = EcouterAsync(_son.Token);
        Alerter("son du PC : écoute en cours");
    }

    private async Task EcouterAsync(CancellationToken jeton)
    {
        var opus = new SonOpus.Decodeur();
        Action<byte[]> jouer;
        IDisposable sortie;
        if (OperatingSystem.IsWindows())
        {
            var tampon = new NAudio.Wave.BufferedWaveProvider(new NAudio.Wave.WaveFormat(SonOpus.Frequence, 16, 1))
            {
                DiscardOnBufferOverflow = true,
            };
            var w = new NAudio.Wave.WaveOutEvent();
            w.Init(tampon);
            w.Play();
            jouer = pcm => tampon.AddSamples(pcm, 0, pcm.Length);
            sortie = w;
        }
        else
        {
            SortieSonLinux? pulse = SortieSonLinux.Ouvrir(SonOpus.Frequence);
            if (pulse is null)
            {
                Alerter("son du PC : PulseAudio introuvable sur ce PC");
                _son = null;
                return;
            }
            jouer = pcm => pulse.Ecrire(pcm);
            sortie = pulse;
        }
        int echecs = 0;
        while (!jeton.IsCancellationRequested)
        {
            // Le son passe par sa propre ligne.
            try
            {
                await using LiaisonConsole liaison = await OuvrirLiaisonAsync(jeton, 3);
                bool fini = false;
                while (!jeton.IsCancellationRequested)
                {
                    using var donnees = new MemoryStream();
                    Reponse son = await liaison.RecevoirAsync(
                        new Requete { Op = "son", SonOpus = true }, donnees, jeton);
                    if (!son.Ok)
                    {
                        Alerter(son.Erreur);
                        fini = true;
                        break;
                    }
                    echecs = 0;
                    byte[] pcm = son.Codec == "opus" ? opus.Decoder(donnees.ToArray()) : MuLawVersPcm(donnees.ToArray());
                    // L'écriture de PulseAudio attend la place dans son tampon : hors du fil de la fenêtre.
                    await Task.Run(() => jouer(pcm));
                    await Task.Delay(150, jeton);
                }
                if (fini)
                {
                    break;
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (Refus(ex))
            {
                Alerter("son arrêté : " + ex.Message);
                break;
            }
            catch (Exception)
            {
                try { await Task.Delay(DelaiReprise(++echecs), jeton); }
                catch (OperationCanceledException) { break; }
            }
        }
        sortie.Dispose();
        _son = null;
    }

    private static byte[] MuLawVersPcm(byte[] mu)
    {
        var pcm = new byte[mu.Length * 2];
        for (int i = 0; i < mu.Length; i++)
        {
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), NAudio.Codecs.MuLawDecoder.MuLawToLinearSample(mu[i]));
        }
        return pcm;
    }
    /// <summary>Le presse-papiers local est relu toutes les 500 ms tant que la fenêtre est ouverte.</summary>
    private void InitialiserTexteCopie()
    {
        _minuterieCopie = new DispatcherTimer(
            TimeSpan.FromMilliseconds(500),
            DispatcherPriority.Background,
            (_, _) => _ = SuivreCopieAsync());
        // π-272 : le minuteur tourne de l'ouverture à la fermeture de la fenêtre.
        Opened += (_, _) => _minuterieCopie.Start();
        Closed += (_, _) => _minuterieCopie.Stop();
        // À l'activation, le clavier revient à l'image et le presse-papiers est relu aussitôt.
        Activated += (_, _) =>
        {
            RendreClavierImage();
            _synchro.Activation();
            _ = SuivreCopieAsync();
        };
    }

    private void BasculerTexteAuto()
    {
        Preferences.TexteCopieAuto = _texteAuto = !_texteAuto;
        Alerter(_texteAuto
            ? "le texte copié ici part seul vers le PC distant"
            : "le texte copié ici ne part plus seul : Ctrl+V l'envoie");
    }
    private void RendreClavierImage() // π-205
    {
        bool clavierHors = !CadreImage.IsFocused;
        if (clavierHors)
        {
            IInputElement? courant = FocusManager?.GetFocusedElement();
            clavierHors = courant is null or Button;
        }
        if (clavierHors)
        {
            CadreImage.Focus();
        }
    }

    /// <summary>Relit le presse-papiers local quand la fenêtre est active et, si « texte automatique »
    /// est coché, envoie au PC distant un texte nouvellement copié.</summary>
    private async Task SuivreCopieAsync()
    {
        // Une recopie pendant que la lecture est en cours : la précédente est prise, les suivantes passeront aux 500 ms d'après.
        if (_synchroEnCours || !IsActive)
        {
            return;
        }
        uint? numero = OperatingSystem.IsWindows() ? GetClipboardSequenceNumber() : null;
        if (!_texteAuto)
        {
            _synchro.AChange(numero);
            return;
        }
        if (!Controle || Clipboard is not { } presse || !_synchro.AChange(numero))
        {
            return;
        }
        _synchroEnCours = true;
        try
        {
            if (OperatingSystem.IsWindows() && CopiePrivee())
            {
                Erreurs.Trace("copie : marquée privée par le programme, pas envoyée seule");
                return;
            }
            string? texte = await presse.TryGetTextAsync();
            SynchroPressePapiers.Decision decision = _synchro.Decider(texte);
            if (decision == SynchroPressePapiers.Decision.TropLong)
            {
                // Un texte trop long s'annonce : seul manuellement, Coller s'en charge.
                Alerter($"texte copié trop long pour partir seul ({(texte!.Length / 1024)} Ko) : Ctrl+V l'envoie");
                return;
            }
            if (decision != SynchroPressePapiers.Decision.Envoyer)
            {
                return;
            }
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
            delai.CancelAfter(TimeSpan.FromSeconds(15));
            Reponse r = await DemanderAsync(
                new Requete { Op = "presse-papiers", Action = "ecrire", Texte = texte }, delai.Token);
            // Refusé (autre appel en cours ou presse-papiers verrouillé sur le distant) : le refus est noté et annoncé.
            if (r.Ok)
            {
                _synchro.NoterPartage(texte!);
                Erreurs.Trace($"copie : texte de {texte!.Length} caractères envoyé seul");
                Alerter("texte copié : disponible sur le PC distant (Coller)");
            }
            else
            {
                _synchro.NoterRefus();
                Erreurs.Trace("copie : refusée : " + r.Erreur);
                Alerter("le texte copié ne part pas seul : " + r.Erreur);
            }
        }
        catch (Exception ex) when (!_fin.IsCancellationRequested)
        {
            // Liaison coupée, délai écoulé : l'échec est noté.
            _synchro.NoterEchec();
            Erreurs.Trace("copie : pas envoyée : " + ex.GetType().Name);
        }
        catch (Exception)
        {
        }
        finally
        {
            _synchroEnCours = false;
        }
    }

    /// <summary>Le format dont un programme se sert pour ne pas apparaître dans l'historique du
    /// presse-papiers Windows.</summary>
    private static bool CopiePrivee()
    {
        uint format = RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");
        return format != 0 && IsClipboardFormatAvailable(format);
    }

    /// <summary>Le cadre qui permet d'installer le service quand le PC distant affiche
    /// l'écran UAC (il y est invisible : l'image noire des PC installés que nous voyons).</summary>
    private void MontrerUac(bool invisible)
    {
        if (!invisible)
        {
            if (_cadreUac is not null)
            {
                _cadreUac.IsVisible = false;
            }
            return;
        }
        if (_cadreUac is null)
        {
            var bouton = new Button
            {
                Content = "Installer l'accès permanent",
                Classes = { "Principal" },
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(18, 0),
                MinHeight = 38,
            };
            bouton.Click += (_, _) => _ = PermanentAsync("service");
            bouton.IsEnabled = !_voirSeulement;
            var boutonMdp = new Button
            {
                Content = "Installer avec un mot de passe administrateur",
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(18, 0),
                MinHeight = 34,
            };
            boutonMdp.Click += (_, _) => _ = InstallerAvecMotDePasseAsync();
            boutonMdp.IsEnabled = !_voirSeulement;
            _cadreUac = new Border
            {
                Background = new SolidColorBrush(Palette.Blanc95),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(22, 18),
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BoxShadow = BoxShadows.Parse($"0 8 30 0 {Palette.Texte(Palette.Noir25)}"),
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Demande d'autorisation Windows (UAC)",
                            FontWeight = FontWeight.Bold,
                            FontSize = 15,
                            Foreground = new SolidColorBrush(Palette.Encre),
                        },
                        new TextBlock
                        {
                            Text = "Windows demande le mot de passe administrateur sur l'écran sécurisé, invisible à distance sans l'accès permanent. La personne devant le PC peut répondre ; sinon installez l'accès permanent.",
                            TextWrapping = TextWrapping.Wrap,
                            Foreground = new SolidColorBrush(Palette.GrisTexte),
                        },
                        bouton,
                        boutonMdp,
                    },
                },
            };
            ((Panel)CadreImage.Child!).Children.Add(_cadreUac);
        }
        _cadreUac.IsVisible = true;
    }
    // Vrai quand l'écran arrive en vidéo plutôt qu'en images JPEG/PNG.
    private bool EnVideo => _codec != Codec.Images && !_sansVideo && DecodeurVideo.Disponible;

    // Les options que la vidéo et elle seule porte, ajoutées à une demande existante sans toucher aux images.
    private Requete AvecVideo(Requete r)
    {
        int qualite, largeur;
        if (Enregistrement)
        {
            // Enregistrement : qualité haute, avec la largeur de la vidéo.
            (qualite, largeur) = (88, LargeurVideo());
        }
        else
        {
            (qualite, largeur) = _qualite switch
            {
                0 => (55, ZoneActive ? 0 : Math.Min(_tailleReelle ? 1280 : LargeurAffichee(), 1280)),
                2 => (95, 0),
                _ => (80, _tailleReelle ? 0 : LargeurAffichee()),
            };
        }
        return r with
        {
            Format = "flux-video",
            Qualite = qualite,
            LargeurMax = largeur,
            TuilesNettes = true,
            // π-344 : les codecs que ce contrôleur sait décoder.
            Codecs = CodecsAnnonces(),
            // Le codec choisi par l'utilisateur est imposé (π-347).
            CodecImpose = _codec is Codec.Hevc or Codec.Av1,
            // π-334 : couleurs 4:4:4 en qualité maximale seulement.
            Couleurs444 = qualite >= 95,
        };
    }

    // Les codecs que ce PC sait décoder, selon le choix de l'utilisateur (π-346). Null
    // quand aucun ne convient.
    private string? CodecsAnnonces()
    {
        IEnumerable<string> dispo = DecodeurVideo.Decodables.Where(c => !CodecsRefuses.Contains(c));
        IEnumerable<string> retenus = _codec switch
        {
            Codec.Auto => dispo,
            Codec.Hevc => dispo.Where(c => c == "hevc"),
            Codec.Av1 => dispo.Where(c => c == "av1"),
            _ => [],
        };
        return retenus.Any() ? string.Join(",", retenus) : null;
    }

    // Décode un exemplaire vidéo ; null si le codec est refusé ici.
    private Task<byte[]?> DecoderVideoAsync(Reponse r, byte[] donnees)
    {
        // Hors thread UI par principe : créer un décodeur et décoder peuvent prendre du temps.
        return Task.Run(() =>
        {
        int largeur = r.LargeurImage, hauteur = r.HauteurImage;
        // π-334 : l'image 4:4:4 est décodée à double hauteur, et c'est la hauteur du décodeur qu'il faut ici.
        int hauteurDecodee = r.Couleurs444 ? 2 * hauteur : hauteur;
        string codec = r.Codec;

        if (_decodeur is null || r.Complete || _decodeur.Codec != codec
            || _decodeur.Largeur != VideoH264.Aligner(largeur)
            || _decodeur.Hauteur != (r.Couleurs444 ? VideoH264.Hauteur444(hauteur) : VideoH264.Aligner(hauteur)))
        {
            _decodeur?.Dispose();
            _decodeur = null;
            _tuilesAPoser = null;
            try
            {
                _decodeur = DecodeurVideo.Creer(largeur, hauteurDecodee, codec);
            }
            catch (InvalidOperationException) when (codec != "h264")
            {
                // Ce codec ne se décode pas ici : refusé pour la session entière, il n'est plus annoncé.
                CodecsRefuses.Add(codec);
                return null;
            }
        }
        return _decodeur.Decoder(donnees, largeur, hauteur, r.Couleurs444, r.PlageLimitee);
        }); // Task.Run
    }

    private void PoserVideo(Reponse r, byte[]? bgra)
    {
        int largeur = r.LargeurImage, hauteur = r.HauteurImage;
        // L'exemplaire dit quelles tuiles bougent : elles s'ajoutent à celles pas encore posées.
        // Sans liste, l'image est posée tout entière.
        if (r.TuilesVideo is null)
        {
            _tuilesAPoser = null;
        }
        else
        {
            _tuilesAPoser?.UnionWith(r.TuilesVideo);
        }
        _ecranLargeur = r.Largeur;
        _ecranHauteur = r.Hauteur;
        _moniteurs = r.Moniteurs;
        // Un exemplaire complet ou une file trop garnie vide la file des vues.
        if (r.Complete || _vuesDecodeur.Count >= 16)
        {
            _vuesDecodeur.Clear();
        }
        _vuesDecodeur.Enqueue(r.Vue);
        if (bgra is null)
        {
            return; // rien de décodé : l'exemplaire suivant posera l'image
        }
        ZoneVue? vueImage = _vuesDecodeur.Dequeue();
        if (PreparerImage(r, nouvelle: false))
        {
            // Nouvelle image sous-jacente : le cadre entier est posé.
            _tuilesAPoser = null;
        }
        using (ILockedFramebuffer tampon = _image.Lock())
        {
            if (_tuilesAPoser is null)
            {
                // Tout le cadre.
                Coller(tampon, bgra, 0, largeur * 4, 0, 0, largeur, hauteur, largeur, hauteur, vueImage);
            }
            else
            {
                int colonnes = (largeur + CoteTuile - 1) / CoteTuile;
                foreach (int idx in _tuilesAPoser)
                {
                    int x = (idx % colonnes) * CoteTuile;
                    int y = (idx / colonnes) * CoteTuile;
                    int dx = Math.Min(CoteTuile, largeur - x), dy = Math.Min(CoteTuile, hauteur - y);
                    if (dx > 0 && dy > 0)
                    {
                        Coller(tampon, bgra, (y * largeur + x) * 4, largeur * 4, x, y, dx, dy, largeur, hauteur, vueImage);
                    }
                }
            }
        }
        _tuilesAPoser = [];
        ImageEcran.InvalidateVisual();
        AjusterTailleReelle();
        PoserFleche(r);
        EnregistrerImage(r);
    }

    private async Task EtablirDirectAsync(CancellationToken jeton) // π-163
    {
        await Dispatcher.UIThread.InvokeAsync(() => TexteEtat.Text = "recherche d'une liaison directe...");
        bool direct;
        try
        {
            direct = await EtablissementP2P.EtablirAsync(
                Hote, Serveur.Port, jeton, _ordinateur.Client);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            direct = false;
        }
        await Dispatcher.UIThread.InvokeAsync(() => Alerter(direct
            ? "liaison directe (P2P) avec le PC : le serveur ne fait plus que les présentations"
            : "liaison par le serveur (les routeurs ne permettent pas la liaison directe)"));
    }

    /// <summary>Annonce la fin de l'écran sur la ligne, sans y passer plus d'une seconde (π-241).</summary>
    private static async Task FinirEcranAsync(LiaisonConsole liaison)
    {
        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try
        {
            await liaison.EnvoyerSeulAsync(new Requete { Op = "ecran-fin" }, delai.Token);
            // Un court délai pour que l'annonce parte avant la fermeture de la ligne.
            await Task.Delay(300, delai.Token);
        }
        catch (Exception)
        {
            // pas de ligne, pas d'annonce
        }
    }

    private void MenuCodec(MenuItem codec, Func<ItemCollection, string, Action, bool, bool, MenuItem> entree)
    {
        if (!DecodeurVideo.Disponible)
        {
            // π-347 : sans décodeur vidéo sur cette machine, seules les images sont proposées.
            entree(codec.Items, "Images (tuiles JPEG et PNG)", () => { }, true, true);
            // Le point d'installation, grisé.
            entree(codec.Items, "Vidéo : installer le paquet ffmpeg", () => { }, false, false);
            return;
        }
        // π-347 : le choix du codec, là où la qualité a la sienne.
        entree(codec.Items, "Auto (H.264 ; HEVC ou AV1 quand la ligne est lente)",
            () => AppliquerCodec(Codec.Auto), _codec == Codec.Auto, true);
        entree(codec.Items, "H.264",
            () => AppliquerCodec(Codec.H264), _codec == Codec.H264, true);
        // Grisé quand ce PC ne sait pas le décoder.
        bool hevc = DecodeurVideo.Decodables.Contains("hevc") && !CodecsRefuses.Contains("hevc");
        entree(codec.Items, hevc ? "HEVC (moins de débit, si la carte du client le code)" : OperatingSystem.IsWindows() ? "HEVC (installer « Extensions vidéo HEVC » du Microsoft Store)" : "HEVC (absent de FFmpeg ici)", () => AppliquerCodec(Codec.Hevc), _codec == Codec.Hevc, hevc);
        bool av1 = DecodeurVideo.Decodables.Contains("av1") && !CodecsRefuses.Contains("av1");
        entree(codec.Items, av1 ? "AV1 (encore moins de débit, cartes récentes)" : OperatingSystem.IsWindows() ? "AV1 (installer « Extension vidéo AV1 » du Microsoft Store)" : "AV1 (absent de FFmpeg ici)", () => AppliquerCodec(Codec.Av1), _codec == Codec.Av1, av1);
        entree(codec.Items, "Images, pour les PC anciens",
            () => AppliquerCodec(Codec.Images), _codec == Codec.Images, true);
    }
}
