namespace ElneRel.Remote;

/// <summary>
/// La fenêtre « À propos et licences », sans la fenêtre : les composants lus pour ce programme,
/// la recherche qui les filtre, le compte affiché, et le texte de chaque licence.
/// </summary>
public sealed class LicencesVue : Observable
{
    private string _recherche = "";
    private IReadOnlyList<AvisLicences.Composant> _visibles;

    public LicencesVue(Func<string, IReadOnlyList<AvisLicences.Composant>> lire, string programme, string version)
    {
        Version = "Version " + version;
        try { Composants = lire(programme); }
        catch (Exception e) when (e is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            Composants = [];
            ErreurLecture = "Les licences n'ont pas pu être lues : " + e.Message;
        }
        _visibles = Composants;
    }

    public string TitreFenetre => "À propos et licences - ElneRel Remote";
    public string Version { get; }
    public IReadOnlyList<AvisLicences.Composant> Composants { get; }

    /// <summary>La raison quand les licences n'ont pas pu être lues ; null sinon.</summary>
    public string? ErreurLecture { get; }

    /// <summary>Le texte cherché dans le nom, la licence, le copyright et la remarque.</summary>
    public string Recherche
    {
        get => _recherche;
        set
        {
            if (!Changer(ref _recherche, value)) return;
            var texte = value.Trim();
            Visibles = texte.Length == 0 ? Composants : [.. Composants.Where(c =>
                c.Nom.Contains(texte, StringComparison.OrdinalIgnoreCase)
                || c.Licence.Contains(texte, StringComparison.OrdinalIgnoreCase)
                || c.Copyright.Contains(texte, StringComparison.OrdinalIgnoreCase)
                || (c.Remarque?.Contains(texte, StringComparison.OrdinalIgnoreCase) ?? false))];
        }
    }

    public IReadOnlyList<AvisLicences.Composant> Visibles
    {
        get => _visibles;
        private set { if (Changer(ref _visibles, value)) Dire(nameof(Compte)); }
    }

    /// <summary>« 18 composants », ou « 3 composants sur 18 » pendant une recherche.</summary>
    public string Compte => Visibles.Count == Composants.Count
        ? Pluriel(Composants.Count)
        : $"{Pluriel(Visibles.Count)} sur {Composants.Count}";

    private static string Pluriel(int n) => n + (n > 1 ? " composants" : " composant");

    /// <summary>Le copyright du composant suivi du texte complet de sa licence.</summary>
    public string TexteLicence(AvisLicences.Composant c) => c.Copyright + "\n\n" + AvisLicences.Texte(c.Licence);
}
