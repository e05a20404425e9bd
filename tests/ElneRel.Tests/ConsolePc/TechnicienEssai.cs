using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ElneRel.Relais;

namespace ElneRel.Tests.ConsolePc;

/// <summary>
/// Le côté technicien pour les essais : la poignée de main « chiffrer » faite à la main (attestation
/// signée par un certificat de serveur d'essai), vers une console du PC servie sur 127.0.0.1.
/// </summary>
internal sealed class TechnicienEssai : IAsyncDisposable
{
    private static readonly byte[] Etiquette = "ElneRel-E2E-1"u8.ToArray();

    /// <summary>Le certificat du serveur d'essai, retenu une fois pour tout le processus.</summary>
    public static readonly X509Certificate2 Certificat = CreerCertificat();

    /// <summary>Le dossier de la clé du PC d'essai.</summary>
    public static readonly string DossierPoste = Path.Combine(Path.GetTempPath(), "elnerel-essai-consolepc-" + Environment.ProcessId);

    static TechnicienEssai()
    {
        Directory.CreateDirectory(DossierPoste);
        Environment.SetEnvironmentVariable("ELNEREL_DOSSIER_POSTE", DossierPoste);
    }

    /// <summary>Le certificat du serveur est retenu une fois par processus : d'autres essais ont pu en noter
    /// un autre avant, on impose celui-ci.</summary>
    private static void NoterCertificat() =>
        typeof(Tunnel).GetProperty(nameof(Tunnel.CertificatServeur))!.SetValue(null, Certificat);

