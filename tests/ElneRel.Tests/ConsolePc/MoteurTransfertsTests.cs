using ElneRel.Relais;

namespace ElneRel.Tests.ConsolePc;

/// <summary>
/// Le moteur des transferts de la fenêtre des fichiers contre la console du PC : chaque échange ouvre
/// une session chiffrée sur 127.0.0.1, comme la liaison de console le fait.
/// </summary>
[Collection("console du PC")]
public sealed class MoteurTransfertsTests : IDisposable
{
    private readonly string _ici = Directory.CreateTempSubdirectory("elnerel-essai-ici-").FullName;
    private readonly string _labas = Directory.CreateTempSubdirectory("elnerel-essai-labas-").FullName;

    public void Dispose()
    {
        Directory.Delete(_ici, recursive: true);
        Directory.Delete(_labas, recursive: true);
    }

    /// <summary>La liaison d'un échange : une session de console, fermée avec elle.</summary>
    private sealed class Liaison(TechnicienEssai t) : ILiaisonFichiers
    {
        public Task<Reponse> EchangerAsync(Requete requete, CancellationToken jeton) => t.EchangerAsync(requete);

        public async Task<Reponse> EnvoyerAsync(Requete requete, Stream source, CancellationToken jeton)
        {
            var pret = await t.EchangerAsync(requete);
            if (!pret.Ok || !pret.Pret) return pret;
            await ConsoleProtocole.EnvoyerFluxAsync(t.Flux, source, jeton);
            return await ConsoleProtocole.LireReponseAsync(t.Flux, jeton);
        }

        public async Task<Reponse> RecevoirAsync(Requete requete, Stream destination, CancellationToken jeton,
            Action<(Reponse Entete, long Depuis)>? entete = null)
        {
            var r = await t.EchangerAsync(requete);
            if (!r.Ok) return r;
            entete?.Invoke((r, ConsoleServeur.Depuis(requete.Decalage, r.Taille)));
            var (taille, sha) = await ConsoleProtocole.RecevoirFluxAsync(t.Flux, destination, jeton);
            return r with { Taille = taille, Sha256 = sha };
        }

        public ValueTask DisposeAsync() => t.DisposeAsync();
    }

    private sealed class Suivi(bool envoi, string dossierDestination) : ISuiviTransfert
    {
        public long Total { get; set; }
        public int Fichiers { get; set; }
        public long Fait { get; private set; }
        public bool Envoi { get; } = envoi;
        public string DossierDestination { get; } = dossierDestination;
        public string Courant { get; set; } = "";
        public RegleConflits.Bilan Bilan { get; } = new();
        public RegleConflits.Faits Termines { get; } = new();
        public RegleConflits.Politique? PolitiqueImposee { get; set; } = RegleConflits.Politique.ToutRemplacer;
        public RegleConflits.Politique? PolitiqueRetenue { get; set; }
        public RegleReprise.Cause CauseReprise { get; private set; }
        public bool Annule { get; set; }
        public bool Pause => false;
        public CancellationTokenSource? Jeton { get; set; }
        public string? Issue { get; private set; } = "pas fini";

        public void Attendre() { }
        public void Debut(bool reprise = false) { }
        public void Reconnexion(int essai, RegleReprise.Cause cause) => CauseReprise = cause;
        public void Avance(long n, bool saute = false) => Fait += n;
        public void Reculer(long n) => Fait -= n;
        public bool Deja(string source) => false;
        public void Fichier(int numero, string relatif, string mode) => Courant = relatif;
        public void Termine(string source, RegleConflits.Action action, long taille) => Termines.Noter(source, action, taille, Bilan);
        public void MettreEnPause() { }
        public void Fini(string? erreur, bool reconnecter = false) => Issue = erreur;
    }

    private static MoteurTransferts Moteur() => new(
        async _ =>
        {
            var t = await TechnicienEssai.SessionAsync();
            return new Liaison(t);
        },
        () => "/", CancellationToken.None);

    private static byte[] Octets(int n, int graine) => [.. Enumerable.Range(0, n).Select(i => (byte)(i * 7 + graine))];

