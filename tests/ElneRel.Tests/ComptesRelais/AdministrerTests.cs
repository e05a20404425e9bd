using System.Text.Json;
using ElneRel.Relais;

namespace ElneRel.Tests.ComptesRelais;

/// <summary>Le répartiteur des opérations d'administration (<see cref="Comptes.Administrer"/>).</summary>
[Collection("ComptesRelais")]
public class AdministrerTests
{
    private const string MotDePasse = "motdepasse-10";

    /// <summary>Un compte créé et connecté par le portail ; rend son jeton de session.</summary>
    private static string Connecte(Comptes comptes, string login, bool admin, string entreprise = Comptes.Maison, bool super = false)
    {
        var secret = comptes.Ajouter(login, login, MotDePasse, admin, entreprise, super);
        var (jeton, _, erreur, _) = comptes.Connecter(login, MotDePasse, Dossier.Totp(secret), portail: true);
        Assert.Null(erreur);
        return jeton!;
    }

    private static Reponse Ok(Reponse reponse)
    {
        Assert.True(reponse.Ok, reponse.Erreur);
        return reponse;
    }

    [Fact]
    public void VALTAVIOCreeUneEntrepriseYInviteUnAdministrateurQuiAccepte()
    {
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        var chef = Connecte(comptes, "chef@valtavio.fr", true, super: true);

        Ok(comptes.Administrer(new Requete { Op = "entreprise-ajouter", Texte = "acme", Commande = "Acme SA" }, chef));
        var invitation = JsonSerializer.Deserialize<Comptes.InvitationVue>(Ok(comptes.Administrer(
            new Requete { Op = "compte-inviter", Texte = "Admin@Acme.fr", Dossier = "acme", Action = "admin", Commande = "Admin Acme" }, chef)).SortieStandard!)!;
        Assert.Equal(("admin@acme.fr", "acme", "Acme SA"), (invitation.Email, invitation.Entreprise, invitation.NomEntreprise));

        var secret = Comptes.Base32(System.Security.Cryptography.RandomNumberGenerator.GetBytes(20));
        var (erreur, cree) = comptes.AccepterInvitation(invitation.Jeton!, MotDePasse, secret, Dossier.Totp(secret));
        Assert.Null(erreur);
        Assert.True(cree.Admin);

        var vus = JsonSerializer.Deserialize<List<Comptes.CompteVu>>(Ok(comptes.Administrer(new Requete { Op = "comptes", Format = "json" }, chef)).SortieStandard!)!;
        Assert.Equal(["admin@acme.fr", "chef@valtavio.fr"], vus.Select(v => v.Login));
        Assert.Contains("admin@acme.fr", Ok(comptes.Administrer(new Requete { Op = "comptes" }, chef)).SortieStandard);

        // L'administrateur d'Acme ne voit et ne gère que son entreprise.
        var admin = comptes.Connecter("admin@acme.fr", MotDePasse, Dossier.Totp(secret, 1), portail: true).Jeton!;
        Assert.Equal(["admin@acme.fr"], JsonSerializer.Deserialize<List<Comptes.CompteVu>>(Ok(comptes.Administrer(new Requete { Op = "comptes", Format = "json" }, admin)).SortieStandard!)!.Select(v => v.Login));
        Assert.Equal("acme", Assert.Single(JsonSerializer.Deserialize<List<Comptes.Entreprise>>(Ok(comptes.Administrer(new Requete { Op = "entreprises", Format = "json" }, admin)).SortieStandard!)!).Code);
    }

