using System.Security.Cryptography;
using ElneRel.Relais;

namespace ElneRel.Tests.Annuaire;

/// <summary>
/// Migration de clé d'un PC de bout en bout : le PC prépare la marque (<see cref="MigrationCle"/>), le concentrateur la
/// juge et l'applique au carnet (<see cref="MigrationsCles"/>, <see cref="AnnuaireConcentrateur.Migrer"/>), le PC note la
/// décision ; puis refus, rattachement, clés d'avant et marques fausses.
/// </summary>
public sealed class MigrationsClesTests : IDisposable
{
    readonly string _dossier = Directory.CreateTempSubdirectory("migrations-").FullName;
    readonly AnnuaireConcentrateur _annuaire;
    readonly ECDsa _ancienne = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly ECDsa _nouvelle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly string _ancienId, _nouvelId;

    public MigrationsClesTests()
    {
        _annuaire = new AnnuaireConcentrateur(new ReserveSessions(), Path.Combine(_dossier, "annuaire.json"), _ => { });
        var (annonce, id) = ServeurAnnuaireTests.AnnonceSignee("pc-m", _ancienne);
        Assert.Null(_annuaire.Presenter(annonce, ServeurAnnuaireTests.Inscription("acme"), () => true).Refus);
        _ancienId = id;
        _nouvelId = AssistancePonctuelle.IdDe(_nouvelle.ExportSubjectPublicKeyInfo());
        File.WriteAllText(Path.Combine(_dossier, "cle-client.pem"), _ancienne.ExportPkcs8PrivateKeyPem());
    }

    public void Dispose()
    {
        _ancienne.Dispose();
        _nouvelle.Dispose();
        Directory.Delete(_dossier, true);
    }

    string FichierPc => Path.Combine(_dossier, "migration-cle.txt");

    MigrationsCles Migrations() => new(Path.Combine(_dossier, "migrations-cles.json"), _annuaire.ClesConnues());

    Tunnel.Annonce AnnonceNouvelle(string? marque) =>
        new("pc-m", "console", false, _nouvelId, null, false, Convert.ToBase64String(_nouvelle.ExportSubjectPublicKeyInfo()), false, marque);

    [Fact]
    public void Une_cle_signee_par_l_ancienne_reprend_la_fiche_et_l_ancienne_est_refusee_ensuite()
    {
        MigrationCle.Preparer(Path.Combine(_dossier, "cle-client.pem"), _nouvelle, FichierPc, false);
        string marque = MigrationCle.Champ(FichierPc)!;
        Assert.StartsWith("migre:", marque);
        Assert.Null(MigrationCle.Lire(FichierPc)!.Acceptee);

        var migrations = Migrations();
        Assert.Null(migrations.Degrade);
        var alertes = new List<string>();
        migrations.Alerter = alertes.Add;
        var annonce = AnnonceNouvelle(marque);
        var jugement = migrations.Juger(annonce, "127.0.0.1", _annuaire.Carnet);
        Assert.Equal((MigrationsCles.Statut.Acceptee, (string?)null), (jugement.Migration, jugement.Refus));
        var m = jugement.AAppliquer!;
        Assert.Equal((_ancienId, _nouvelId, true, false), (m.AncienId, m.NouvelId, m.CleUtilisateur, m.Transfert));

        Assert.Equal("pc-m", _annuaire.Migrer(m.AncienId, m.AncienneCle, m.NouvelId, m.NouvelleCle, m.Date, m.CleUtilisateur, m.Transfert));
        Assert.True(migrations.Valider(m));
        var p = _annuaire.Presenter(annonce, null, () => true);
        Assert.Equal("pc-m", p.Fiche);
        migrations.Confirmer(annonce, "127.0.0.1", _annuaire.ClePcParId(_nouvelId));
        Assert.Equal("MIGRATION:acceptee", "MIGRATION:" + jugement.Migration.ToString().ToLowerInvariant());

        // Le PC note l'accord : il n'annonce plus que « cle2 » et affiche le changement.
        MigrationCle.Trancher(FichierPc, Path.Combine(_dossier, "cle-client.pem"), true, false);
        Assert.Equal("cle2", MigrationCle.Champ(FichierPc));
        Assert.Equal(_ancienId, MigrationCle.Changement(FichierPc)!.Value.Item1);
        Assert.False(File.Exists(Path.Combine(_dossier, "cle-client.pem")));

        // Rejugée (accusé perdu) : déjà déplacée, rien à appliquer.
        var rejugee = Migrations().Juger(annonce, "127.0.0.1", _annuaire.Carnet);
        Assert.Equal(MigrationsCles.Statut.Acceptee, rejugee.Migration);
        Assert.Null(rejugee.AAppliquer);

        // L'ancienne clé revient : refusée et signalée.
        var (ancienne, _) = ServeurAnnuaireTests.AnnonceSignee("pc-m", _ancienne);
        Assert.Equal("cette cle a ete remplacee : ce PC doit s'annoncer avec sa nouvelle cle", migrations.Juger(ancienne, "10.0.0.9", _annuaire.Carnet).Refus);
        Assert.Single(alertes);
        Assert.True(migrations.RetirerAncien(_ancienId));
        Assert.False(migrations.RetirerAncien(_ancienId));
    }

