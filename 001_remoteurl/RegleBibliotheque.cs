namespace ElneRel.Remote;

/// <summary>
/// Les règles de la bibliothèque de commandes : ce qui est masqué sur ce poste, ce qu'un retrait fait,
/// les copies de base et les noms de copie. Une commande livrée ne se supprime pas : elle se masque.
/// </summary>
public static class RegleBibliotheque
{
    /// <summary>La clé d'une commande dans la liste des masquées : « Catégorie/Nom ».</summary>
    private static string Cle(LigneCommande ligne) => ligne.Categorie + "/" + ligne.Nom;

    /// <summary>Vrai pour une commande livrée, telle que livrée, et masquée sur ce poste.</summary>
    public static bool EstMasquee(LigneCommande ligne, IEnumerable<LigneCommande> livrees, IEnumerable<string> masques)
        => livrees.Contains(ligne) && masques.Contains(Cle(ligne));

    /// <summary>Une personnelle identique à une commande déjà affichée : elle ne ferait que la répéter.</summary>
    public static bool EstCopieDeBase(LigneCommande ligne, IEnumerable<LigneCommande> affichees) => affichees.Contains(ligne);

    /// <summary>Le retrait : masquer ou remontrer une livrée, sinon supprimer si on en a le droit.</summary>
    public static RetraitCommande Retrait(LigneCommande ligne, IEnumerable<LigneCommande> livrees, IEnumerable<string> masques, bool modifiable)
        => livrees.Contains(ligne)
            ? masques.Contains(Cle(ligne)) ? RetraitCommande.Montrer : RetraitCommande.Masquer
            : modifiable ? RetraitCommande.Supprimer : RetraitCommande.Aucun;

    public static IReadOnlyList<string> Masquer(IReadOnlyList<string> masques, LigneCommande ligne)
        => masques.Contains(Cle(ligne)) ? masques : [.. masques, Cle(ligne)];

    public static IReadOnlyList<string> Reafficher(IReadOnlyList<string> masques, LigneCommande ligne)
        => [.. masques.Where(m => m != Cle(ligne))];

    /// <summary>« Nom Copie », puis « Nom Copie_2 », « Nom Copie_3 »… : le premier nom libre.</summary>
    public static string NomDeCopie(string nom, IEnumerable<string> pris)
    {
        var noms = pris.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var copie = nom + " Copie";
        for (var i = 2; noms.Contains(copie); i++) copie = $"{nom} Copie_{i}";
        return copie;
    }

    /// <summary>Vrai si une commande de même catégorie et de même nom est déjà dans la liste.</summary>
    public static bool Ecraserait(string categorie, string nom, IEnumerable<LigneCommande> lignes)
        => lignes.Any(l => l.Categorie == categorie && l.Nom == nom);
}
