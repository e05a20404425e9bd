using System.Text;
using ElneRel.Relais;

namespace ElneRel.Tests.ConsolePc;

/// <summary>
/// La console du PC à travers sa liaison chiffrée sur 127.0.0.1 : poignée de main, accord, puis les
/// opérations du technicien (commandes, fichiers, processus, informations) et leurs refus.
/// </summary>
[Collection("console du PC")]
public sealed class ConsoleServeurTests : IDisposable
{
    private readonly string _dossier = Path.Combine(Path.GetTempPath(), "elnerel-essai-fichiers-" + Guid.NewGuid().ToString("N"));

    public ConsoleServeurTests() => Directory.CreateDirectory(_dossier);

    public void Dispose() => Directory.Delete(_dossier, recursive: true);

    [Fact]
    public async Task Poignee_de_main_puis_ping_sur_le_flux_chiffre()
    {
        await using var t = await TechnicienEssai.OuvrirAsync();
        var poignee = await t.ChiffrerAsync();
        Assert.True(poignee.Ok, poignee.Erreur);
        Assert.Equal(ChiffrementBout.IdClient(), AssistancePonctuelle.IdDe(Convert.FromBase64String(poignee.Sha256!)));
        Assert.True((await t.EchangerAsync(new Requete { Op = "accord" })).Ok);
        Assert.True((await t.EchangerAsync(new Requete { Op = "ping" })).Ok);
        Assert.Contains("Tech Essai (ESSAI) se connecte", await File.ReadAllTextAsync(t.Journal));
    }

    [Fact]
    public async Task Le_panneau_du_PC_aide_lit_en_phrases_ce_que_la_console_affiche()
    {
        // Refusé par la personne, le technicien n'est jamais dit connecté. Un blocage nul oublie les accords retenus avant.
        TechniciensConnectes.Bloquer(TimeSpan.Zero);
        var refus = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var avant = InterfaceClient.Accord;
        InterfaceClient.Accord = (_, _, _) => Task.FromResult(new ReponseAccord(ChoixAccord.Refuser));
        try
        {
            await using var refuse = await TechnicienEssai.OuvrirAsync(affichage: new AffichageJournal(refus.Enqueue));
            Assert.True((await refuse.ChiffrerAsync()).Ok);
            var r = await refuse.EchangerAsync(new Requete { Op = "accord" });
            while (r.Code == 2) r = await ConsoleProtocole.LireReponseAsync(refuse.Flux, CancellationToken.None);
            Assert.False(r.Ok);
        }
        finally { InterfaceClient.Accord = avant; }
        Assert.DoesNotContain(refus, l => l.Contains("est connecte", StringComparison.Ordinal));

        var affiche = new System.Collections.Concurrent.ConcurrentQueue<string>();
        await using var t = await TechnicienEssai.SessionAsync(affichage: new AffichageJournal(affiche.Enqueue));
        Assert.True((await t.EchangerAsync(new Requete { Op = "chat", Action = "lire" })).Ok);
        // Le presse-papiers lu puis remis tel quel.
        var lu = await t.EchangerAsync(new Requete { Op = "presse-papiers", Action = "lire" });
        await t.EchangerAsync(new Requete { Op = "presse-papiers", Action = "ecrire", Texte = lu.SortieStandard ?? "" });
        Assert.True((await t.EchangerAsync(new Requete { Op = "ls", Chemin = _dossier })).Ok);
        Assert.True((await t.EchangerAsync(new Requete { Op = "exec", Commande = "true" })).Ok);
        // Le bandeau du PC aidé (Aide) lit « est connecte a ce PC », une fois l'accord donné ; son fil d'activité, Activites.Phrase.
        Assert.Contains("Tech Essai (ESSAI) est connecte a ce PC", affiche);
        Assert.Equal(["Tech Essai : accord", "Tech Essai est connecté à ce PC", "Tech Essai lit votre presse-papiers",
            "Tech Essai copie du texte dans votre presse-papiers", $"Tech Essai parcourt les fichiers : {_dossier}",
            "Tech Essai lance une commande"], affiche.Select(ElneRel.Remote.Activites.Phrase).OfType<string>());
    }

