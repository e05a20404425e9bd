using System.Security.Cryptography;
using System.Text;
using Avalonia.Input;
using ElneRel.Relais;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>Les règles pures de l'application : tailles, touches, redémarrage, tri, textes communs, signature des mises à jour.</summary>
public sealed class ReglesTests
{
    [Fact]
    public void Les_tailles_et_durees_se_lisent_en_francais()
    {
        Assert.Equal("512 o", Tailles.Lisible(512));
        Assert.Equal("1,5 Ko", Tailles.Lisible(1536));
        Assert.Equal("12 Mo", Tailles.Lisible(12L * 1024 * 1024));
        Assert.Equal("1024 To", Tailles.Lisible(1L << 50));
        Assert.Equal("12 s", Tailles.Duree(TimeSpan.FromSeconds(12.7)));
        Assert.Equal("3 min 05 s", Tailles.Duree(TimeSpan.FromSeconds(185)));
        Assert.Equal("1 h 02", Tailles.Duree(TimeSpan.FromMinutes(62)));
    }

    [Fact]
    public void La_barre_reste_dans_sa_largeur_meme_quand_le_fait_depasse_ou_que_le_total_est_nul()
    {
        Assert.Equal("█████░░░░░", Tailles.Barre(50, 100, 10));
        Assert.Equal("██████████", Tailles.Barre(150, 100, 10));
        Assert.Equal("░░░░░░░░░░", Tailles.Barre(5, 0, 10));
        Assert.Equal("░░░░", Tailles.Barre(-3, 10, 4));
    }

