/*
 * Runs a two-pane file explorer window, with this machine on one side, a remote client on the
 * other and a transfer list below. Static members add up the transfers of every window in Ouvertes
 * to give the main window a count, a progress value and a summary, and Signaler throttles the
 * notifications it receives. The constructor registers the window, builds the grid with resizable
 * splitters whose ratios persist in Preferences, and subscribes to static events that it releases
 * on Closed. Each remote request opens its own link through DemanderAsync. Favorites and recent
 * folders live in one JSON file that is loaded lazily and cached.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Explorateur type FileZilla : ce PC à gauche, le poste distant à droite, une file de transferts en
/// bas.
/// </summary>
public sealed partial class FenetreFichiers : Window
{
    /// <summary>Ouvre la liaison vers le poste distant.</summary>
    readonly Func<CancellationToken, Task<LiaisonConsole>> _ouvrir;
    /// <summary>
    /// Client key used to pick out this window in the per-client statics and to index remote
    /// favorites and recent folders.
    /// </summary>
    readonly string _client;
    readonly bool _parId;
    readonly Panneau _ici;
    readonly Panneau _labas;
    /// <summary>
    /// Passed with _separateurLabas to RegleTransferts.CheminNatif when the last remote folder is
    /// restored.
    /// </summary>
    string _disqueLabas;
    readonly string _titre;
    /// <summary>
    /// When true, the Closing handler returns at once; it is set before each programmatic Close so
    /// the confirmation dialog is not shown again.
    /// </summary>
    bool _fermetureConfirmee;

    /// <summary>
    /// Preferences keys under which the splitter ratios are stored.
    /// </summary>
    const string TailleDroite = "fichiers.panneaux";
    const string TailleTransferts = "fichiers.transferts";
    /// <summary>
    /// Star weight of the transfer row against 1 for the panes, so by default the list gets 0.47 /
    /// 1.47, about 32 % of the height.
    /// </summary>
    const double TransfertsParDefaut = 0.47;
    const double RailParDefaut = 190;
    Panneau? _glisse;
    Panneau? _presse;
    Point _depart;
    const string IconeEtoile = "M12 3 L14.6 8.6 L20.7 9.3 L16.2 13.4 L17.5 19.5 L12 16.4 L6.5 19.5 L7.8 13.4 L3.3 9.3 L9.4 8.6 Z";
    MoteurTransferts? _moteur;

    /// <summary>Notifie la fenêtre principale que la file a changé.</summary>
    public static event Action? TransfertsChange;

    /// <summary>
    /// Time of the last notification in Environment.TickCount64 milliseconds, shared by all
    /// windows.
    /// </summary>
    static long _dernierSignal;
    /// <summary>Prévient la fenêtre principale ; hors `toujours`, au plus une fois toutes les 500 ms.</summary>
    static void Signaler(bool toujours = false)
    {
        long maintenant = Environment.TickCount64;
        // Throttle: with calls at 0, 200 and 600 ms, only the calls at 0 and 600 get through;
        // `toujours` skips the check.
        if (!toujours && maintenant - Interlocked.Read(ref _dernierSignal) < 500) return;
        Interlocked.Exchange(ref _dernierSignal, maintenant);
        // Posted to the UI thread so that subscribers can touch controls whichever thread the
        // transfer runs on.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => TransfertsChange?.Invoke());
    }

    /// <summary>Transferts en cours dans cette fenêtre.</summary>
    int Actifs => _transferts.Count(t => t.Actif);

    /// <summary>Total sur toutes les fenêtres Fichiers ouvertes.</summary>
    public static int TransfertsActifs => Ouvertes.Sum(f => f.Actifs);

    /// <summary>Nombre de transferts en cours pour un client.</summary>
    public static int ActifsPour(string client) => Ouvertes.Where(f => f._client == client).Sum(f => f.Actifs);

    /// <summary>Avancement global sur toutes les fenêtres, entre 0 et 1.</summary>
    public static double Progression()
    {
        // Only active transfers with a known size count, and they count in both sums; 50 of 200
        // plus 100 of 100 gives 150 / 300 = 0.5.
        var actifs = Ouvertes.SelectMany(f => f._transferts).Where(t => t.Actif && t.Total > 0).ToList();
        long total = actifs.Sum(t => t.Total);
        if (total <= 0) return 0;
        // Capped at 1 in case the bytes done go past the announced total.
        return double.Min(1, actifs.Sum(t => Interlocked.Read(ref t.Fait)) / (double)total);
    }

    /// <summary>Résumé du premier transfert actif, "" si rien. `client` borne la recherche à ce poste.</summary>
    public static string Resume(string? client = null)
    {
        // Takes the first active transfer in window order, then in list order.
        FenetreFichiers.Transfert? premier = Ouvertes.Where(f => client == null || f._client == client).SelectMany(f => f._transferts).FirstOrDefault(x => x.Actif);
        return premier == null ? "" : RegleTransferts.Resume(premier.Nom, Interlocked.Read(ref premier.Fait), premier.Total, premier.Reste());
    }

    /// <summary>Remontre et active toutes les fenêtres Fichiers ouvertes.</summary>
    public static void Montrer()
    {
        // Loops over a snapshot of Ouvertes.
        foreach (var f in Ouvertes.ToList()) { f.Show(); f.Activate(); }
    }

    /// <summary>Ferme sans confirmation les fenêtres Fichiers ; `client = null` les ferme toutes,
    /// sinon seulement celles de ce poste.</summary>
    public static void ArreterTout(string? client = null)
    {
        // Loops over a snapshot because Close raises Closed, which removes the window from
        // Ouvertes during the loop; setting the flag first skips the confirmation dialogs.
        foreach (var f in Ouvertes.ToList().Where(f => client == null || f._client == client))
        { f._fermetureConfirmee = true; f.Close(); }
    }

    /// <summary>Demande de reconnexion pour un client.</summary>
    public static event Action<string, string, string>? ReconnexionDemandee;

    /// <summary>Le transfert qui concerne ce panneau et ce dossier, et ce qu'il lui arrive.</summary>
    (string Icone, string Bulle)? EtatTransfert(bool local, string chemin)
    {
        // Turns backslashes into slashes and drops trailing slashes, so "C:\Data\" and "c:/data"
        // compare equal once case is ignored.
        string Norme(string q) => q.Replace('\\', '/').TrimEnd('/');
        bool Meme(string r, string s) => string.Equals(Norme(r), Norme(s), StringComparison.OrdinalIgnoreCase);
        (string Icone, string Bulle)? fin = null;
        foreach (var t in _transferts)
        {
            // `vers` is the path on this machine and `dans` the remote one: the source of an
            // upload, the destination of a download.
            string vers = t.Envoi ? t.Source : t.Destination, dans = t.Envoi ? t.Destination : t.Source;
            // Each transfer is matched against the path on the side that this panel shows.
            if (!Meme(chemin, local ? vers : dans)) continue;
            // True when this panel is the sending side: the local panel for an upload, the remote
            // panel for a download.
            bool source = local == t.Envoi;
            // Names the opposite end with its path, for the tooltip.
            string autre = source ? t.Envoi ? $"{Pc} : {t.Destination}" : $"ce PC : {t.Destination}"
                : t.Envoi ? $"ce PC : {t.Source}" : $"{Pc} : {t.Source}";
            if (t.Actif)
            {
                long tot = Interlocked.Read(ref t.Total), fait = Interlocked.Read(ref t.Fait);
                // Whole percentage capped at 100, and 0 while the size is unknown; 750 bytes of
                // 3000 gives 25 %.
                int pct = tot > 0 ? (int)Math.Min(100, fait * 100 / tot) : 0;
                // An active transfer is returned at once, so it takes priority over any finished
                // mark found earlier.
                return ((source ? "↑" : "↓") + $" {pct} %",
                    $"{(source ? (t.Envoi ? "En cours d'envoi vers" : "En cours de copie vers") : "Reçoit les fichiers de")} {autre} ({pct} %)");
            }
            // Recently finished transfers only give a mark if no active one matches; `??=` keeps
            // the first one found.
            if (t.FiniA is { } f && DateTime.UtcNow - f < MarqueTerminee) fin ??= ("✓", $"Terminé : {(source ? "copié vers" : "reçu de")} {autre}");
        }
        return fin;
    }

    /// <summary>
    /// Handler for TransfertsChange: it refreshes the marks of both panels whenever the transfer
    /// list changes.
    /// </summary>
    void MettreAJourMarques() { _ici.MettreAJourMarques(); _labas.MettreAJourMarques(); }

    /// <summary>
    /// Ends every transfer that is waiting for a connection or can be resumed, in all windows.
    /// </summary>
    public static void OublierReprises()
    {
        // Les transferts en attente de connexion ou en reprise s'arrêtent à la déconnexion.
        foreach (var t in Ouvertes.SelectMany(f => f._transferts).Where(t => t.AttenteConnexion || t.Reconnectable).ToList())
            t.Fini("arrêté : vous vous êtes déconnecté", false);
    }

    /// <summary>Attend que plus aucun transfert ne soit actif sur aucune fenêtre.</summary>
    public static async Task AttendreFinAsync(CancellationToken jeton)
    {
        while (TransfertsActifs > 0) await Task.Delay(1000, jeton);
    }
    /// <summary>
    /// Cancelled on Closed; its token is the default for DemanderAsync, so remote requests still
    /// pending end with the window.
    /// </summary>
    readonly CancellationTokenSource _fin = new();
    /// <summary>Transferts de cette fenêtre.</summary>
    readonly ObservableCollection<Transfert> _transferts = [];

    /// <summary>Séparateur de chemins du poste distant.</summary>
    string _separateurLabas = @"\";

    public FenetreFichiers(string titre, string client, Func<CancellationToken, Task<LiaisonConsole>> ouvrir, bool parId = false)
    {
        _ouvrir = ouvrir;
        _client = client;
        _parId = parId;
        _titre = titre;
        Title = "Fichiers - " + titre; Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://ElneRel-Remote/elnerel-remote.ico")));
        // Registered before the rest is built so the static totals take it into account; it leaves
        // Ouvertes only in Closed, so a hidden window still counts.
        Ouvertes.Add(this);
        Width = 1240; Height = 760; MinWidth = 1120; MinHeight = 520; Background = Fond;

        _ici = new Panneau(this, true, "Ce PC");
        _labas = new Panneau(this, false, titre);

        var grille = new Grid { Margin = new Thickness(14, 14, 14, 8) };
        grille.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 420 });
        grille.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
        // The right column's weight comes from preferences; the default of 1 splits the panes
        // equally.
        grille.ColumnDefinitions.Add(new ColumnDefinition(Preferences.Taille(TailleDroite) ?? 1, GridUnitType.Star) { MinWidth = 420 });
        grille.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star) { MinHeight = 320 });
        grille.RowDefinitions.Add(new RowDefinition(12, GridUnitType.Pixel));
        grille.RowDefinitions.Add(new RowDefinition(Preferences.Taille(TailleTransferts) ?? TransfertsParDefaut, GridUnitType.Star) { MinHeight = 90 });

        grille.Children.Add(_ici.Racine);
        Grid.SetColumn(_labas.Racine, 2);
        grille.Children.Add(_labas.Racine);

        // Stores the second size over the first as the ratio; the a > 0 test avoids a division by
        // zero and stores null instead. Resetting clears the key and puts back equal columns.
        var poigneePanneaux = new Poignee(true, (a, b) => Preferences.Taille(TailleDroite, a > 0 ? b / a : null),
            () => { Preferences.Taille(TailleDroite, null); grille.ColumnDefinitions[0].Width = grille.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star); });
        Grid.SetColumn(poigneePanneaux, 1);
        grille.Children.Add(poigneePanneaux);

        // Same for the rows; resetting puts back the 1 : 0.47 split.
        var poigneeTransferts = new Poignee(false, (a, b) => Preferences.Taille(TailleTransferts, a > 0 ? b / a : null), () =>
        {
            Preferences.Taille(TailleTransferts, null);
            grille.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            grille.RowDefinitions[2].Height = new GridLength(TransfertsParDefaut, GridUnitType.Star);
        });
        Grid.SetRow(poigneeTransferts, 1);
        Grid.SetColumnSpan(poigneeTransferts, 3);
        grille.Children.Add(poigneeTransferts);

        var liste = ListeTransferts();
        Grid.SetRow(liste, 2);
        Grid.SetColumnSpan(liste, 3);
        grille.Children.Add(liste);
        Content = grille;

        // Des transferts en cours ou en pause demandent confirmation avant la fermeture ; en cours,
        // ils peuvent aussi continuer en arrière-plan, fenêtre cachée.
        Closing += async (_, e) =>
        {
            if (_fermetureConfirmee) return;
            if (RegleTransferts.ConfirmationRequise(Actifs))
            {
                // Cancel is set before the first await: by then the event has already returned, so
                // a later setting would not stop the close.
                e.Cancel = true;
                switch (await Dialogue.TransfertEnCoursAsync(this, Resume(_client), "Arrêter et fermer", true))
                {
                    case Dialogue.ChoixTransfert.ArrierePlan:
                        // Hidden, not closed: the window stays in Ouvertes and its transfers keep
                        // running. The unthrottled signal updates the main window right away.
                        Hide();
                        Signaler(true);
                        break;
                    case Dialogue.ChoixTransfert.Arreter:
                        _fermetureConfirmee = true;
                        Close();
                        break;
                }
                // Any other answer, such as dismissing the dialog, leaves the window open.
                return;
            }

            // Paused transfers are only checked when the active ones did not already call for
            // confirmation.
            int enPause = _transferts.Count(t => t.EnPause);
            if (enPause == 0) return;
            // Cancelled before the await, for the same reason as above.
            e.Cancel = true;
            if (await Dialogue.ConfirmerAsync(this,
                $"{(enPause > 1 ? $"{enPause} transferts en pause seront retirés" : "Le transfert en pause sera retiré")} " +
                "de la liste : il faudra le relancer. Les fichiers déjà copiés restent sur place, et une nouvelle copie ignorera les fichiers identiques.",
                "Fermer", "Rester", Icone.Avertissement, "Fermer la fenêtre Fichiers ?"))
            { _fermetureConfirmee = true; Close(); }
        };

        ElneRel.Relais.ConnexionTechnicien.SessionOuverte += SurSessionOuverte;
        TransfertsChange += MettreAJourMarques;
        // The static events hold on to this window until these handlers are removed, and
        // MettreAJourMarques would keep running after the window closes.
        Closed += (_, _) => { ElneRel.Relais.ConnexionTechnicien.SessionOuverte -= SurSessionOuverte; TransfertsChange -= MettreAJourMarques; _fin.Cancel(); Ouvertes.Remove(this); Signaler(true); };

        // À l'ouverture : chaque panneau reprend son dernier dossier, sinon un point de départ par défaut.
        Opened += async (_, _) =>
        {
            _ici.AccesRapides(AccesIci());
            string? dernierIci = _ici.DernierOuvert();
            // Falls back to the user profile when the last local folder no longer exists.
            await _ici.AllerAsync(dernierIci != null && Directory.Exists(dernierIci) ? dernierIci : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            List<RegleTransferts.AccesDistant> acces = await RacinesDistantesAsync();
            _labas.AccesRapides(acces);
            string? dernierLabas = _labas.DernierOuvert();
            // Remote fallback order: the last folder turned into native form, then the first
            // quick-access path, then the bare separator.
            await _labas.AllerAsync((dernierLabas != null ? RegleTransferts.CheminNatif(dernierLabas, _separateurLabas, _disqueLabas) : null)
                ?? acces.FirstOrDefault().Chemin ?? _separateurLabas);
        };
    }

    /// <summary>Aller-retour avec le poste distant.</summary>
    async Task<Reponse> DemanderAsync(Requete requete, CancellationToken? jeton = null)
    {
        // Each request opens a new link, which `await using` disposes once the reply arrives;
        // without a token the window's _fin token is used.
        await using LiaisonConsole liaison = await _ouvrir(jeton ?? _fin.Token);
        return await liaison.EchangerAsync(requete, jeton ?? _fin.Token);
    }

    // ---------- rendu ----------

    static IBrush Pinceau(global::Avalonia.Media.Color couleur) => Palette.Pinceau(couleur);

    /// <summary>Icône au trait construite depuis une donnée de chemin SVG.</summary>
    static global::Avalonia.Controls.Shapes.Path IconeTrait(string donnees, IBrush couleur, double taille) => new()
    {
        Data = Avalonia.Media.Geometry.Parse(donnees), Width = taille, Height = taille,
        Stretch = Stretch.Uniform, Stroke = couleur, StrokeThickness = 1.7, StrokeLineCap = PenLineCap.Round,
        StrokeJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center,
    };

    static string Lisible(long octets) => Tailles.Lisible(octets);

    // ---------- favoris et accès récents ----------
    static string FichierMemoire => Path.Combine(ModeSupport.DossierDonnees, "explorateur-fichiers.json");
    /// <summary>
    /// Cache filled by the first call to Lire and shared by favorites and recents.
    /// </summary>
    Memoire? _memoire;

    Memoire Lire()
    {
        if (_memoire != null) return _memoire;
        try
        {
            _memoire = FichierAtomique.LireJson<Memoire>(FichierMemoire);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Read errors are treated like a missing file.
            _memoire = null; // ouverture impossible : mémoire vide plutôt qu'une fenêtre qui ne s'ouvre plus
        }
        if (_memoire == null)
        {
            _memoire = new Memoire();
            // Migration des anciens favoris (autre fichier, de ce PC uniquement).
            try
            {
                // Legacy file of local favorites: an array "Favoris" of paths whose display name
                // is the last segment, so "C:\Projets\" becomes "Projets". Folders that no longer
                // exist are dropped.
                string heritage = Path.Combine(ModeSupport.DossierDonnees, "dossiers-fichiers.json");
                if (File.Exists(heritage) && JsonDocument.Parse(File.ReadAllText(heritage)).RootElement
                    .TryGetProperty("Favoris", out var f))
                    _memoire.FavorisIci = f.EnumerateArray().Select(x => x.GetString()).OfType<string>()
                        .Where(Directory.Exists)
                        .Select(c => new Favori(Path.GetFileName(c.TrimEnd(Path.DirectorySeparatorChar)), c)).ToList();
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException) { }
        }
        return _memoire;
    }

    void Ecrire()
    {
        // Write errors are ignored and the in-memory lists stay as they are.
        try { FichierAtomique.EcrireJson(FichierMemoire, Lire()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    List<Favori> Favoris(bool local)
    {
        Memoire m = Lire();
        if (local) return m.FavorisIci;
        // Remote favorites are kept per client; the empty list is stored in the dictionary on
        // first use, so later additions end up in the saved file.
        if (!m.FavorisPc.TryGetValue(_client, out var l)) m.FavorisPc[_client] = l = [];
        return l;
    }

    List<string> Recents(bool local)
    {
        Memoire m = Lire();
        if (local) return m.RecentsIci;
        if (!m.RecentsPc.TryGetValue(_client, out var l)) m.RecentsPc[_client] = l = [];
        return l;
    }

    bool EstFavori(bool local, string chemin) =>
        Favoris(local).Any(f => string.Equals(f.Chemin, chemin, StringComparison.OrdinalIgnoreCase));

    void AjouterFavori(bool local, string nom, string chemin)
    { if (!EstFavori(local, chemin)) { Favoris(local).Add(new(nom, chemin)); Ecrire(); } }

    void RetirerFavori(bool local, string chemin)
    { Favoris(local).RemoveAll(f => string.Equals(f.Chemin, chemin, StringComparison.OrdinalIgnoreCase)); Ecrire(); }

    void RenommerFavori(bool local, string chemin, string nom)
    {
        List<Favori> l = Favoris(local);
        int i = l.FindIndex(f => string.Equals(f.Chemin, chemin, StringComparison.OrdinalIgnoreCase));
        // `with` swaps in a renamed copy at the same index, so the favorite keeps its place.
        if (i >= 0) { l[i] = l[i] with { Nom = nom }; Ecrire(); }
    }

    void NoterRecent(bool local, string chemin)
    {
        List<string> l = Recents(local);
        // en tête, sans doublon (insensible à la casse, comme les favoris)
        l.RemoveAll(c => string.Equals(c, chemin, StringComparison.OrdinalIgnoreCase));
        l.Insert(0, chemin);
        // Keeps the ten most recent; an eleventh entry drops the oldest.
        if (l.Count > 10) l.RemoveRange(10, l.Count - 10);
        Ecrire();
    }

    // ---------- panneau local ----------

    static List<RegleTransferts.AccesDistant> AccesIci()
    {
        string personnel = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var acces = new List<RegleTransferts.AccesDistant>
        {
            new("Dossier personnel", personnel, null, null, null),
            new("Bureau", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), null, null, null),
            new("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), null, null, null),
            new("Téléchargements", Path.Combine(personnel, "Downloads"), null, null, null),
        };
        // GetFolderPath can return an empty string, and a folder such as Downloads may not exist,
        // so both cases are removed.
        acces.RemoveAll(a => a.Chemin.Length == 0 || !Directory.Exists(a.Chemin));
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready or have no size are skipped; outside Windows only "/",
                // /media and /mnt mounts are kept. A drive that throws is simply left out.
                if (d.IsReady && d.TotalSize > 0 &&
                    (OperatingSystem.IsWindows() || d.Name == "/" || d.Name.StartsWith("/media") || d.Name.StartsWith("/mnt")))
                    acces.Add(RegleTransferts.Disque(d.RootDirectory.FullName, d.AvailableFreeSpace, d.TotalSize));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return acces;
    }
}
