using ElneRel.Relais;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>
/// Ce que l'accueil du technicien garde d'un démarrage à l'autre (préférences, carnet local des ID)
/// et l'essai en ligne de commande sans session.
/// </summary>
public sealed class DemarrageTests
{
    [Fact]
    public void Les_preferences_se_relisent_apres_ecriture_et_une_taille_nulle_s_oublie()
    {
        Preferences.Taille("essai-panneau", 240);
        Preferences.TriIci = "taille";
        Assert.Equal(240, Preferences.Taille("essai-panneau"));
        Assert.Equal("taille", Preferences.TriIci);
        Assert.True(File.Exists(Path.Combine(ModeSupport.DossierDonnees, "remote.json")));

        Preferences.Taille("essai-panneau", 0);
        Assert.Null(Preferences.Taille("essai-panneau"));
        Preferences.Taille("essai-panneau", -5);
        Assert.Null(Preferences.Taille("essai-panneau"));
    }

    [Fact]
    public void Le_carnet_local_renomme_note_et_oublie_un_poste()
    {
        ContactsId.Ecrire("123456789", new ContactsId.Contact("123456789", "Accueil"));
        ContactsId.Ecrire("987654321", new ContactsId.Contact("987654321", "Compta", Dossier: "Bureau"));
        ContactsId.Ecrire("123456789", new ContactsId.Contact("123456789", "Accueil RDC", Notes: "imprimante"));

        var liste = ContactsId.Lire();
        Assert.Equal(2, liste.Count);
        var accueil = Assert.Single(liste, c => c.Id == "123456789");
        Assert.Equal(("Accueil RDC", "imprimante"), (accueil.Nom, accueil.Notes));

        ContactsId.Ecrire("123456789", null);
        Assert.Equal(["987654321"], ContactsId.Lire().Select(c => c.Id));
        ContactsId.Ecrire("987654321", null);
        Assert.Empty(ContactsId.Lire());
    }

    [Fact]
    public async Task L_essai_sans_session_de_technicien_sort_avec_son_propre_code()
    {
        var sortie = new StringWriter();
        var avant = Console.Out;
        Console.SetOut(sortie);
        try { Assert.Equal(2, await Essai.ExecuterAsync("123456789")); }
        finally { Console.SetOut(avant); }
        Assert.Contains("pas de session", sortie.ToString());
    }
}
