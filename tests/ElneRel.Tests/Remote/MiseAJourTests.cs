using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElneRel.Relais;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>
/// La mise à jour de l'application : le manifeste <c>version.json</c> servi en HTTP sur 127.0.0.1, sa signature,
/// la comparaison des dates de compilation, le téléchargement et le remplacement de l'exécutable.
/// </summary>
public sealed class MiseAJourTests : IDisposable
{
    private readonly ECDsa _cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly HttpListener _serveur = new();
    private readonly Dictionary<string, byte[]> _fichiers = [];
    private readonly string _dossier = Path.Combine(Path.GetTempPath(), "elnerel-maj-" + Guid.NewGuid().ToString("N"));

    public MiseAJourTests()
    {
        Directory.CreateDirectory(_dossier);
        int port = 0;
        for (int essai = 47600; essai < 47700 && port == 0; essai++)
        {
            try
            {
                _serveur.Prefixes.Clear();
                _serveur.Prefixes.Add($"http://127.0.0.1:{essai}/");
                _serveur.Start();
                port = essai;
            }
            catch (HttpListenerException) { }
        }
        Assert.NotEqual(0, port);
        _ = Task.Run(ServirAsync);
        Environment.SetEnvironmentVariable("ELNEREL_TELECHARGEMENT", $"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("ELNEREL_CLE_MISE_A_JOUR",
            Convert.ToBase64String(_cle.ExportSubjectPublicKeyInfo()));
    }

    public void Dispose()
    {
        _serveur.Close();
        _cle.Dispose();
        Environment.SetEnvironmentVariable("ELNEREL_TELECHARGEMENT", null);
        Environment.SetEnvironmentVariable("ELNEREL_CLE_MISE_A_JOUR", null);
        try { Directory.Delete(_dossier, recursive: true); } catch (IOException) { }
    }

    private async Task ServirAsync()
    {
        while (_serveur.IsListening)
        {
            HttpListenerContext contexte;
            try { contexte = await _serveur.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            var nom = contexte.Request.Url!.AbsolutePath.TrimStart('/');
            if (_fichiers.TryGetValue(nom, out var contenu))
            {
                contexte.Response.ContentLength64 = contenu.Length;
                await contexte.Response.OutputStream.WriteAsync(contenu);
            }
            else contexte.Response.StatusCode = 404;
            contexte.Response.Close();
        }
    }

    /// <summary>Dépose l'exécutable publié et son manifeste, signé par la clé donnée (ou pas signé).</summary>
    private void Publier(DateTime compilation, byte[] executable, ECDsa? signataire, string? sha = null)
    {
        sha ??= Convert.ToHexStringLower(SHA256.HashData(executable));
        var date = compilation.ToString("dd/MM/yy HH:mm", CultureInfo.InvariantCulture);
        long expire = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
        string? signature = null;
        if (signataire is not null)
        {
            var texte = string.Join('\n', MiseAJour.Nom, "9.9", date, "", sha, expire.ToString(CultureInfo.InvariantCulture));
            signature = Convert.ToBase64String(signataire.SignData(Encoding.UTF8.GetBytes(texte), HashAlgorithmName.SHA256));
        }
        _fichiers["version.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "9.9", compilation = date, sha256 = sha, signature, expire,
        });
        _fichiers[new Uri(MiseAJour.AdresseManuelle).AbsolutePath.TrimStart('/')] = executable;
    }

    /// <summary>La date de compilation de l'application en cours, celle que la mise à jour compare.</summary>
    private static DateTime Compilee => DateTime.ParseExact(MiseAJour.Actuelle.compilation, "dd/MM/yy HH:mm",
        CultureInfo.InvariantCulture);

    /// <summary>Attend l'étape donnée du téléchargement en arrière-plan, 20 s au plus.</summary>
    private static async Task<TelechargementFond.Etat> EtapeAsync(Func<TelechargementFond.Etat, bool> vue)
    {
        var fin = DateTime.UtcNow.AddSeconds(20);
        while (!vue(MiseAJourFond.Etat) && DateTime.UtcNow < fin) await Task.Delay(50);
        Assert.True(vue(MiseAJourFond.Etat), $"{MiseAJourFond.Etat}");
        return MiseAJourFond.Etat;
    }

    /// <summary>Le téléchargement en arrière-plan n'a plus de visée : le manifeste relu ne propose plus rien.</summary>
    private async Task OublierFondAsync()
    {
        Publier(Compilee.AddDays(-1), [1, 2, 3], _cle);
        await MiseAJourFond.VerifierAsync();
        Assert.Null(MiseAJourFond.Visee);
    }

    [Fact]
    public async Task Une_version_plus_recente_et_signee_se_trouve_et_se_telecharge_en_arriere_plan_verifiee()
    {
        var executable = RandomNumberGenerator.GetBytes(200_000);
        Publier(Compilee.AddMinutes(5), executable, _cle);
        try
        {
            // Le bouton « Rechercher une mise à jour » la trouve…
            var publiee = await MiseAJour.ChercherAsync();
            Assert.NotNull(publiee);
            Assert.Equal("9.9", publiee.Version);

            // … et la vérification du démarrage la vise et la télécharge en arrière-plan, empreinte vérifiée.
            await Interface.SurLeFilAsync(() => Task.FromResult(0)); // le frein en session lit l'état des fenêtres
            await MiseAJourFond.VerifierAsync();
            Assert.Equal(publiee, MiseAJourFond.Visee);
            await EtapeAsync(e => e.Etape == TelechargementFond.Etape.Pret);
            Assert.Equal(publiee.Sha256, MiseAJourFond.Etat.Sha256, ignoreCase: true);
            using var jeton = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var fichier = await MiseAJourFond.AttendreAsync(publiee, null, jeton.Token);
            Assert.StartsWith(Path.Combine(MiseAJour.DossierPersonnel, "mise-a-jour"), fichier);
            Assert.Equal(executable, await File.ReadAllBytesAsync(fichier));
        }
        finally { await OublierFondAsync(); }
    }

