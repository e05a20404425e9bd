using System.Security.Cryptography;
using ElneRel.Relais;

namespace ElneRel.Tests.Agent;

/// <summary>Les règles de la session limitée côté PC : demande de billet signée, réponses et en-têtes du
/// poste, opérations et fichiers permis.</summary>
public sealed class SessionLimiteeTests
{
    static readonly string Identifiant = SessionLimitee.Identifiant("jeton-essai");
    static readonly DateTime Maintenant = new(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void LaDemandeDeBilletSigneeParLeCleDuPcSeRelitAvecSonPcEtSaDureeSansUsage()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo());
        var pc = AssistancePonctuelle.IdDe(cle.ExportSubjectPublicKeyInfo());
        var ligne = SessionLimitee.DemandeBillet(Identifiant, pc, TimeSpan.FromSeconds(90), Maintenant, cle);

        Assert.Equal(new SessionLimitee.DemandeBilletLue(Identifiant, pc, TimeSpan.FromSeconds(90)),
            SessionLimitee.LireDemandeBillet(ligne, id => id == pc ? spki : null, Maintenant.AddMinutes(1)));
        // Sans usage : -1, relu sans durée.
        Assert.Null(SessionLimitee.LireDemandeBillet(SessionLimitee.DemandeBillet(Identifiant, pc, null, Maintenant, cle),
            _ => spki, Maintenant)!.SansUsage);

        // Trop ancienne, clé inconnue ou autre clé : la demande reste lue, sans PC.
        var sansPc = new SessionLimitee.DemandeBilletLue(Identifiant, null, null);
        Assert.Equal(sansPc, SessionLimitee.LireDemandeBillet(ligne, _ => spki, Maintenant + EtatPc.Fraicheur + TimeSpan.FromMinutes(1)));
        Assert.Equal(sansPc, SessionLimitee.LireDemandeBillet(ligne, _ => null, Maintenant));
        using var autre = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(sansPc, SessionLimitee.LireDemandeBillet(ligne, _ => Convert.ToBase64String(autre.ExportSubjectPublicKeyInfo()), Maintenant));

        Assert.Equal(sansPc, SessionLimitee.LireDemandeBillet($"BILLET {Identifiant}", _ => spki, Maintenant));
        Assert.Null(SessionLimitee.LireDemandeBillet("BILLET trop-court", _ => spki, Maintenant));
    }

    [Fact]
    public void LesReponsesDeBilletEtLEnTeteDeSessionSeRelisentAvecLOctroiDAdministration()
    {
        var fin = Maintenant + SessionLimitee.DureeBillet;
        var octroi = Maintenant.AddMinutes(-5);
        Assert.Equal(fin, SessionLimitee.LireReponseBillet(SessionLimitee.ReponseBillet(fin)));
        Assert.Null(SessionLimitee.LireAdminBillet(SessionLimitee.ReponseBillet(fin)));
        var avecAdmin = SessionLimitee.ReponseBillet(fin, octroi);
        Assert.Equal((fin, octroi), (SessionLimitee.LireReponseBillet(avecAdmin), SessionLimitee.LireAdminBillet(avecAdmin)));
        Assert.Null(SessionLimitee.LireReponseBillet(SessionLimitee.ReponseBillet(null)));
        Assert.Null(SessionLimitee.LireReponseBillet("OK 12 ADMIN"));

        var entete = SessionLimitee.EnTete(Identifiant, fin, octroi);
        Assert.Equal((Identifiant, fin), SessionLimitee.LireEnTete(entete));
        Assert.Equal(octroi, SessionLimitee.LireAdminEnTete(entete));
        Assert.Null(SessionLimitee.LireEnTete("LIMITE court 1700000000"));
        Assert.Null(SessionLimitee.LireEnTete($"LIMITE {Identifiant} 1700000000 AUTRE 1"));
    }

    [Fact]
    public void HorsDesOperationsDuSupportLePcRefuseSaufOutilsDAdministrationOuverts()
    {
        Assert.Null(SessionLimitee.RefusPc("ls", liaisonAdmin: false, adminOuvert: false));
        Assert.Equal(SessionLimitee.Refus, SessionLimitee.RefusPc("exec", false, false));
        Assert.Equal(SessionLimitee.RefusAdminExpire, SessionLimitee.RefusPc("exec", true, false));
        Assert.Null(SessionLimitee.RefusPc("exec", true, true));

        Assert.True(SessionLimitee.AdminOuvert(Maintenant, null, Maintenant.AddMinutes(29)));
        Assert.False(SessionLimitee.AdminOuvert(Maintenant, null, Maintenant.AddMinutes(31)));
        Assert.True(SessionLimitee.AdminOuvert(Maintenant, Maintenant.AddMinutes(100), Maintenant.AddMinutes(110)));
        Assert.False(SessionLimitee.AdminOuvert(Maintenant, Maintenant.AddMinutes(119), Maintenant.AddMinutes(121)));
    }

    [Fact]
    public void LesFichiersHorsDuPerimetreSontRefusesEtSesParentsSeulementTraverses()
    {
        var racine = Directory.CreateTempSubdirectory("elnerel-perimetre-").FullName;
        try
        {
            var dossier = Directory.CreateDirectory(Path.Combine(racine, "docs")).FullName;
            File.WriteAllText(Path.Combine(dossier, "a.txt"), "a");
            IReadOnlyList<string> racines = [racine];
            string? Refus(string op, string chemin, string? vers = null)
                => SessionLimitee.RefusFichiers(new Requete { Op = op, Chemin = chemin, Vers = vers }, racines);

            Assert.Null(Refus("ls", dossier));
            Assert.Null(Refus("ls", Path.GetDirectoryName(racine)!)); // parent : traversé
            Assert.NotNull(Refus("get", Path.GetDirectoryName(racine)!)); // mais pas lu
            Assert.NotNull(Refus("ls", "/etc"));
            Assert.Null(Refus("get", Path.Combine(dossier, "a.txt")));
            Assert.Null(Refus("mv", Path.Combine(dossier, "a.txt"), Path.Combine(dossier, "b.txt")));
            Assert.NotNull(Refus("mv", Path.Combine(dossier, "a.txt"), "/tmp/hors.txt"));
            Assert.NotNull(Refus("rm", racine)); // une racine elle-même ne se modifie pas
        }
        finally { Directory.Delete(racine, true); }
    }

    [Fact]
    public async Task UneLiaisonQuiEntrePendantUnTourResteSurveillee()
    {
        var fin = Maintenant.AddHours(1);
        var gardien = new GardienLimite((_, _) => Task.FromResult<DateTime?>(fin), () => Maintenant);
        using var arret = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var tours = Task.Run(async () => { while (!arret.IsCancellationRequested) await gardien.TourAsync(CancellationToken.None); });
        while (!arret.IsCancellationRequested)
        {
            var (_, liaison) = gardien.Entrer(Identifiant, fin);
            // Tant que la liaison vit, ni le tour ni l'entrée ne perdent la surveillance de son billet.
            Assert.Equal(fin, gardien.FinBillet(Identifiant));
            liaison.Dispose();
        }
        await tours;
    }
}
