namespace ElneRel.Remote;

/// <summary>Une commande réduite à ce qui la distingue : deux lignes égales sont la même commande.</summary>
public sealed record LigneCommande(string Categorie, string Nom, string Script);
