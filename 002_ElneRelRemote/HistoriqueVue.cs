using System.Globalization;

namespace ElneRel.Remote;

/// <summary>
/// La fenêtre des interventions sur un PC, sans la fenêtre : le filtre par personne et par texte,
/// le compte, et le texte copié.
/// </summary>
public sealed class HistoriqueVue : Observable
{
    /// <summary>Le premier choix de la liste des personnes : aucun filtre.</summary>
    public const string Tous = "Tout le monde";

    private readonly string _titre;
    private readonly List<Intervention> _interventions;
    private string _recherche = "";
    private string? _personne;
    private IReadOnlyList<Intervention> _visibles;

    public HistoriqueVue(string titre, List<Intervention> interventions)
    {
        _titre = titre;
        _interventions = interventions;
        _visibles = interventions;
        Personnes = [Tous, .. interventions.Select(i => i.Qui).Where(q => q.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];
    }

    public string TitreFenetre => "Interventions sur " + _titre + " - ElneRel Remote";
    public IReadOnlyList<string> Personnes { get; }

    /// <summary>La personne choisie ; null ou « Tout le monde » pour tous.</summary>
    public string? Personne
    {
        get => _personne;
        set { if (Changer(ref _personne, value)) Filtrer(); }
    }

    /// <summary>Le texte cherché dans la personne, l'entreprise et l'action.</summary>
    public string Recherche
    {
        get => _recherche;
        set { if (Changer(ref _recherche, value)) Filtrer(); }
    }

    public IReadOnlyList<Intervention> Visibles
    {
        get => _visibles;
        private set { if (Changer(ref _visibles, value)) Dire(nameof(Compte)); }
    }

    /// <summary>« 12 interventions », ou « 3 interventions sur 12 » quand un filtre en cache.</summary>
    public string Compte => Visibles.Count == _interventions.Count
        ? Pluriel(_interventions.Count)
        : $"{Pluriel(Visibles.Count)} sur {_interventions.Count}";

    private static string Pluriel(int n) => n + (n > 1 ? " interventions" : " intervention");

    private void Filtrer()
    {
        var texte = _recherche.Trim();
        var tous = _personne is null || _personne == Tous;
        Visibles = [.. _interventions.Where(i =>
            (tous || string.Equals(i.Qui, _personne, StringComparison.OrdinalIgnoreCase))
            && (texte.Length == 0
                || i.Qui.Contains(texte, StringComparison.OrdinalIgnoreCase)
                || i.Entreprise.Contains(texte, StringComparison.OrdinalIgnoreCase)
                || i.Action.Contains(texte, StringComparison.OrdinalIgnoreCase)))];
    }

    /// <summary>Les interventions visibles, une par ligne, sous le titre du PC.</summary>
    public string TexteCopie()
        => $"Interventions sur {_titre}\n" + string.Join("\n", Visibles.Select(i =>
            $"{i.Quand.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}  {(i.Qui.Length > 0 ? i.Qui + "  " : "")}{i.Action}{(i.Duree is { } d ? "  " + d : "")}"));
}
