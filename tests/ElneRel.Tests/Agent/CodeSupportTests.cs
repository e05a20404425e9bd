using ElneRel.Relais;

namespace ElneRel.Tests.Agent;

/// <summary>La rotation du code d'assistance par la personne d'assistance du PC, et les règles du code
/// (essais faux, blocage, code choisi).</summary>
[Collection(nameof(AssistancePonctuelle))]
public sealed class CodeSupportTests
{
    /// <summary>Un code de PC en mémoire qui compte ce qu'on lui demande.</summary>
    sealed class CodeEssai : ICodePc
    {
        public string? Code { get; set; }
        public string? Blocage { get; set; }
        public bool InterventionEnCours { get; set; }
        public int Tirages, Manuels, Retraits;
        public void Tirer(bool codeManuel = false, bool forcerPalier = false)
        {
            Tirages++;
            if (codeManuel) Manuels++;
            Code = (100000 + Tirages).ToString();
        }
        public bool Choisir(string chiffres) { if (chiffres.Length != 6) return false; Code = chiffres; return true; }
        public void Retirer() { Retraits++; Code = null; }
    }

    /// <summary>Un seul tour de la boucle de la personne d'assistance.</summary>
    static async Task TourAsync(PersonneAgent personne)
    {
        using var arret = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        try { await personne.TournerAsync(arret.Token); }
        catch (OperationCanceledException) { }
    }

    [Fact]
    public void LeCodeRouleParPaliersDeQuinzeMinutesTantQueLaPageLitLEtat()
    {
        var maintenant = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);
        var code = new CodeEssai();
        var personne = new PersonneAgent(() => maintenant, code,
            (c, prochain, raison) => new EtatAide(c!, prochain, null, null, true, 30, false, null, [], [], raison));

        var premier = personne.Etat(); // premier contact : premier code tiré
        Assert.Equal("100001", premier.Code);
        Assert.Equal(maintenant + PersonneAgent.Rotation, premier.ProchainCode);

        maintenant += TimeSpan.FromMinutes(14);
        Assert.Equal("100001", personne.Etat().Code);
        maintenant += TimeSpan.FromMinutes(1);
        Assert.Equal("100002", personne.Etat().Code); // palier atteint : nouveau code

        // Un code choisi repart pour un palier complet.
        maintenant += TimeSpan.FromMinutes(10);
        Assert.True(personne.ChoisirCode("482913"));
        maintenant += TimeSpan.FromMinutes(14);
        Assert.Equal("482913", personne.Etat().Code);
        Assert.False(personne.ChoisirCode("12"));

        personne.NouveauCode();
        Assert.Equal(1, code.Manuels);
    }

    [Fact]
    public async Task SansLectureDeLaPageLeCodeEstRetireSaufInterventionEnCours()
    {
        var maintenant = new DateTime(2026, 1, 5, 9, 0, 0, DateTimeKind.Utc);
        var code = new CodeEssai();
        var personne = new PersonneAgent(() => maintenant, code,
            (c, prochain, raison) => new EtatAide(c!, prochain, null, null, true, 30, false, null, [], [], raison));
        personne.Etat();

        code.InterventionEnCours = true;
        maintenant += TimeSpan.FromMinutes(16);
        await TourAsync(personne);
        Assert.NotNull(code.Code); // un technicien tient le code : il reste

        code.InterventionEnCours = false;
        await TourAsync(personne);
        Assert.Null(code.Code);
        Assert.Equal(1, code.Retraits);

        // Plus de code : la rotation ne tire rien jusqu'à la prochaine lecture, qui dit pourquoi.
        await TourAsync(personne);
        Assert.Equal(1, code.Retraits);
        code.Blocage = "code bloque";
        var etat = personne.Etat();
        Assert.Null(etat.Code);
        Assert.Equal("code bloque", etat.Raison);
    }

    [Fact]
    public void UnCodeChangeEstDitChangeEtCinqCodesFauxBloquentJusquAuNouveauCode()
    {
        var premier = AssistancePonctuelle.NouveauCode();
        Assert.Null(AssistancePonctuelle.Verifier(premier, "Technicien Essai"));
        var second = AssistancePonctuelle.NouveauCode(); // coupe aussi la garde ouverte par le premier
        Assert.Equal(AssistancePonctuelle.CodeChange, AssistancePonctuelle.Verifier(premier));

        var faux = Enumerable.Range(0, 3).Select(i => $"00000{i}").First(c => c != premier && c != second);
        for (var reste = AssistancePonctuelle.EssaisMax - 1; reste > 0; reste--)
            Assert.Equal($"code faux ({reste} essai(s) restant(s))", AssistancePonctuelle.Verifier(faux));
        Assert.StartsWith("code faux : code bloque", AssistancePonctuelle.Verifier(faux));
        Assert.Null(AssistancePonctuelle.Code);
        Assert.NotNull(AssistancePonctuelle.Blocage);
        Assert.StartsWith("code bloque apres trop d'essais", AssistancePonctuelle.Verifier(second));

        var troisieme = AssistancePonctuelle.NouveauCode();
        Assert.Null(AssistancePonctuelle.Blocage);
        Assert.Null(AssistancePonctuelle.Verifier(AssistancePonctuelle.Lisible(troisieme)));
    }
}