    [Fact]
    public async Task Attestation_d_un_autre_PC_ou_signature_fausse_refusees_et_liaison_fermee()
    {
        await using (var t = await TechnicienEssai.OuvrirAsync())
        {
            var r = await t.ChiffrerAsync(pc: "000000001");
            Assert.False(r.Ok);
            Assert.Contains("attestation", r.Erreur);
            Assert.True(await t.FermeeAsync());
        }
        await using (var t = await TechnicienEssai.OuvrirAsync())
        {
            Assert.False((await t.ChiffrerAsync(signatureFausse: true)).Ok);
            Assert.True(await t.FermeeAsync());
        }
    }

    [Fact]
    public async Task Par_code_le_code_faux_coupe_et_le_bon_rend_un_recu_signe()
    {
        var code = AssistancePonctuelle.NouveauCode(revoquer: false);
        var faux = code == "000001" ? "000002" : "000001";
        await using (var t = await TechnicienEssai.OuvrirAsync())
        {
            Assert.True((await t.ChiffrerAsync(parCode: true)).Ok);
            Assert.False((await t.EchangerAsync(new Requete { Op = "accord" })).Ok);
            Assert.True(await t.FermeeAsync());
        }
        await using (var t = await TechnicienEssai.OuvrirAsync())
        {
            Assert.True((await t.ChiffrerAsync(parCode: true)).Ok);
            Assert.False((await t.EchangerAsync(new Requete { Op = "code", Texte = faux })).Ok);
            Assert.True(await t.FermeeAsync());
        }
        await using (var t = await TechnicienEssai.OuvrirAsync())
        {
            var poignee = await t.ChiffrerAsync(parCode: true);
            var recu = await t.EchangerAsync(new Requete { Op = "code", Texte = code });
            Assert.True(recu.Ok, recu.Erreur);
            using var clePc = System.Security.Cryptography.ECDsa.Create();
            clePc.ImportSubjectPublicKeyInfo(Convert.FromBase64String(poignee.Sha256!), out _);
            Assert.True(clePc.VerifyData(
                ModeConcentrateur.DonneesCodeAccepte(ChiffrementBout.IdClient(), long.Parse(recu.SortieStandard!)),
                Convert.FromBase64String(recu.Contenu!), System.Security.Cryptography.HashAlgorithmName.SHA256));
            Assert.True((await t.EchangerAsync(new Requete { Op = "accord" })).Ok);
            Assert.True((await t.EchangerAsync(new Requete { Op = "ping" })).Ok);
        }
    }

    [Fact]
    public async Task L_accord_vaut_pour_les_liaisons_du_technicien_connecte_puis_se_redemande()
    {
        var demandes = 0;
        var reponse = new ReponseAccord(ChoixAccord.Accepter);
        var avant = InterfaceClient.Accord;
        InterfaceClient.Accord = (_, _, _) => { demandes++; return Task.FromResult(reponse); };
        // La poignée de main puis l'accord, attente de la personne comprise.
        static async Task<Reponse> AccordAsync(TechnicienEssai t)
        {
            Assert.True((await t.ChiffrerAsync()).Ok);
            var r = await t.EchangerAsync(new Requete { Op = "accord" });
            while (r.Code == 2) r = await ConsoleProtocole.LireReponseAsync(t.Flux, CancellationToken.None);
            return r;
        }
        try
        {
            // Accepté une fois : ses autres liaisons passent sans demande tant qu'il est connecté.
            await using (var premiere = await TechnicienEssai.OuvrirAsync())
            await using (var seconde = await TechnicienEssai.OuvrirAsync())
            {
                Assert.True((await AccordAsync(premiere)).Ok);
                Assert.True((await AccordAsync(seconde)).Ok);
                Assert.Equal(1, demandes);
                Assert.Contains(TechniciensConnectes.Liste(), t => t.Nom == "Tech Essai");
            }
            // Parti, il est redemandé, et le refus tient.
            reponse = new ReponseAccord(ChoixAccord.Refuser);
            await using (var t = await TechnicienEssai.OuvrirAsync())
                Assert.Equal("Connexion refusée par la personne", (await AccordAsync(t)).Erreur);
            Assert.Equal(2, demandes);
            // Un accord temporaire tient ses minutes, même entre deux connexions.
            reponse = new ReponseAccord(ChoixAccord.AccordTemporaire, TimeSpan.FromMinutes(1));
            for (var i = 0; i < 2; i++)
                await using (var t = await TechnicienEssai.OuvrirAsync())
                    Assert.True((await AccordAsync(t)).Ok);
            Assert.Equal(3, demandes);
        }
        finally { InterfaceClient.Accord = avant; }
    }

