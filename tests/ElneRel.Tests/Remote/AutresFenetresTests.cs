using Avalonia.Controls;
using Avalonia.LogicalTree;
using ElneRel.Remote;

namespace ElneRel.Tests.Remote;

/// <summary>La fenêtre de l'historique, ouverte pour de bon : ses filtres sur des interventions choisies.
/// (Son ouvreur, « Agrandir » dans la fiche du carnet, est essayé dans OuvreursTests.)</summary>
public sealed class AutresFenetresTests
{
    [Fact]
    public async Task La_fenetre_de_l_historique_filtre_les_interventions_par_texte_et_par_personne()
    {
        List<Intervention> interventions =
        [
            new(new DateTime(2026, 5, 1, 9, 0, 0), "marie", "Mairie", "Prise en main", "12 min"),
            new(new DateTime(2026, 5, 2, 11, 22, 0), "paul", "Mairie", "Redémarrage", null),
            new(new DateTime(2026, 5, 3, 8, 5, 0), "paul", "Mairie", "Prise en main", "3 min"),
        ];
        var (lignes, apresTexte, apresPersonne, vide) = await Interface.SurLeFilAsync(async () =>
        {
            var fenetre = new FenetreHistorique("POSTE1", interventions);
            fenetre.Show();
            await Interface.Attendre();
            var liste = fenetre.GetLogicalDescendants().OfType<ScrollViewer>().Select(s => s.Content).OfType<StackPanel>().Single();
            var lignes = liste.Children.Count;
            var recherche = fenetre.GetLogicalDescendants().OfType<TextBox>().Single();
            recherche.Text = "prise";
            await Interface.Attendre();
            var apresTexte = liste.Children.Count;
            var personne = fenetre.GetLogicalDescendants().OfType<ComboBox>().Single();
            personne.SelectedItem = "marie";
            await Interface.Attendre();
            var apresPersonne = liste.Children.Count;
            recherche.Text = "redém";
            await Interface.Attendre();
            var vide = liste.Children.OfType<TextBlock>().SingleOrDefault()?.Text;
            fenetre.Close();
            return (lignes, apresTexte, apresPersonne, vide);
        });
        Assert.Equal(3, lignes);
        Assert.Equal(2, apresTexte);
        Assert.Equal(1, apresPersonne);
        Assert.Equal("Aucune intervention.", vide);
    }
}