    [Fact]
    public void LesDroitsDUtilisateurDAdministrateurEtDeVALTAVIOSontTenus()
    {
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        var chef = Connecte(comptes, "chef@valtavio.fr", true, super: true);
        Ok(comptes.Administrer(new Requete { Op = "entreprise-ajouter", Texte = "acme", Commande = "Acme" }, chef));
        var admin = Connecte(comptes, "admin@acme.fr", true, "acme");
        var utilisateur = Connecte(comptes, "user@acme.fr", false, "acme");

        Assert.Equal("reserve aux administrateurs", comptes.Administrer(new Requete { Op = "comptes" }, utilisateur).Erreur);
        Assert.Equal("reserve aux administrateurs", comptes.Administrer(new Requete { Op = "comptes" }, "jeton-inconnu").Erreur);
        Assert.Equal("reserve a VALTAVIO", comptes.Administrer(new Requete { Op = "entreprise-ajouter", Texte = "autre" }, admin).Erreur);
        Assert.Equal("reserve a VALTAVIO", comptes.Administrer(new Requete { Op = "ia-autoriser", Action = "oui" }, admin).Erreur);
        Assert.Equal("compte chef@valtavio.fr inconnu", comptes.Administrer(new Requete { Op = "compte-suspendre", Texte = "chef@valtavio.fr", Action = "oui" }, admin).Erreur);
        // Le Dossier d'un administrateur ne le fait pas sortir de son entreprise.
        Ok(comptes.Administrer(new Requete { Op = "acces-donner", Texte = "user@acme.fr", Dossier = Comptes.Maison, Vers = "poste-1" }, admin));
        Assert.Equal([new Comptes.Acces("acme", null, "poste-1")], comptes.Lire()["user@acme.fr"].Acces!);
        Assert.StartsWith("un acces vise", comptes.Administrer(new Requete { Op = "acces-donner", Texte = "user@acme.fr", Chemin = "d", Vers = "p" }, admin).Erreur);

        Assert.Equal("impossible de supprimer son propre compte", comptes.Administrer(new Requete { Op = "compte-supprimer", Texte = "admin@acme.fr" }, admin).Erreur);
        Assert.Contains("dernier administrateur", comptes.Administrer(new Requete { Op = "compte-supprimer", Texte = "admin@acme.fr" }, chef).Erreur);
        Ok(comptes.Administrer(new Requete { Op = "compte-suspendre", Texte = "user@acme.fr", Action = "oui" }, admin));
        Assert.Null(comptes.Session(utilisateur));
        Ok(comptes.Administrer(new Requete { Op = "compte-supprimer", Texte = "user@acme.fr" }, admin));
        Assert.False(comptes.Lire().ContainsKey("user@acme.fr"));

        Assert.StartsWith("discussion Telegram invalide", comptes.Administrer(new Requete { Op = "telegram-changer", Texte = "pas une discussion" }, admin).Erreur);
        Ok(comptes.Administrer(new Requete { Op = "telegram-changer", Texte = "-1001234" }, admin));
        Assert.Equal("-1001234", Ok(comptes.Administrer(new Requete { Op = "telegram-lire" }, admin)).SortieStandard);
        Assert.StartsWith("operation inconnue", comptes.Administrer(new Requete { Op = "n-importe-quoi" }, chef).Erreur);

        // Entreprise désactivée : sa licence coupe ses sessions, administration comprise.
        Ok(comptes.Administrer(new Requete { Op = "entreprise-desactiver", Texte = "acme" }, chef));
        Assert.Equal("reserve aux administrateurs", comptes.Administrer(new Requete { Op = "comptes" }, admin).Erreur);
        Assert.Contains("encore 1 compte", comptes.Administrer(new Requete { Op = "entreprise-supprimer", Texte = "acme", Arguments = "0" }, chef).Erreur);
    }

    [Fact]
    public void UnAgentIANeSertQueSiSonEntrepriseLesAutoriseEtDepuisSesAdresses()
    {
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        var chef = Connecte(comptes, "chef@valtavio.fr", true, super: true);
        Ok(comptes.Administrer(new Requete { Op = "entreprise-ajouter", Texte = "acme", Commande = "Acme" }, chef));
        var admin = Connecte(comptes, "admin@acme.fr", true, "acme");

        Assert.Equal("date de fin deja passee", comptes.Administrer(new Requete { Op = "agent-creer", Texte = "Robot", Arguments = "2000-01-01" }, admin).Erreur);
        Assert.StartsWith("adresse invalide", comptes.Administrer(new Requete { Op = "agent-creer", Texte = "Robot", Vers = "pas-une-ip" }, admin).Erreur);
        var fin = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd");
        var agent = JsonSerializer.Deserialize<Comptes.JetonAgent>(Ok(comptes.Administrer(
            new Requete { Op = "agent-creer", Texte = "Robot Été", Arguments = fin, Vers = "127.0.0.1, 10.0.0.0/8" }, admin)).SortieStandard!)!;
        Assert.Equal("agent.robot-ete.acme", agent.Login);
        Assert.StartsWith(Comptes.PrefixeAgent, agent.Jeton);

        Assert.Contains("non autorises", comptes.Session(agent.Jeton, "127.0.0.1", null).Recu);
        Ok(comptes.Administrer(new Requete { Op = "ia-autoriser", Dossier = "acme", Action = "oui" }, chef));
        var (qui, refus) = comptes.Session(agent.Jeton, "10.1.2.3", null);
        Assert.Null(refus);
        Assert.True(qui!.Agent);
        Assert.False(qui.Admin);
        Assert.Contains("hors de ses adresses", comptes.Session(agent.Jeton, "192.0.2.1", null).Recu);
        Assert.Contains("inconnu", comptes.Session(Comptes.PrefixeAgent + "faux", "127.0.0.1", null).Recu);

        Ok(comptes.Administrer(new Requete { Op = "agent-suspendre", Texte = agent.Login, Action = "oui" }, admin));
        Assert.Contains("suspendu", comptes.Session(agent.Jeton, "127.0.0.1", null).Recu);
        var neuf = JsonSerializer.Deserialize<Comptes.JetonAgent>(Ok(comptes.Administrer(new Requete { Op = "agent-jeton", Texte = agent.Login }, admin)).SortieStandard!)!;
        Assert.Contains("inconnu", comptes.Session(agent.Jeton, "127.0.0.1", null).Recu);
        Assert.NotEqual(agent.Jeton, neuf.Jeton);
    }

