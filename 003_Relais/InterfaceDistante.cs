using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading.Channels;
using ElneRel.Protocole;

namespace ElneRel.Relais;

public sealed class InterfaceDistante
{
    public static InterfaceDistante? Active { get; private set; }   // instance du service

    private readonly string _nom;
    private readonly SecurityIdentifier? _proprietaire;
    private readonly Receveur? _receveur;

    public InterfaceDistante(string nom = "ElneRelClient-Interface", SecurityIdentifier? proprietaire = null,
        Receveur? receveur = null)
    { _nom = nom; _proprietaire = proprietaire; _receveur = receveur; }

    private Receveur R => _receveur ?? Local;

    /// <summary>Ce qui se passe chez NOUS : la console n'a pas de séance (le bavardage y serait sans auditeur),
    /// elle la branche ici.</summary>
    public void Activer() => Active = this;

    public bool Connectee { get; private set; }
    public bool EcranNoirActif { get; private set; }
    public event Action<string>? Refusee;           // refus au « bonjour » (autre agent) -> plus de nouvel essai
    public event Action<bool>? ConnexionChange;     // pour l'icône de la zone de notification
    public event Action<string>? Activite;          // une ligne (la console la garde, le tiroir aussi)

    private readonly Dictionary<long, CancellationTokenSource> _ouvertes = new();
    private readonly Lock _verrou = new();
    private IReadOnlyList<TechnicienConnecte> _techniciens = [];
    private Channel<string>? _sortie;   // écriture vers l'agent, vivant pendant la liaison

    public bool Repondre(string cle, string texte) =>
        Envoyer(new() { T = "repondre", Cle = cle, Texte = texte.Length > 2000 ? texte[..2000] : texte });
    public bool Terminer(string cle) => Envoyer(new() { T = "terminer", Cle = cle });
    public bool Bloquer() => Envoyer(new() { T = "bloquer" });
    public bool ArreterEcranNoir() => Envoyer(new() { T = "ecran-noir-arreter" });
    public bool LeverRefus() => Envoyer(new() { T = "lever-refus" });
    private bool Envoyer(CanalInterface.Ligne ligne) =>
        CanalInterface.Refus(ligne, versAgent: true) is null && (_sortie?.Writer.TryWrite(CanalInterface.Ecrire(ligne)) ?? false);

    /// <summary>Reste écouté sur l'agent : une coupure n'est pas une fin (l'agent peut revenir), un refus si.</summary>
    public async Task TournerAsync(CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested)
        {
            string? refus = null;
            try { refus = await UneLiaisonAsync(jeton).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException
                or OperationCanceledException or ObjectDisposedException) { }
            Coupe();
            if (refus is not null) { Refusee?.Invoke(refus); return; }   // le « bonjour » a refusé : pas d'insistance
            try { await Task.Delay(2000, jeton).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            refus = null;
        }
    }