    [Fact]
    public async Task La_personne_coupe_les_liaisons_du_technicien_termine_et_celles_du_code_retire_mais_pas_la_rotation()
    {
        // « Fin » sur le technicien : sa liaison ouverte rend la fin de la personne à sa requête suivante.
        await using (var t = await TechnicienEssai.SessionAsync())
        {
            TechniciensConnectes.Couper(Assert.Single(TechniciensConnectes.Liste(), c => c.Nom == "Tech Essai").Cle);
            var fin = await t.EchangerAsync(new Requete { Op = "ping" });
            Assert.Equal(ElneRel.Remote.ControleVue.Fin.Terminee, ElneRel.Remote.ControleVue.LireFin(fin.Erreur));
        }
        // Par code : la rotation du code garde la liaison, le code retiré la coupe.
        var code = AssistancePonctuelle.NouveauCode(revoquer: false);
        await using (var t = await TechnicienEssai.OuvrirAsync())
        {
            Assert.True((await t.ChiffrerAsync(parCode: true)).Ok);
            Assert.True((await t.EchangerAsync(new Requete { Op = "code", Texte = code })).Ok);
            Assert.True((await t.EchangerAsync(new Requete { Op = "accord" })).Ok);
            AssistancePonctuelle.NouveauCode(revoquer: false);
            Assert.True((await t.EchangerAsync(new Requete { Op = "ping" })).Ok);
            AssistancePonctuelle.Revoquer(code);
            Reponse fin;
            do fin = await t.EchangerAsync(new Requete { Op = "ping" }); while (fin.Ok);
            Assert.Equal(ElneRel.Remote.ControleVue.Fin.Terminee, ElneRel.Remote.ControleVue.LireFin(fin.Erreur));
        }
    }

    [Fact]
    public async Task Requete_en_clair_refusee_avant_la_poignee_de_main()
    {
        await using var t = await TechnicienEssai.OuvrirAsync();
        var r = await t.EchangerAsync(new Requete { Op = "exec", Shell = "sh", Commande = "true" });
        Assert.False(r.Ok);
        Assert.Contains("chiffrement", r.Erreur);
        Assert.True(await t.FermeeAsync());
    }

    [Fact]
    public async Task Operation_avant_l_accord_refusee()
    {
        await using var t = await TechnicienEssai.OuvrirAsync();
        Assert.True((await t.ChiffrerAsync()).Ok);
        var r = await t.EchangerAsync(new Requete { Op = "ls", Chemin = _dossier });
        Assert.False(r.Ok);
        Assert.Contains("accord", r.Erreur);
    }

