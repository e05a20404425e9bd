using System.Globalization;
using System.Security.Cryptography;
using ElneRel.Relais;

namespace ElneRel.Tests.ConsolePc;

/// <summary>Les noms reçus d'un PC distant avant d'écrire ici, et le transfert de la clé d'un profil au service.</summary>
public sealed class TransfertsEtClesTests : IDisposable
{
    private readonly string _dossier = Path.Combine(Path.GetTempPath(), "elnerel-essai-noms-" + Guid.NewGuid().ToString("N"));

    public TransfertsEtClesTests() => Directory.CreateDirectory(_dossier);

    public void Dispose() => Directory.Delete(_dossier, recursive: true);

    [Theory]
    [InlineData("rapport.pdf", false)]
    [InlineData(".cache", false)]
    [InlineData(null, true)]
    [InlineData("", true)]
    [InlineData("..", true)]
    [InlineData("a/b", true)]
    [InlineData("a\\b", true)]
    [InlineData("c:x", true)]
    [InlineData("fin.", true)]
    [InlineData("CON", true)]
    [InlineData("nul.txt", true)]
    [InlineData("console.txt", false)]
    public void Nom_recu_refuse_ce_qui_sortirait_ou_serait_reserve(string? nom, bool refuse)
        => Assert.Equal(refuse, NomRecu.Refus(nom) is not null);

    [Fact]
    public void Dans_et_SansLien_gardent_le_dossier_choisi()
    {
        Assert.True(NomRecu.Dans(_dossier, Path.Combine(_dossier, "a", "b.txt")));
        Assert.True(NomRecu.Dans(_dossier, _dossier + Path.DirectorySeparatorChar));
        Assert.False(NomRecu.Dans(_dossier, Path.Combine(_dossier, "..", "ailleurs.txt")));
        Assert.False(NomRecu.Dans(_dossier, _dossier + "-voisin"));

        var dehors = Directory.CreateTempSubdirectory("elnerel-essai-dehors-").FullName;
        try
        {
            Directory.CreateSymbolicLink(Path.Combine(_dossier, "lien"), dehors);
            Assert.False(NomRecu.SansLien(_dossier, Path.Combine(_dossier, "lien", "f.txt")));
            Assert.True(NomRecu.SansLien(_dossier, Path.Combine(_dossier, "vrai", "f.txt")));
        }
        finally { Directory.Delete(dehors, recursive: true); }
    }

    private static (string Note, long Date, string Signature) Signer(ECDsa utilisateur, byte[] cleService, DateTime quand)
    {
        var date = new DateTimeOffset(quand).ToUnixTimeSeconds();
        byte[] donnees = [.. "ElneRel-Migration-1"u8, .. cleService, .. System.Text.Encoding.ASCII.GetBytes(date.ToString(CultureInfo.InvariantCulture) + "u")];
        return (Convert.ToBase64String(utilisateur.ExportSubjectPublicKeyInfo()), date,
            Convert.ToBase64String(utilisateur.SignData(donnees, HashAlgorithmName.SHA256)));
    }

    [Fact]
    public void Recevoir_note_un_transfert_signe_et_refuse_le_reste()
    {
        using var utilisateur = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var service = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var cleService = service.ExportSubjectPublicKeyInfo();
        var fichier = Path.Combine(_dossier, "transfert-cle.txt");
        var maintenant = DateTime.UtcNow;

        var (note, date, signature) = Signer(utilisateur, cleService, maintenant);
        Assert.Equal("date du transfert perimee",
            TransfertCle.Recevoir(fichier, Convert.ToBase64String(cleService), note, date, signature, maintenant.AddHours(1)));
        Assert.Equal("signature du transfert invalide",
            TransfertCle.Recevoir(fichier, Convert.ToBase64String(cleService), note, date + 1, signature, maintenant));
        Assert.Equal(("aucun", ""), TransfertCle.Etat(fichier));
        Assert.Null(TransfertCle.Champ(fichier));

        Assert.Null(TransfertCle.Recevoir(fichier, Convert.ToBase64String(cleService), note, date, signature, maintenant));
        var id = AssistancePonctuelle.IdDe(utilisateur.ExportSubjectPublicKeyInfo());
        Assert.Equal(("attente", id), TransfertCle.Etat(fichier));
        Assert.Equal($"migre-u:{note}:{date}:{signature}", TransfertCle.Champ(fichier));

        MigrationCle.Trancher(fichier, null, true, true);
        Assert.Equal(("acceptee", id), TransfertCle.Etat(fichier));
        Assert.Null(TransfertCle.Champ(fichier));
    }

    [Fact]
    public void Transferer_confie_la_cle_du_profil_au_service_par_le_tube()
    {
        using var utilisateur = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var service = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(Path.Combine(_dossier, "cle-pc.pem"), utilisateur.ExportPkcs8PrivateKeyPem());
        var cleService = Convert.ToBase64String(service.ExportSubjectPublicKeyInfo());
        var fichierService = Path.Combine(_dossier, "service", "transfert-cle.txt");
        var appels = 0;
        (string, string, string, string?) Tube(string[] args)
        {
            appels++;
            var erreur = args.Length == 3
                ? TransfertCle.Recevoir(fichierService, cleService, args[0], long.Parse(args[1], CultureInfo.InvariantCulture), args[2], DateTime.UtcNow)
                : null;
            var (etat, par) = TransfertCle.Etat(fichierService);
            return (cleService, etat, par, erreur);
        }

        Assert.Null(TransfertCle.Transferer(_dossier, Tube, DateTime.UtcNow, signer: false));
        var texte = TransfertCle.Transferer(_dossier, Tube, DateTime.UtcNow, signer: true);
        Assert.Contains("attend l'accord du serveur", texte);
        Assert.Equal(3, appels);
        Assert.Equal("attente", TransfertCle.Etat(fichierService).Etat);
    }
}