    private async Task<string?> UneLiaisonAsync(CancellationToken jeton)
    {
        if (!OperatingSystem.IsWindows()) throw new IOException("pas de canal hors Windows");
        await using var tube = new NamedPipeClientStream(".", _nom, PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        await tube.ConnectAsync(2000, jeton).ConfigureAwait(false);
        if (!TubeService.Proprietaire(tube, _proprietaire)) throw new IOException("canal de l'interface : proprietaire inattendu");

        using var fin = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        // La file est publiée AVANT le « bonjour » : une réponse envoyée entre la connexion du canal et l'envoi
        // du bonjour aurait sinon été abandonnée en silence, sans réessai.
        var sortie = Channel.CreateBounded<string>(new BoundedChannelOptions(256)
        { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
        _sortie = sortie;                               // mis en ligne : ligne JSON par ligne JSON, vers l'agent
        sortie.Writer.TryWrite(CanalInterface.Ecrire(new CanalInterface.Ligne { T = "bonjour", V = 1 }));
        var ecrire = Task.Run(async () =>
        {
            try
            {
                await foreach (var ligne in sortie.Reader.ReadAllAsync(fin.Token).ConfigureAwait(false))
                {
                    await tube.WriteAsync(Encoding.UTF8.GetBytes(ligne + "\n"), fin.Token).ConfigureAwait(false);
                    await tube.FlushAsync(fin.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            { await fin.CancelAsync().ConfigureAwait(false); }
        }, CancellationToken.None);
        try
        {
        while (!fin.IsCancellationRequested)
        {
            var bruts = await TubeService.LireLigneAsync(tube, 1 << 20, fin.Token).ConfigureAwait(false);
            if (bruts is null) return null;              // l'agent s'en va : on laissera reconnecter
            var l = CanalInterface.Lire(bruts, versAgent: false);
            if (l is null) continue;
            if (l.T == "refus") return l.Texte ?? "refuse par l'agent";
            if (l.T == "bonjour" && !Connectee) { Connectee = true; ConnexionChange?.Invoke(true); }
            Traiter(l);
        }
        return null;
        }
        finally
        {
            _sortie = null;
            sortie.Writer.TryComplete();
            await fin.CancelAsync().ConfigureAwait(false);
            await ecrire.ConfigureAwait(false);
        }
    }

    private void Coupe()
    {
        List<CancellationTokenSource> annules;
        lock (_verrou) { annules = [.. _ouvertes.Values]; _ouvertes.Clear(); _techniciens = []; }
        foreach (var c in annules) c.Cancel();
        if (EcranNoirActif)
        { EcranNoirActif = false; R.EcranNoir(false); }
        R.Techniciens([], Renvoi);
        if (Connectee) { Connectee = false; ConnexionChange?.Invoke(false); }
    }

    private void Renvoi(string cle, bool bloquer)
    {
        if (bloquer) Bloquer(); else Terminer(cle);
    }

    internal void Traiter(CanalInterface.Ligne l)
    {
        switch (l.T)
        {
            case "techniciens":
                var liste = l.Techniciens.Select(CanalInterface.Lire).ToList();
                lock (_verrou) _techniciens = liste;
                R.Techniciens(liste, Renvoi);
                break;
            case "photo":
                try { R.Photo(l.Avatar, Convert.FromBase64String(l.Png)); } catch (FormatException) { }
                break;
            case "message": R.Message(l.Cle, l.Texte); break;              // le service livre ce message À CETTE session
            case "accord": _ = AccordAsync(l.Id, l.Nom ?? "", TimeSpan.FromMilliseconds(l.Ms)); break;  // la main lève le bras
            case "autoriser": _ = AutoriserAsync(l.Id, l.Nom ?? ""); break;
            case "fin":
                CancellationTokenSource? annule;
                lock (_verrou) { _ouvertes.Remove(l.Id, out annule); }
                annule?.Cancel(); break;
            case "ecran-noir":
                EcranNoirActif = l.Oui; R.EcranNoir(l.Oui);
                IReadOnlyList<TechnicienConnecte> refletes;
                lock (_verrou) refletes = _techniciens;   // on refléchit sur ce qu'on CONNAÎT déjà (pas d'interrogation en cascade)
                R.Techniciens(refletes, Renvoi);
                break;
            case "tableau": R.Tableau(l.Action, l.Ecran, l.X, l.Y, l.Texte ?? ""); break;
            case "activite": R.Activite(l.Texte); Activite?.Invoke(l.Texte); break;   // le service la garde (console qui arrive) ET le tiroir
            case "transfert": R.Transfert(CanalInterface.Lire(l.Transfert)); break;   // les gabarits ont transité par le service
        }
    }

    private async Task AccordAsync(long id, string technicien, TimeSpan duree)
    {
        var annulation = new CancellationTokenSource();
        lock (_verrou) if (!_ouvertes.TryAdd(id, annulation)) { annulation.Dispose(); return; }
        ReponseAccord rep;
        try
        {
            rep = R.Accord is { } decision
                ? await decision(technicien, duree, annulation.Token).ConfigureAwait(false)
                : new(ChoixAccord.Refus);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { rep = new(ChoixAccord.Refus); }
        bool encore;
        lock (_verrou) encore = _ouvertes.Remove(id);
        annulation.Dispose();
        if (encore)
            Envoyer(new() { T = "accord", Id = id, Choix = CanalInterface.Ecrire(rep.Choix),
                Minutes = rep.Choix == ChoixAccord.AccordTemporaire
                    ? (int)Math.Clamp(Math.Ceiling(rep.Duree.TotalMinutes), 1, 1440) : 0 });
    }

    private async Task AutoriserAsync(long id, string technicien)
    {
        bool oui;
        try { oui = R.Autoriser is { } decision && await decision(technicien).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { oui = false; }
        Envoyer(new() { T = "autoriser", Id = id, Oui = oui });
    }

    // ---------- les effets locaux ----------
    // Le chemin NORMAL passe par Active (le service branche son interface avec des receveurs DU SERVICE : sa
    // bannière et son tableau vivent là où la main voit l'écran). Les statiques ci-dessous ne servent que si
    // personne n'est branché (la console de debug, s'il en reste) : on y retrouve l'ancien comportement.
    public static Receveur Local { get; } = new(
        (technicien, duree, jeton) => InterfaceClient.Accord is { } decision
            ? decision(technicien, duree, jeton)
            : Task.FromResult(new ReponseAccord(ChoixAccord.Refus)),
        technicien => InterfaceClient.Autoriser is { } decision ? decision(technicien) : Task.FromResult(false),
        (cle, texte) =>
        {
            if (cle is not null && InterfaceClient.MessageTechnicienDe is { } parSession) parSession(cle, texte);
            else InterfaceClient.MessageTechnicien?.Invoke(texte);
        },
        TechniciensConnectes.Refleter,
        (empreinte, png) => TechniciensConnectes.RecevoirPhoto(empreinte, png),
        actif => { if (OperatingSystem.IsWindows()) Dialogue.FenetresEcranNoir(actif); },
        (action, ecran, x, y, texte) =>
        {
            if (!OperatingSystem.IsWindows()) return;
            switch (action)
            {
                case "effacer": Tableau.Effacer(); break;
                case "texte": Tableau.Ecrire(ecran, x, y, texte); break;
                default: Tableau.Trait(ecran, texte); break;
            }
        },
        _ => { },          // sans tiroir (chez soi), pas d'activité de la main à montrer
        Transferts.Relayer);  // les gabarits que la main a reçus : on les pose chez NOUS (AppData)

    /// <summary>Ce que l'interface distante FAIT chez nous-mêmes (dans la console : accord dans la Borne elle-même).</summary>
    public sealed record Receveur(
        Func<string, TimeSpan, CancellationToken, Task<ReponseAccord>> Accord,
        Func<string, Task<bool>> Autoriser,
        Action<string?, string> Message,                          // cle null = PAS un dialogue : une consigne
        Action<IReadOnlyList<TechnicienConnecte>, Action<string, bool>> Techniciens,
        Action<string, byte[]> Photo,
        Action<bool> EcranNoir,
        Action<string, int, double, double, string> Tableau,
        Action<string> Activite,                                    // ce que la main fait en ce moment (pour le tiroir)
        Action<TransfertEtat> Transfert);                            // le transfert d'un gabarit (de NOUS vers la main)
}