    [Fact]
    public void UneDemandeDeCompteSeRefuseOuSAccepteDansLEntrepriseDeLAdministrateur()
    {
        using var d = new Dossier();
        var comptes = new Comptes(d.Fichier);
        var chef = Connecte(comptes, "chef@valtavio.fr", true, super: true);
        Ok(comptes.Administrer(new Requete { Op = "entreprise-ajouter", Texte = "acme", Commande = "Acme" }, chef));
        var admin = Connecte(comptes, "admin@acme.fr", true, "acme");
        var secret = Comptes.Base32(System.Security.Cryptography.RandomNumberGenerator.GetBytes(20));
        Assert.Null(comptes.Demander("nouveau@acme.fr", "Nouveau", "Acme", "bonjour", MotDePasse, secret, Dossier.Totp(secret)));
        Assert.Null(comptes.Demander("autre@ailleurs.fr", "Autre", "Ailleurs", "", MotDePasse, secret, Dossier.Totp(secret)));

        var demandes = JsonSerializer.Deserialize<List<Comptes.DemandeVue>>(Ok(comptes.Administrer(new Requete { Op = "demandes", Format = "json" }, admin)).SortieStandard!)!;
        Assert.Equal("nouveau@acme.fr", Assert.Single(demandes).Email);
        Assert.StartsWith("demande inconnue", comptes.Administrer(new Requete { Op = "demande-accepter", Texte = "autre@ailleurs.fr" }, admin).Erreur);
        Ok(comptes.Administrer(new Requete { Op = "demande-accepter", Texte = "nouveau@acme.fr" }, admin));
        Assert.Equal(("acme", false), (comptes.Lire()["nouveau@acme.fr"].Entreprise, comptes.Lire()["nouveau@acme.fr"].Admin));
        Ok(comptes.Administrer(new Requete { Op = "demande-refuser", Texte = "autre@ailleurs.fr" }, chef));
        Assert.Empty(comptes.Demandes());
    }

    [Fact]
    public void LHistoriqueDUnUtilisateurSeBorneASonPerimetre()
    {
        var qui = new Comptes.Identite("tech@acme.fr", "Tech", "acme", false, false,
            [new Comptes.Acces("acme", null, "poste-1"), new Comptes.Acces("beta", "atelier"), new Comptes.Acces("gamma")]);
        Assert.True(Comptes.DansPérimètre("2026-01-01 08:00:00 UTC  [acme]  connexion de Tech", qui));
        Assert.True(Comptes.DansPérimètre("2026-01-01 08:00:00 UTC  [acme]  Autre ouvre poste-1", qui));
        Assert.False(Comptes.DansPérimètre("2026-01-01 08:00:00 UTC  [acme]  Autre ouvre poste-2", qui));
        Assert.True(Comptes.DansPérimètre("2026-01-01 08:00:00 UTC  [beta]  Autre ouvre atelier/poste-9", qui));
        Assert.False(Comptes.DansPérimètre("2026-01-01 08:00:00 UTC  [beta]  Autre ouvre bureau/poste-9", qui));
        Assert.True(Comptes.DansPérimètre("2026-01-01 08:00:00 UTC  [gamma]  n'importe quoi", qui));
        Assert.False(Comptes.DansPérimètre("2026-01-01 08:00:00 UTC  [delta]  connexion de Tech", qui));
        Assert.False(Comptes.DansPérimètre("ligne sans entreprise", qui));
    }
}
