namespace ElneRel.Remote;

// Une commande prédéfinie, lue depuis un fichier.
public sealed class Commande {
    public string Categorie { get; set; } = "Divers";
    public string Nom { get; set; } = "";
    public string Script { get; set; } = "";
    public string Description { get; set; } = "";
}