    [Fact]
    public void L_avance_ne_compte_pas_comme_debit_ce_qui_etait_deja_la_a_la_reprise()
    {
        Assert.Equal("2 Mo sur 10 Mo · 1 Mo/s · encore 8 s", Tailles.Avance(2 << 20, 10 << 20, TimeSpan.FromSeconds(1), depart: 1 << 20));
        Assert.Equal("1 Mo sur 10 Mo", Tailles.Avance(1 << 20, 10 << 20, TimeSpan.FromSeconds(3), depart: 1 << 20));
        Assert.Equal("1 Mo sur 1 Mo · 1 Mo/s", Tailles.Avance(1 << 20, 1 << 20, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void Les_touches_ont_leur_code_windows()
    {
        Assert.Equal(0x41, Touches.Vk(Key.A));
        Assert.Equal(0x5A, Touches.Vk(Key.Z));
        Assert.Equal(0x39, Touches.Vk(Key.D9));
        Assert.Equal(0x65, Touches.Vk(Key.NumPad5));
        Assert.Equal(0x7B, Touches.Vk(Key.F12));
        Assert.Equal(0xA2, Touches.Vk(Key.LeftCtrl));
        Assert.Equal(0xA5, Touches.Vk(Key.RightAlt));
        Assert.Equal(0x0D, Touches.Vk(Key.Enter));
        Assert.Equal(0, Touches.Vk(Key.None));
    }

    [Fact]
    public void Un_caractere_passe_en_texte_seul_avec_maj_ou_altgr_et_v_se_reconnait_a_sa_place()
    {
        Assert.True(Touches.Ecrit(Key.OemPeriod));
        Assert.False(Touches.Ecrit(Key.Left));
        Assert.True(Touches.EnTexte(KeyModifiers.None));
        Assert.True(Touches.EnTexte(KeyModifiers.Shift));
        Assert.True(Touches.EnTexte(KeyModifiers.Control | KeyModifiers.Alt));
        Assert.False(Touches.EnTexte(KeyModifiers.Control));
        Assert.False(Touches.EnTexte(KeyModifiers.Alt | KeyModifiers.Shift));
        Assert.True(Touches.EstV(Key.V, PhysicalKey.None));
        Assert.True(Touches.EstV(Key.None, PhysicalKey.V));
        Assert.False(Touches.EstV(Key.W, PhysicalKey.W));
    }

    [Fact]
    public void Le_redemarrage_dit_si_le_pc_revient_selon_l_etat_du_service()
    {
        Assert.Null(Redemarrage.RetourDe(null));
        Assert.True(Redemarrage.RetourDe("SERVICE_NAME: ElneRelClient\n  STATE : 4  RUNNING"));
        Assert.True(Redemarrage.RetourDe("acces permanent actif"));
        Assert.False(Redemarrage.RetourDe("acces permanent inactif"));
        Assert.False(Redemarrage.RetourDe("pas de service"));
        Assert.NotEqual(Redemarrage.Avertissement(true), Redemarrage.Avertissement(false));
        Assert.True(Redemarrage.EstLinux("acces permanent inactif\n"));
        Assert.False(Redemarrage.EstLinux("acces permanent par systemd : sous Linux seulement"));
        Assert.StartsWith("shutdown /r", Redemarrage.Commande(Redemarrage.EstLinux(null)));
        Assert.Contains("systemctl reboot", Redemarrage.Commande(true));
        Assert.Equal("refusé par le PC (code 1190) : Un arrêt du système a déjà été programmé.",
            Redemarrage.Refus(1190, "\r\nUn arrêt du système a déjà été programmé.\r\n(1190)"));
        Assert.Equal("refusé par le PC (code 5)", Redemarrage.Refus(5, "  "));
    }

    [Fact]
    public void Le_tri_garde_une_colonne_connue_et_revient_au_nom_sinon()
    {
        Assert.Equal("Taille", TriFichiers.Valide("Taille"));
        Assert.Equal("Nom", TriFichiers.Valide("taille"));
        Assert.Equal("Nom", TriFichiers.Valide(null));
    }

    [Fact]
    public void Les_textes_communs_groupent_les_chiffres_et_trouvent_le_destinataire()
    {
        Assert.Equal("693 148 392 318 511", TextesCommuns.Lisible("693148392318511"));
        Assert.Equal("123 456 789", TextesCommuns.Lisible("123456789"));
        Assert.Equal("9 h 05", TextesCommuns.Heure(new DateTime(2026, 5, 2, 9, 5, 0)));
        Assert.Equal("de Mairie d'Elne", TextesCommuns.DestinataireAide("Accès sans code : techniciens autorisés de Mairie d'Elne."));
        Assert.Equal("ElneRel", TextesCommuns.DestinataireAide("En attente d'acceptation : accès seulement avec ce code."));
        Assert.Equal("ElneRel", TextesCommuns.DestinataireAide(null));
        Assert.Equal("otpauth://totp/ElneRel:a%2Bb%40c.fr?secret=ABC&issuer=ElneRel", TextesCommuns.LienTotp("a+b@c.fr", "ABC"));
    }
}

/// <summary>La signature du manifeste de mise à jour, vérifiée avec une clé de publication d'essai.</summary>
public sealed class SignatureMiseAJourTests : IDisposable
{
    private readonly ECDsa _cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string? _avant = Environment.GetEnvironmentVariable("ELNEREL_CLE_MISE_A_JOUR");
    private static readonly string Sha = new('a', 64);
    private static long Demain => DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();

    public SignatureMiseAJourTests()
        => Environment.SetEnvironmentVariable("ELNEREL_CLE_MISE_A_JOUR", Convert.ToBase64String(_cle.ExportSubjectPublicKeyInfo()));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ELNEREL_CLE_MISE_A_JOUR", _avant);
        _cle.Dispose();
    }

    private string Signer(string nom, string version, string compilation, int? build, string sha, long? expire)
        => Convert.ToBase64String(_cle.SignData(Encoding.UTF8.GetBytes($"{nom}\n{version}\n{compilation}\n{build}\n{sha}\n{expire}"), HashAlgorithmName.SHA256));

    [Fact]
    public void Un_manifeste_signe_par_la_cle_de_publication_est_valide()
    {
        var expire = Demain;
        var signature = Signer("ElneRel-Remote-linux-x64", "2.1", "02/05/26 14:22", 7, Sha, expire);
        Assert.True(SignatureMiseAJour.Valide("ElneRel-Remote-linux-x64", "2.1", "02/05/26 14:22", 7, Sha.ToUpperInvariant(), expire, signature, out var raison));
        Assert.Equal("", raison);
    }

    [Fact]
    public void Un_champ_change_une_signature_absente_illisible_ou_un_manifeste_expire_sont_refuses()
    {
        var expire = Demain;
        var signature = Signer("ElneRel-Remote", "2.1", "02/05/26 14:22", null, Sha, expire);

        Assert.False(SignatureMiseAJour.Valide("ElneRel-Remote", "2.2", "02/05/26 14:22", null, Sha, expire, signature, out var raison));
        Assert.Equal("signature invalide", raison);
        Assert.False(SignatureMiseAJour.Valide("ElneRel-Remote", "2.1", "02/05/26 14:22", null, Sha, expire, null, out raison));
        Assert.Equal("manifeste non signé", raison);
        Assert.False(SignatureMiseAJour.Valide("ElneRel-Remote", "2.1", "02/05/26 14:22", null, Sha, expire, "pas de la base 64", out raison));
        Assert.Equal("signature illisible", raison);
        Assert.False(SignatureMiseAJour.Valide("ElneRel-Remote", "2.1", "02/05/26 14:22", null, Sha, null, signature, out raison));
        Assert.Equal("manifeste sans date d'expiration", raison);
        var hier = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds();
        Assert.False(SignatureMiseAJour.Valide("ElneRel-Remote", "2.1", "02/05/26 14:22", null, Sha, hier,
            Signer("ElneRel-Remote", "2.1", "02/05/26 14:22", null, Sha, hier), out raison));
        Assert.Equal("manifeste expiré", raison);
        Assert.False(SignatureMiseAJour.Valide("ElneRel-Remote", "2.1", "02/05/26 14:22", null, "zz", expire, signature, out raison));
        Assert.Equal("empreinte du fichier illisible", raison);
        Assert.Equal("Version 2.1 refusée : manifeste expiré", SignatureMiseAJour.Phrase(raison = "manifeste expiré", "2.1"));
    }
}