    [Fact]
    public async Task Envoi_d_un_dossier_vers_le_PC()
    {
        Directory.CreateDirectory(Path.Combine(_ici, "envoi", "sous"));
        await File.WriteAllBytesAsync(Path.Combine(_ici, "envoi", "a.bin"), Octets(200_000, 1));
        await File.WriteAllBytesAsync(Path.Combine(_ici, "envoi", "sous", "b.bin"), Octets(10, 2));
        var moteur = Moteur();
        var suivi = new Suivi(true, _labas);
        var cible = Path.Combine(_labas, "envoi");

        await moteur.ExecuterAsync(suivi, j => moteur.EnvoyerAsync(suivi, Path.Combine(_ici, "envoi"), cible, j));

        Assert.Null(suivi.Issue);
        Assert.Empty(suivi.Bilan.Erreurs);
        Assert.Equal(Octets(200_000, 1), await File.ReadAllBytesAsync(Path.Combine(cible, "a.bin")));
        Assert.Equal(Octets(10, 2), await File.ReadAllBytesAsync(Path.Combine(cible, "sous", "b.bin")));
        Assert.Equal(200_010, suivi.Fait);
    }

    [Fact]
    public async Task Reception_d_un_dossier_reprend_un_fichier_partiel()
    {
        Directory.CreateDirectory(Path.Combine(_labas, "recu"));
        var contenu = Octets(300_000, 3);
        await File.WriteAllBytesAsync(Path.Combine(_labas, "recu", "gros.bin"), contenu);
        await File.WriteAllBytesAsync(Path.Combine(_labas, "recu", "petit.txt"), Octets(5, 4));
        var cible = Path.Combine(_ici, "recu");
        Directory.CreateDirectory(cible);
        // Une réception précédente coupée après 100 000 octets.
        await File.WriteAllBytesAsync(Path.Combine(cible, "gros.bin.elnerel-partiel"), contenu[..100_000]);
        var moteur = Moteur();
        var suivi = new Suivi(false, _ici);

        await moteur.ExecuterAsync(suivi, j => moteur.RecevoirAsync(suivi, Path.Combine(_labas, "recu"), cible, true, 0, j));

        Assert.Null(suivi.Issue);
        Assert.Empty(suivi.Bilan.Erreurs);
        Assert.Equal(contenu, await File.ReadAllBytesAsync(Path.Combine(cible, "gros.bin")));
        Assert.Equal(Octets(5, 4), await File.ReadAllBytesAsync(Path.Combine(cible, "petit.txt")));
        Assert.False(File.Exists(Path.Combine(cible, "gros.bin.elnerel-partiel")));
    }

    [Fact]
    public async Task Reprise_sur_un_partiel_abime_refusee_a_l_empreinte()
    {
        var contenu = Octets(50_000, 6);
        await File.WriteAllBytesAsync(Path.Combine(_labas, "g.bin"), contenu);
        var cible = Path.Combine(_ici, "g.bin");
        // Le début gardé ne correspond pas au fichier du PC : seule la reprise le laisse passer jusqu'à l'empreinte.
        await File.WriteAllBytesAsync(cible + ".elnerel-partiel", Octets(20_000, 99));
        var moteur = Moteur();
        var suivi = new Suivi(false, _ici);

        await moteur.ExecuterAsync(suivi, j => moteur.RecevoirAsync(suivi, Path.Combine(_labas, "g.bin"), cible, false, contenu.Length, j));

        Assert.Contains(suivi.Bilan.Erreurs, e => e.Erreur.Contains("empreinte SHA-256 differente"));
        Assert.False(File.Exists(cible));
        Assert.False(File.Exists(cible + ".elnerel-partiel"));
    }

    [Fact]
    public async Task Reception_hors_du_dossier_choisi_refusee_sans_rien_ecrire()
    {
        await File.WriteAllBytesAsync(Path.Combine(_labas, "f.txt"), Octets(3, 5));
        var moteur = Moteur();
        var suivi = new Suivi(false, Path.Combine(_ici, "choisi"));
        var dehors = Path.Combine(_ici, "ailleurs.txt");

        await moteur.ExecuterAsync(suivi, j => moteur.RecevoirAsync(suivi, Path.Combine(_labas, "f.txt"), dehors, false, 3, j));

        Assert.Contains(suivi.Bilan.Erreurs, e => e.Erreur.Contains("hors du dossier choisi"));
        Assert.False(File.Exists(dehors));
    }
}
