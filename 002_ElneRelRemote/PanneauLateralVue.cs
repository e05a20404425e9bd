using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Le panneau de l'hôte pendant une prise en main, sans la fenêtre : agrandi ou réduit (languette ou carte
/// compacte), les ouvertures passagères qui se referment seules, les messages non lus, et les lignes des
/// techniciens connectés.
/// </summary>
public sealed class PanneauLateralVue : Observable
{
    /// <summary>Le temps qu'un panneau ouvert sans le choisir reste ouvert, une fois laissé.</summary>
    public static readonly TimeSpan Passage = TimeSpan.FromSeconds(6);

    private readonly Func<DateTime> _locale;
    private readonly Func<DateTime> _utc;
    private readonly Func<int> _nonLusTotal;
    private readonly Action _toutLu;
    private readonly Action<bool> _agrandiChange;
    private readonly Action<FormatReduit> _formatChange;
    private bool _reduit;
    private bool _passager;
    private bool _dansPanneau;
    private bool _survol;
    private int _laisse;
    private int _nonLus;

    public PanneauLateralVue(FormatReduit format, Func<DateTime> locale, Func<DateTime> utc, Func<int> nonLusTotal,
        Action toutLu, Action<bool> agrandiChange, Action<FormatReduit> formatChange)
    {
        Format = format;
        _locale = locale;
        _utc = utc;
        _nonLusTotal = nonLusTotal;
        _toutLu = toutLu;
        _agrandiChange = agrandiChange;
        _formatChange = formatChange;
    }

    /// <summary>Une rangée du panneau : un technicien, son nom, ce qui le situe, et s'il voit ou contrôle.</summary>
    public sealed record Ligne(TechnicienConnecte Technicien, string Nom, string SousTitre, string Nature, bool Voir);

    public string TitreFenetre => "ElneRel - session d'assistance";
    public FormatReduit Format { get; private set; }
    public bool PanneauVisible => !_reduit;
    public bool CompactVisible => _reduit && Format == FormatReduit.Compact;
    public bool LanguetteVisible => _reduit && Format == FormatReduit.Languette;

    public string InfobulleFormat => Format == FormatReduit.Languette
        ? "Réduit en languette : cliquez pour réduire en carte"
        : "Réduit en carte : cliquez pour réduire en languette";

    public int NonLus => _nonLus;
    public string TexteNonLus => _nonLus > 9 ? "9+" : _nonLus.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>La forme réduite se montre franchement : survolée, ou avec des messages non lus.</summary>
    public bool Vive => _survol || _nonLus > 0;

    public IReadOnlyList<Ligne> Lignes { get; private set; } = [];
    public bool Plusieurs => Lignes.Count > 1;
    public string CompactNom { get; private set; } = "";
    public string CompactNature { get; private set; } = "";
    public bool CompactVoir { get; private set; }

    /// <summary>La forme d'ouverture, lue dans les préférences.</summary>
    public void Afficher(bool reduit) => Poser(reduit);

    /// <summary>Le choix de l'hôte : il est retenu.</summary>
    public void Choisir(bool reduire)
    {
        _passager = false;
        Poser(reduire);
        _agrandiChange(!reduire);
    }

    public void BasculerFormat()
    {
        Format = Format == FormatReduit.Languette ? FormatReduit.Compact : FormatReduit.Languette;
        _formatChange(Format);
        Dire(nameof(Format));
        Dire(nameof(InfobulleFormat));
        DireForme();
    }

    public void EntrerPanneau() { _dansPanneau = true; _laisse = 0; }
    public void SortirPanneau() => _dansPanneau = false;

    /// <summary>Ouvre le panneau le temps d'une action ; il se réduit de nouveau une fois laissé.</summary>
    public void OuvrirSansChoix()
    {
        if (!_reduit) return;
        _passager = true;
        _laisse = 0;
        Poser(false);
    }

    public void Survoler(bool dessus)
    {
        _survol = dessus;
        Dire(nameof(Vive));
    }

    /// <summary>Écrire, c'est renoncer à l'invisibilité : le panneau s'ouvre et reste ouvert.</summary>
    public void Ecrire()
    {
        _passager = false;
        if (_reduit) Poser(false);
    }

    /// <summary>La confirmation de fin s'affiche : elle se voit, panneau ouvert.</summary>
    public void Question() => OuvrirSansChoix();

    /// <summary>Un message pour une session déjà finie : seul le compte change.</summary>
    public void Message() => Compter();

    /// <summary>Un message arrive : lu s'il se voit, compté sinon.</summary>
    public void Nouveau(bool duTechnicien)
    {
        if (duTechnicien && !_reduit) _toutLu();
        Compter();
    }

    /// <summary>
    /// Chaque seconde : un panneau ouvert en passant se réduit de nouveau quand on l'a laissé
    /// <see cref="Passage"/>, sans rien en cours de saisie ni confirmation affichée.
    /// </summary>
    public void Seconde(bool saisie, bool confirmation)
    {
        if (!_passager || _reduit) return;
        if (saisie || confirmation || _dansPanneau) { _laisse = 0; return; }
        if (++_laisse < Passage.TotalSeconds) return;
        _passager = false;
        Poser(true);
    }

    public void Remplir(IReadOnlyList<TechnicienConnecte> liste)
    {
        Lignes = [.. liste.Select(t => new Ligne(t, TextesCommuns.NomTechnicien(t.Nom),
            string.Join(" · ", new[] { t.Entreprise, t.ParCode ? "entré avec le code" : null }.Where(s => !string.IsNullOrWhiteSpace(s))),
            t.Voir ? "Voit l'écran" : "Contrôle le PC", t.Voir))];
        CompactNom = liste.Count == 1 ? TextesCommuns.NomTechnicien(liste[0].Nom) : $"{liste.Count} techniciens";
        CompactVoir = liste.All(t => t.Voir);
        CompactNature = CompactVoir ? "voit l'écran" : "contrôle le PC";
    }

    /// <summary>Depuis quand le technicien est là : « depuis 12 min ».</summary>
    public string Duree(TechnicienConnecte t)
    {
        var d = _utc() - t.Depuis;
        return "depuis " + (d.TotalHours >= 1 ? $"{(int)d.TotalHours} h {d.Minutes:00}"
            : d.TotalMinutes >= 1 ? $"{(int)d.TotalMinutes} min" : $"{Math.Max(0, d.Seconds)} s");
    }

    public string TexteBlocage(TimeSpan blocage)
        => $"Tous les techniciens sont déconnectés et aucun ne peut entrer avant {_locale() + blocage:HH:mm}, même avec le code.";

    public static string QuestionTerminer(string? nom, int nombre)
        => nom is not null ? $"Terminer la session de {nom} ?"
            : nombre > 1 ? $"Terminer les {nombre} sessions ?" : "Terminer la session ?";

    private void Poser(bool reduit)
    {
        if (_reduit == reduit) return;
        _reduit = reduit;
        if (!reduit) _toutLu();
        DireForme();
        Compter();
    }

    private void DireForme()
    {
        Dire(nameof(PanneauVisible));
        Dire(nameof(CompactVisible));
        Dire(nameof(LanguetteVisible));
    }

    private void Compter()
    {
        var n = _nonLusTotal();
        if (n == _nonLus) return;
        _nonLus = n;
        Dire(nameof(NonLus));
        Dire(nameof(TexteNonLus));
        Dire(nameof(Vive));
    }
}