    [Fact]
    public void Une_migration_refusee_bloque_les_deux_ID_et_peut_etre_rattachee()
    {
        MigrationCle.Preparer(Path.Combine(_dossier, "cle-client.pem"), _nouvelle, FichierPc, true);
        var migrations = Migrations();
        var m = migrations.Juger(AnnonceNouvelle(MigrationCle.Champ(FichierPc)), "127.0.0.1", _annuaire.Carnet).AAppliquer!;
        Assert.False(m.CleUtilisateur);
        _annuaire.Migrer(m.AncienId, m.AncienneCle, m.NouvelId, m.NouvelleCle, m.Date);
        Assert.True(migrations.Valider(m));

        var refusee = migrations.Refuser(_nouvelId);
        Assert.Equal(_ancienId, refusee!.AncienId);
        Assert.True(migrations.Bloque(_ancienId) && migrations.Bloque(_nouvelId));
        Assert.Equal("cet ID est bloque : inscription manuelle par le portail", migrations.Juger(AnnonceNouvelle("cle2"), "127.0.0.1", _annuaire.Carnet).Refus);
        Assert.Null(migrations.Refuser(_nouvelId));
        Assert.Equal("pc-m", _annuaire.Detacher(refusee.AncienId, refusee.NouvelId));

        // Relu du fichier : le rattachement à la main remet la fiche sur le nouvel ID.
        migrations = Migrations();
        var candidat = migrations.Candidat(_ancienId, _nouvelId);
        Assert.NotNull(candidat);
        Assert.Null(migrations.Candidat(_nouvelId, _ancienId));
        Assert.Null(_annuaire.PeutRattacher(_ancienId, _nouvelId));
        Assert.Equal(("pc-m", (string?)null), _annuaire.Rattacher(_ancienId, _nouvelId, candidat!.NouvelleCle));
        migrations.Rattacher(candidat);
        Assert.Empty(migrations.Bloques());
        Assert.Equal(candidat.NouvelleCle, _annuaire.ClePcParId(_nouvelId));
        Assert.False(migrations.Debloquer(_nouvelId));
    }

    [Fact]
    public void Une_marque_mal_signee_ou_d_un_ID_inconnu_n_applique_rien()
    {
        MigrationCle.Preparer(Path.Combine(_dossier, "cle-client.pem"), _nouvelle, FichierPc, false);
        string[] f = MigrationCle.Champ(FichierPc)!.Split(':');
        var migrations = Migrations();

        // Date changée : la signature ne couvre plus la marque.
        var fausse = migrations.Juger(AnnonceNouvelle($"migre:{f[1]}:{long.Parse(f[2]) + 1}:{f[3]}:{f[4]}"), "127.0.0.1", _annuaire.Carnet);
        Assert.Equal("migration de cle refusee : signature invalide", fausse.Refus);
        Assert.Single(fausse.Alertes);
        Assert.Equal("migration de cle refusee : signature invalide", migrations.Juger(AnnonceNouvelle("migre:pas-une-cle"), "127.0.0.1", _annuaire.Carnet).Refus);

        // Ancien ID hors carnet : rien à reprendre.
        var vide = new AnnuaireConcentrateur(new ReserveSessions(), Path.Combine(_dossier, "vide.json"), _ => { });
        var inconnu = migrations.Juger(AnnonceNouvelle(string.Join(':', f)), "127.0.0.1", vide.Carnet);
        Assert.Equal((MigrationsCles.Statut.Aucune, (string?)null, (MigrationsCles.Migration?)null), (inconnu.Migration, inconnu.Refus, inconnu.AAppliquer));

        // Sans marque : une annonce ordinaire.
        Assert.Equal(MigrationsCles.Statut.Aucune, migrations.Juger(AnnonceNouvelle(null), "127.0.0.1", _annuaire.Carnet).Migration);
    }

    [Fact]
    public void Un_fichier_illisible_suspend_les_migrations_sans_l_ecraser()
    {
        File.WriteAllText(Path.Combine(_dossier, "migrations-cles.json"), "{ pas du json");
        var migrations = Migrations();
        Assert.StartsWith("migrations des cles illisibles", migrations.Degrade);

        MigrationCle.Preparer(Path.Combine(_dossier, "cle-client.pem"), _nouvelle, FichierPc, false);
        var jugement = migrations.Juger(AnnonceNouvelle(MigrationCle.Champ(FichierPc)), "127.0.0.1", _annuaire.Carnet);
        Assert.Equal((MigrationsCles.Statut.Attente, (MigrationsCles.Migration?)null), (jugement.Migration, jugement.AAppliquer));
        Assert.Equal("{ pas du json", File.ReadAllText(Path.Combine(_dossier, "migrations-cles.json")));
    }

    [Fact]
    public void Sans_cle_d_avant_ou_avec_la_meme_cle_rien_n_est_prepare()
    {
        MigrationCle.Preparer(Path.Combine(_dossier, "absente.pem"), _nouvelle, FichierPc, false);
        Assert.Equal("cle2", MigrationCle.Champ(FichierPc));
        MigrationCle.Preparer(Path.Combine(_dossier, "cle-client.pem"), _ancienne, FichierPc, false);
        Assert.False(File.Exists(FichierPc));
        File.WriteAllText(FichierPc, "illisible");
        Assert.Null(MigrationCle.Champ(FichierPc));
        Assert.Null(MigrationCle.Changement(FichierPc));
    }
}