    [Fact]
    public async Task Un_telechargement_corrompu_est_refuse_et_rien_n_est_pret_a_installer()
    {
        var executable = RandomNumberGenerator.GetBytes(200_000);
        Publier(Compilee.AddMinutes(5), executable, _cle);
        try
        {
            // Le manifeste est signé et annonce l'empreinte du bon fichier ; le serveur en sert un autre.
            var corrompu = (byte[])executable.Clone();
            corrompu[100_000] ^= 0xFF;
            _fichiers[new Uri(MiseAJour.AdresseManuelle).AbsolutePath.TrimStart('/')] = corrompu;

            await Interface.SurLeFilAsync(() => Task.FromResult(0)); // le frein en session lit l'état des fenêtres
            await MiseAJourFond.VerifierAsync();
            Assert.NotNull(MiseAJourFond.Visee);
            var refus = await EtapeAsync(e => e.Etape is TelechargementFond.Etape.Attente or TelechargementFond.Etape.Echec
                                              or TelechargementFond.Etape.Pret);
            Assert.Equal(TelechargementFond.Etape.Attente, refus.Etape);
            Assert.Contains("empreinte différente", refus.Raison);
            // Le fichier refusé est effacé : rien dans le dossier de la mise à jour.
            Assert.Empty(Directory.GetFiles(Path.Combine(MiseAJour.DossierPersonnel, "mise-a-jour")));
        }
        finally { await OublierFondAsync(); }
    }

    [Fact]
    public async Task La_meme_version_ou_une_plus_ancienne_ne_propose_rien()
    {
        Publier(Compilee, [1, 2, 3], _cle);
        Assert.Null(await MiseAJour.ChercherAsync());
        Publier(Compilee.AddDays(-3), [1, 2, 3], _cle);
        Assert.Null(await MiseAJour.ChercherAsync());
    }

    [Fact]
    public async Task Une_version_non_signee_ou_mal_signee_est_refusee()
    {
        Publier(Compilee.AddDays(1), [1, 2, 3], null);
        var refus = await Assert.ThrowsAsync<MiseAJour.MiseAJourRefusee>(MiseAJour.ChercherAsync);
        Assert.Equal("manifeste non signé", refus.Raison);

        using var autre = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Publier(Compilee.AddDays(1), [1, 2, 3], autre);
        refus = await Assert.ThrowsAsync<MiseAJour.MiseAJourRefusee>(MiseAJour.ChercherAsync);
        Assert.Equal("signature invalide", refus.Raison);

        // L'empreinte annoncée fait partie du texte signé : la changer après coup invalide la signature.
        Publier(Compilee.AddDays(1), [1, 2, 3], _cle);
        var manifeste = Encoding.UTF8.GetString(_fichiers["version.json"]);
        var sha = Convert.ToHexStringLower(SHA256.HashData(new byte[] { 1, 2, 3 }));
        _fichiers["version.json"] = Encoding.UTF8.GetBytes(manifeste.Replace(sha, new string('0', 64)));
        refus = await Assert.ThrowsAsync<MiseAJour.MiseAJourRefusee>(MiseAJour.ChercherAsync);
        Assert.Equal("signature invalide", refus.Raison);

        // La vérification silencieuse du démarrage ne propose rien non plus.
        Assert.Null((await MiseAJour.VerifierAsync()).version);
    }

    [Fact]
    public void Le_remplacement_pose_la_nouvelle_version_et_met_l_ancienne_de_cote()
    {
        var cible = Path.Combine(_dossier, "ElneRel-Remote");
        var source = Path.Combine(_dossier, "nouvelle");
        File.WriteAllText(cible, "ancienne");
        File.WriteAllText(source, "nouvelle");

        var resultat = RemplacementExecutable.Remplacer(source, cible);

        Assert.True(resultat.Reussi, resultat.Erreur);
        Assert.False(resultat.CopiesAFermer);
        Assert.Equal("nouvelle", File.ReadAllText(cible));
        var cote = Assert.Single(Directory.GetFiles(_dossier), f => f != cible && f != source);
        Assert.Matches(@"ElneRel-Remote\.\d{14}$", cote);
        Assert.Equal("ancienne", File.ReadAllText(cote));
        Assert.Empty(RemplacementExecutable.Bloqueurs(cible));
    }

    [Fact]
    public void Un_remplacement_impossible_rend_son_erreur_et_laisse_l_ancienne_version_en_place()
    {
        var cible = Path.Combine(_dossier, "ElneRel-Remote");
        File.WriteAllText(cible, "ancienne");

        var resultat = RemplacementExecutable.Remplacer(Path.Combine(_dossier, "absente"), cible);

        Assert.False(resultat.Reussi);
        Assert.False(string.IsNullOrEmpty(resultat.Erreur));
        Assert.Equal("ancienne", File.ReadAllText(cible));
        Assert.Equal([cible], Directory.GetFiles(_dossier));
    }
}