    /// <summary>La clé de la machine du technicien d'essai : la même d'une liaison à l'autre, comme dans l'application.</summary>
    private static readonly ECDsa Machine = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private static X509Certificate2 CreerCertificat()
    {
        using var rsa = RSA.Create(2048);
        var demande = new CertificateRequest("CN=serveur-essai", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return demande.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    private readonly TcpListener _ecoute;
    private readonly TcpClient _client = new();
    private readonly CancellationTokenSource _fin = new(TimeSpan.FromSeconds(60));
    public Task Serveur { get; }
    public Stream Flux { get; private set; } = Stream.Null;
    public Reponse Poignee { get; private set; } = new();
    public string Journal { get; }

    private TechnicienEssai(bool lectureSeule, bool limite, IAffichage? affichage)
    {
        NoterCertificat();
        Journal = Path.Combine(DossierPoste, $"journal-{Guid.NewGuid():N}.log");
        var console = new ConsoleServeur(new ConsoleOptions("essai", lectureSeule, new JournalConsole(Journal)), affichage);
        _ecoute = new TcpListener(IPAddress.Loopback, 0);
        _ecoute.Start();
        Serveur = Task.Run(async () =>
        {
            using var socket = await _ecoute.AcceptSocketAsync(_fin.Token);
            await using var flux = new NetworkStream(socket, ownsSocket: false);
            await console.ServirAsync(flux, _fin.Token, limite);
        });
    }

    /// <summary>Une console servie sur 127.0.0.1 (avec l'affichage de ce PC s'il est donné) et la liaison brute
    /// vers elle, sans poignée de main.</summary>
    public static async Task<TechnicienEssai> OuvrirAsync(bool lectureSeule = false, bool limite = false, IAffichage? affichage = null)
    {
        var t = new TechnicienEssai(lectureSeule, limite, affichage);
        await t._client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)t._ecoute.LocalEndpoint).Port);
        t.Flux = t._client.GetStream();
        return t;
    }

    /// <summary>
    /// La poignée de main « chiffrer » pour le PC <paramref name="pc"/> (par défaut celui-ci) ;
    /// le flux devient chiffré quand la console accepte. Rend la réponse de la console.
    /// </summary>
    /// <paramref name="parCode"/> : « chiffrer-code », sans attestation ; le code suit une fois chiffré.
    public async Task<Reponse> ChiffrerAsync(string? pc = null, bool signatureFausse = false, bool parCode = false)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var cleTech = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        const string login = "tech@essai";
        var attestation = new Attestation(login, "Tech Essai", "essai", Convert.ToBase64String(Machine.ExportSubjectPublicKeyInfo()),
            pc ?? ChiffrementBout.IdClient(), DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds());
        var (donnees, signature) = attestation.Signer(Certificat);
        byte[] signee = [.. Etiquette, .. cleTech, .. Encoding.UTF8.GetBytes(signatureFausse ? "autre" : login)];
        await ConsoleProtocole.EcrireRequeteAsync(Flux, parCode
            ? new Requete { Op = "chiffrer-code", Texte = Convert.ToBase64String(cleTech), Commande = login }
            : new Requete
            {
                Op = "chiffrer", Texte = Convert.ToBase64String(cleTech), Commande = login,
                Chemin = donnees, Vers = signature,
                Dossier = Convert.ToBase64String(Machine.SignData(signee, HashAlgorithmName.SHA256)),
            }, _fin.Token);
        Poignee = await ConsoleProtocole.LireReponseAsync(Flux, _fin.Token);
        if (!Poignee.Ok) return Poignee;

        // La clé ECDH du PC doit être signée par la clé du PC.
        var clePc = Convert.FromBase64String(Poignee.SortieStandard!);
        using (var cle = ECDsa.Create())
        {
            cle.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Poignee.Sha256!), out _);
            byte[] signees = [.. Etiquette, .. cleTech, .. clePc];
            if (!cle.VerifyData(signees, Convert.FromBase64String(Poignee.Modifie!), HashAlgorithmName.SHA256))
                throw new InvalidOperationException("signature du PC invalide");
        }
        using var distante = ECDiffieHellman.Create();
        distante.ImportSubjectPublicKeyInfo(clePc, out _);
        var secret = ecdh.DeriveRawSecretAgreement(distante.PublicKey);
        var sel = SHA256.HashData([.. cleTech, .. clePc]);
        var emission = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, sel, "technicien vers client"u8.ToArray());
        var reception = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, sel, "client vers technicien"u8.ToArray());
        var type = typeof(ConsoleProtocole).Assembly.GetType("ElneRel.Relais.FluxChiffre")!;
        Flux = (Stream)Activator.CreateInstance(type, Flux, emission, reception)!;
        return Poignee;
    }

    /// <summary>La poignée de main puis l'accord : la session est prête pour les opérations.</summary>
    public static async Task<TechnicienEssai> SessionAsync(bool lectureSeule = false, bool limite = false, IAffichage? affichage = null)
    {
        var t = await OuvrirAsync(lectureSeule, limite, affichage);
        Assert.True((await t.ChiffrerAsync()).Ok);
        Assert.True((await t.EchangerAsync(new Requete { Op = "accord" })).Ok);
        return t;
    }

    public async Task<Reponse> EchangerAsync(Requete r)
    {
        await ConsoleProtocole.EcrireRequeteAsync(Flux, r, _fin.Token);
        return await ConsoleProtocole.LireReponseAsync(Flux, _fin.Token);
    }

    /// <summary>Un get : l'en-tête et les octets reçus.</summary>
    public async Task<(Reponse Entete, byte[] Octets)> GetAsync(string chemin, long decalage = 0)
    {
        var entete = await EchangerAsync(new Requete { Op = "get", Chemin = chemin, Decalage = decalage });
        if (!entete.Ok) return (entete, []);
        using var recu = new MemoryStream();
        await ConsoleProtocole.RecevoirFluxAsync(Flux, recu, _fin.Token);
        return (entete, recu.ToArray());
    }

    /// <summary>Un put : la réponse « prêt », puis la réponse finale.</summary>
    public async Task<Reponse> PutAsync(string chemin, byte[] octets, long? tailleAnnoncee = null)
    {
        var pret = await EchangerAsync(new Requete { Op = "put", Chemin = chemin, Taille = tailleAnnoncee ?? octets.Length });
        if (!pret.Ok || !pret.Pret) return pret;
        using var source = new MemoryStream(octets);
        await ConsoleProtocole.EnvoyerFluxAsync(Flux, source, _fin.Token);
        return await ConsoleProtocole.LireReponseAsync(Flux, _fin.Token);
    }

    /// <summary>La liaison du technicien (<see cref="LiaisonConsole"/>) sur cette session, déjà chiffrée.</summary>
    public LiaisonConsole Liaison() => (LiaisonConsole)Activator.CreateInstance(typeof(LiaisonConsole),
        BindingFlags.Instance | BindingFlags.NonPublic, null, [_client.Client, Flux, true], null)!;

    /// <summary>Vrai quand la console a fermé la liaison.</summary>
    public async Task<bool> FermeeAsync()
    {
        try { return await ConsoleProtocole.LireAsync(Flux, _fin.Token) is null; }
        catch (IOException) { return true; }
    }

    public async ValueTask DisposeAsync()
    {
        _client.Dispose();
        try { await Serveur.WaitAsync(TimeSpan.FromSeconds(10)); }
        catch (Exception e) when (e is OperationCanceledException or IOException or TimeoutException) { }
        _ecoute.Stop();
        _fin.Dispose();
    }
}
