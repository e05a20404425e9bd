using ElneRel.Relais;

namespace ElneRel.Tests.Chaine;

/// <summary>Les membres de <see cref="ConnexionTechnicien"/> dont se servent les fenêtres de l'application,
/// contre le concentrateur du <see cref="Montage"/>.</summary>
public sealed class ConnexionTechnicienAppli : IClassFixture<Montage>
{
    readonly Montage _m;

    public ConnexionTechnicienAppli(Montage montage)
    {
        _m = montage;
        _m.Preparer();
    }

    [Fact]
    public async Task UneSessionLimiteeOuvreLesOutilsDAdministrationDUnPcParLeCodeEtAnnonceSaFin()
    {
        var ouvertes = 0;
        var changes = 0;
        Action ouverte = () => ouvertes++, change = () => changes++;
        ConnexionTechnicien.SessionOuverte += ouverte;
        ConnexionTechnicien.AdminChange += change;
        try
        {
            Assert.Equal("Tech Chaine", await ConnexionTechnicien.ConnecterSansCodeAsync(Montage.Email, Montage.MotDePasse, _m.Arret.Token));
            Assert.Equal(1, ouvertes);
            Assert.InRange(ConnexionTechnicien.FinSessionLimitee!.Value - DateTime.UtcNow, TimeSpan.FromHours(7.9), SessionLimitee.Duree);
            Assert.Null(ConnexionTechnicien.AdminReste(_m.IdPc));

            // Un code faux : refusé avec le message du serveur, les outils restent fermés.
            var cle = Comptes.DeBase32(_m.SecretTotp);
            var periode = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            var refus = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                ConnexionTechnicien.EleverAsync(_m.IdPc, Comptes.Code(cle, periode + 1000), _m.Arret.Token));
            Assert.Contains("code de l'application d'authentification incorrect", refus.Message);
            Assert.Null(ConnexionTechnicien.AdminReste(_m.IdPc));
            Assert.Equal(0, changes);

            // Le bon code : ouverts pour ce PC seulement, 2 h au plus. Le montage a servi les codes de sa
            // période et de la suivante : un code déjà servi attend la période d'après.
            while (true)
            {
                try
                {
                    await ConnexionTechnicien.EleverAsync(_m.IdPc, Comptes.Code(cle, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + 1), _m.Arret.Token);
                    break;
                }
                catch (InvalidOperationException e) when (e.Message.Contains("déjà servi"))
                {
                    await Task.Delay(TimeSpan.FromSeconds(30 - DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 30 + 1), _m.Arret.Token);
                }
            }
            Assert.Equal(1, changes);
            Assert.InRange(ConnexionTechnicien.AdminReste(AssistancePonctuelle.Lisible(_m.IdPc))!.Value, TimeSpan.FromMinutes(119), SessionLimitee.AdminMax);
            Assert.Null(ConnexionTechnicien.AdminReste("111111111"));
        }
        finally
        {
            ConnexionTechnicien.SessionOuverte -= ouverte;
            ConnexionTechnicien.AdminChange -= change;
            ConnexionTechnicien.Deconnecter();
            await _m.SessionAsync();
        }
        // Une session complète n'a ni fin limitée ni outils ouverts à compter.
        Assert.Null(ConnexionTechnicien.FinSessionLimitee);
        Assert.Null(ConnexionTechnicien.AdminReste(_m.IdPc));
    }

    [Fact]
    public async Task UneSessionLimiteeRefuseeParLeServeurSAnnonce()
    {
        var finies = 0;
        Action finie = () => finies++;
        ConnexionTechnicien.SessionLimiteeFinie += finie;
        try
        {
            await ConnexionTechnicien.ConnecterSansCodeAsync(Montage.Email, Montage.MotDePasse, _m.Arret.Token);
            // Le serveur ferme la session (déconnexion) : la liaison suivante est refusée et la fin annoncée.
            var jeton = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(ModeSupport.DossierDonnees, "session-technicien.json")))
                .RootElement.GetProperty("Jeton").GetString()!;
            var (socket, flux) = await ConnexionTechnicien.OuvrirAsync(_m.Arret.Token);
            using (socket)
            await using (flux)
            {
                await ConsoleProtocole.EcrireRequeteAsync(flux, new Requete { Op = "deconnexion" }, _m.Arret.Token);
                Assert.True((await ConsoleProtocole.LireReponseAsync(flux, _m.Arret.Token)).Ok);
            }
            Assert.Equal(0, finies);
            await Assert.ThrowsAsync<SessionAbsenteException>(() => ConnexionTechnicien.OuvrirAsync(_m.Arret.Token));
            Assert.Equal(1, finies);
            Assert.False((await Chaine.DemanderAsync(new Requete { Op = "jeton", Texte = jeton }, null, _m.Arret.Token)).Ok);
        }
        finally
        {
            ConnexionTechnicien.SessionLimiteeFinie -= finie;
            ConnexionTechnicien.Deconnecter();
            await _m.SessionAsync();
        }
    }

    [Fact]
    public async Task LAccesCompletNEstPasVoirSeulementEtLeLogoAbsentLaisseLeCacheVide()
    {
        await _m.SessionAsync();
        Assert.NotNull(await ConnexionTechnicien.AttestationAsync(Montage.Pc, _m.Arret.Token));
        Assert.False(await ConnexionTechnicien.VoirSeulementAsync(Montage.Pc, _m.Arret.Token));

        var cache = new CacheLogo(Path.Combine(_m.Dossier, "logo"));
        await ConnexionTechnicien.MettreAJourLogoAsync(cache, _m.Arret.Token);
        Assert.Null(cache.Lire());
    }

    [Fact]
    public async Task LEnvoiDeLIdEtDuCodeAuTechnicienPasseLaSignatureEtRendLeRefusDuServeur()
    {
        // Le PC du montage est connu du serveur et signe sa demande ; sans discussion Telegram configurée,
        // le serveur le dit (et non « PC pas reconnu »).
        var refus = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ConnexionTechnicien.EnvoyerAuTechnicienAsync("  bonjour\r\n", "123456", DateTime.UtcNow.AddMinutes(10), _m.Arret.Token));
        Assert.Contains("aucun destinataire configure", refus.Message);

        // Un code qui n'a pas 6 chiffres ne part pas.
        var sansCode = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ConnexionTechnicien.EnvoyerAuTechnicienAsync("", "12", DateTime.UtcNow.AddMinutes(10), _m.Arret.Token));
        Assert.Contains("pas de code", sansCode.Message);
    }
}