    [Fact]
    public async Task Exec_par_sh_rend_sortie_erreur_et_code()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var r = await t.EchangerAsync(new Requete
        {
            Op = "exec", Shell = "sh", Commande = "echo bonjour; echo souci >&2; pwd; exit 3", Dossier = _dossier,
        });
        Assert.True(r.Ok, r.Erreur);
        Assert.Equal(3, r.Code);
        Assert.Equal($"bonjour\n{_dossier}\n", r.SortieStandard);
        Assert.Equal("souci\n", r.SortieErreur);
        Assert.False(r.Tronque);
    }

    [Fact]
    public async Task Exec_hors_delai_arretee_et_tronquee()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var r = await t.EchangerAsync(new Requete { Op = "exec", Shell = "sh", Commande = "echo debut; sleep 30", DelaiMs = 500 });
        Assert.True(r.Ok);
        Assert.Equal(-1, r.Code);
        Assert.True(r.Tronque);
        Assert.Equal("debut\n", r.SortieStandard);
    }

    [Fact]
    public async Task Session_exec_garde_son_etat_jusqu_a_session_fin()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var session = "essai-" + Guid.NewGuid().ToString("N");
        var a = await t.EchangerAsync(new Requete { Op = "session-exec", Session = session, Shell = "sh", Commande = $"cd '{_dossier}'; X=42" });
        Assert.True(a.Ok, a.Erreur);
        Assert.Equal(0, a.Code);
        var b = await t.EchangerAsync(new Requete { Op = "session-exec", Session = session, Shell = "sh", Commande = "echo $X; pwd; false" });
        Assert.Equal($"42\n{_dossier}\n", b.SortieStandard);
        Assert.Equal(1, b.Code);
        Assert.True((await t.EchangerAsync(new Requete { Op = "session-fin", Session = session })).Ok);
        Assert.False((await t.EchangerAsync(new Requete { Op = "session-fin", Session = session })).Ok);
    }

    [Fact]
    public async Task Fichiers_put_ls_stat_get_mv_mkdir_rm()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var contenu = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("ElneRel ", 20_000)));
        var chemin = Path.Combine(_dossier, "sous", "a.txt");

        var put = await t.PutAsync(chemin, contenu);
        Assert.True(put.Ok, put.Erreur);
        Assert.Equal(contenu.Length, put.Taille);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(contenu)), put.Sha256);
        Assert.False(File.Exists(chemin + ConsoleServeur.SuffixePartiel));

        Assert.True((await t.EchangerAsync(new Requete { Op = "mkdir", Chemin = Path.Combine(_dossier, "sous", "d") })).Ok);
        var ls = await t.EchangerAsync(new Requete { Op = "ls", Chemin = Path.Combine(_dossier, "sous") });
        Assert.Equal(["d", "a.txt"], ls.Entrees!.Select(e => e.Nom));
        Assert.Equal(["dossier", "fichier"], ls.Entrees!.Select(e => e.Type));
        Assert.Equal(contenu.Length, ls.Entrees![1].Taille);
        Assert.NotNull(ls.Entrees![1].ModifieUtc);

        var stat = await t.EchangerAsync(new Requete { Op = "stat", Chemin = chemin });
        Assert.Equal(put.Sha256, stat.Sha256);

        var (entete, octets) = await t.GetAsync(chemin);
        Assert.True(entete.Ok);
        Assert.Equal(contenu.Length, entete.Taille);
        Assert.Equal(contenu, octets);

        var vers = Path.Combine(_dossier, "b.txt");
        Assert.True((await t.EchangerAsync(new Requete { Op = "mv", Chemin = chemin, Vers = vers })).Ok);
        Assert.False(File.Exists(chemin));
        Assert.True((await t.EchangerAsync(new Requete { Op = "rm", Chemin = vers })).Ok);
        Assert.False(File.Exists(vers));

        Assert.False((await t.EchangerAsync(new Requete { Op = "rm", Chemin = Path.Combine(_dossier, "sous") })).Ok);
        Assert.True((await t.EchangerAsync(new Requete { Op = "rm", Chemin = Path.Combine(_dossier, "sous"), Recursif = true })).Ok);
        Assert.False(Directory.Exists(Path.Combine(_dossier, "sous")));
    }

    [Fact]
    public async Task Get_reprend_au_decalage_ou_repart_du_debut_s_il_depasse()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var chemin = Path.Combine(_dossier, "c.bin");
        await File.WriteAllBytesAsync(chemin, [.. Enumerable.Range(0, 1000).Select(i => (byte)i)]);

        var (entete, octets) = await t.GetAsync(chemin, decalage: 600);
        Assert.Equal(1000, entete.Taille);
        Assert.Equal(600, ConsoleServeur.Depuis(600, entete.Taille));
        Assert.Equal(Enumerable.Range(600, 400).Select(i => (byte)i), octets);

        (entete, octets) = await t.GetAsync(chemin, decalage: 5000);
        Assert.Equal(0, ConsoleServeur.Depuis(5000, entete.Taille));
        Assert.Equal(1000, octets.Length);

        var absent = await t.EchangerAsync(new Requete { Op = "get", Chemin = Path.Combine(_dossier, "absent") });
        Assert.False(absent.Ok);
        Assert.True((await t.EchangerAsync(new Requete { Op = "ping" })).Ok);
    }

    [Fact]
    public async Task Put_incomplet_refuse_sans_laisser_de_fichier()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var chemin = Path.Combine(_dossier, "court.txt");
        var r = await t.PutAsync(chemin, [1, 2, 3], tailleAnnoncee: 10);
        Assert.False(r.Ok);
        Assert.Contains("incomplet", r.Erreur);
        Assert.False(File.Exists(chemin));
        Assert.False(File.Exists(chemin + ConsoleServeur.SuffixePartiel));
    }

    [Fact]
    public async Task Put_en_reprise_garde_le_partiel_coupe_et_l_envoi_repart_de_sa_taille()
    {
        var chemin = Path.Combine(_dossier, "gros.bin");
        byte[] contenu = [.. Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7 + 1))];
        var put = new Requete { Op = "put", Chemin = chemin, Taille = contenu.Length, Reprise = true, ModifieUtc = "2026-03-01T10:00:00.0000000Z" };
        // Sans partiel de cette source (le premier vient d'une autre, plus ancienne), l'envoi part de 0 ;
        // la liaison tombe (pause) après un bloc.
        foreach (var (envoi, octets) in new[] { (put with { ModifieUtc = "2026-02-01T10:00:00.0000000Z" }, new byte[70_000]), (put, contenu) })
            await using (var t = await TechnicienEssai.SessionAsync())
            {
                var pret = await t.EchangerAsync(envoi);
                Assert.True(pret.Pret, pret.Erreur);
                Assert.Equal(0, pret.Taille);
                await ConsoleProtocole.EcrireAsync(t.Flux, ConsoleProtocole.TypeDonnees, octets.AsMemory(0, 70_000), default);
            }
        Assert.Equal(70_000, new FileInfo(chemin + ConsoleServeur.SuffixePartiel).Length);

        // La reprise par la liaison du technicien : le début de la source n'est pas renvoyé (des zéros ici),
        // le PC garde le sien ; taille et empreinte portent sur le fichier entier.
        await using (var t = await TechnicienEssai.SessionAsync())
        {
            using var source = new MemoryStream([.. new byte[70_000], .. contenu[70_000..]]);
            var r = await t.Liaison().EnvoyerAsync(put, source, default);
            Assert.True(r.Ok, r.Erreur);
            Assert.Equal(contenu.Length, r.Taille);
            Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(contenu)), r.Sha256);
        }
        Assert.Equal(contenu, await File.ReadAllBytesAsync(chemin));
        Assert.False(File.Exists(chemin + ConsoleServeur.SuffixePartiel));
    }

    [Fact]
    public async Task Ps_et_info_decrivent_ce_PC()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var ps = await t.EchangerAsync(new Requete { Op = "ps" });
        Assert.Contains(ps.Processus!, p => p.Pid == Environment.ProcessId);

        var info = await t.EchangerAsync(new Requete { Op = "info" });
        Assert.True(info.Ok);
        Assert.Equal(Environment.MachineName, info.Systeme!.Machine);
        Assert.Equal(Environment.UserName, info.Systeme.Utilisateur);
        Assert.Contains(info.Systeme.Disques, d => d.Nom == "/");
        Assert.Equal(Environment.ProcessPath, info.Executable);
    }

    [Fact]
    public async Task Lancer_puis_kill()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var lance = await t.EchangerAsync(new Requete { Op = "lancer", Chemin = "sleep", Arguments = "30" });
        Assert.True(lance.Ok, lance.Erreur);
        Assert.True((await t.EchangerAsync(new Requete { Op = "kill", Pid = lance.Pid })).Ok);
        Assert.False((await t.EchangerAsync(new Requete { Op = "kill", Pid = Environment.ProcessId })).Ok);
    }

    [Fact]
    public async Task Console_en_lecture_seule_refuse_ce_qui_modifie()
    {
        await using var t = await TechnicienEssai.SessionAsync(lectureSeule: true);
        Assert.True((await t.EchangerAsync(new Requete { Op = "ls", Chemin = _dossier })).Ok);
        foreach (var r in new[]
                 {
                     new Requete { Op = "exec", Shell = "sh", Commande = "true" },
                     new Requete { Op = "put", Chemin = Path.Combine(_dossier, "x"), Taille = 1 },
                     new Requete { Op = "rm", Chemin = _dossier },
                     new Requete { Op = "entree", Action = "texte", Texte = "a" },
                 })
        {
            var reponse = await t.EchangerAsync(r);
            Assert.False(reponse.Ok);
            Assert.Contains("lecture seule", reponse.Erreur);
        }
        Assert.True(Directory.Exists(_dossier));
    }

    [Fact]
    public async Task Journal_rend_les_operations_notees_et_reprend_a_la_position_rendue()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        await t.EchangerAsync(new Requete { Op = "ls", Chemin = _dossier });
        var premier = await t.EchangerAsync(new Requete { Op = "journal" });
        Assert.Contains($"ls {_dossier}", premier.SortieStandard);
        await t.EchangerAsync(new Requete { Op = "mkdir", Chemin = Path.Combine(_dossier, "n") });
        var suite = await t.EchangerAsync(new Requete { Op = "journal", Taille = premier.Taille });
        Assert.DoesNotContain($"ls {_dossier}", suite.SortieStandard);
        Assert.Contains("mkdir", suite.SortieStandard);
        Assert.True(suite.Taille > premier.Taille);
    }

    [Fact]
    public async Task Support_limite_refuse_les_commandes_et_les_dossiers_hors_perimetre()
    {
        await using var t = await TechnicienEssai.SessionAsync(limite: true);
        var exec = await t.EchangerAsync(new Requete { Op = "exec", Shell = "sh", Commande = "true" });
        Assert.Equal(SessionLimitee.Refus, exec.Erreur);
        Assert.Equal(PerimetreSupport.Refus, (await t.EchangerAsync(new Requete { Op = "ls", Chemin = "/etc" })).Erreur);
        Assert.Equal(PerimetreSupport.Refus, (await t.EchangerAsync(new Requete { Op = "get", Chemin = "/etc/hostname" })).Erreur);
        Assert.True((await t.EchangerAsync(new Requete { Op = "ping" })).Ok);
    }

    [Fact]
    public async Task Operation_inconnue_refusee_sans_couper()
    {
        await using var t = await TechnicienEssai.SessionAsync();
        var r = await t.EchangerAsync(new Requete { Op = "inexistante" });
        Assert.StartsWith("operation inconnue", r.Erreur);
        Assert.True((await t.EchangerAsync(new Requete { Op = "ping" })).Ok);
    }
}
