using System.Globalization;

namespace ElneRel.Remote;

/// <summary>Les PC du technicien, rangés par dossier, la recherche, et ce qu'on en dit à l'écran.</summary>
public sealed class AccueilVue
{
    /// <summary>Un dossier, avec son nombre de PC : l'en-tête de la liste groupée.</summary>
    public sealed record Entete(string Nom, int Nombre, bool Replie) { }

    public IReadOnlyCollection<string> Replies => _replies;

    /// <summary>
    /// Ce qu'on montre, groupé par dossier avec son nombre de PC, et les en-têtes repliés ;
    /// null quand rien n'a changé depuis l'appel d'avant, pour ne pas refaire la liste à chaque tour.
    /// Les PC sans dossier passent en dernier.
    /// Une recherche déplie tout ce qu'elle retrouve : on ne cache pas ce qu'elle a trouvé derrière un clic.
    /// </summary>
    public IReadOnlyList<object>? Ranger(IEnumerable<PcCarnet> pcs, string? recherche)
    {
        var texte = recherche?.Trim() ?? "";
        var tries = pcs
            .Where(o => texte.Length == 0
                || o.Titre.Contains(texte, StringComparison.OrdinalIgnoreCase)
                || o.Client.Contains(texte, StringComparison.OrdinalIgnoreCase)
                || o.DossierAffiche.Contains(texte, StringComparison.OrdinalIgnoreCase)
                || (o.Notes?.Contains(texte, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(o => o.Dossier is null ? 1 : 0).ThenBy(o => o.DossierAffiche, StringComparer.OrdinalIgnoreCase).ThenBy(o => o.Titre, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var signature = string.Join('|', tries.Select(o => $"{o.DossierAffiche}/{o.Titre}/{o.Client}")) + "#" + string.Join('|', _replies.Order());
        if (signature == _signature) return null;
        _signature = signature;

        var affiches = new List<object>();
        foreach (var groupe in tries.GroupBy(o => o.DossierAffiche))
        {
            var replie = _replies.Contains(groupe.Key) && texte.Length == 0;
            affiches.Add(new Entete(groupe.Key, groupe.Count(), replie));
            if (replie) continue;
            affiches.AddRange(groupe);
        }
        return affiches;
    }

    public void Basculer(string dossier)
    {
        if (!_replies.Remove(dossier)) _replies.Add(dossier);
    }

    /// <summary>Force la liste à se refaire au prochain appel.</summary>
    public void Oublier() => _signature = "";

    public static string SousTitre(IReadOnlyCollection<PcCarnet> pcs)
    {
        var desKeys = pcs.Count(o => !o.ParId);
        return desKeys == 0 ? "Les PC de vos accès, par dossier."
            : $"{pcs.Count(o => o.Connecte && !o.ParId)} en ligne sur {desKeys}, par dossier.";
    }

    public static string? VuLe(string vu, DateTime aujourdhui)
    {
        if (!DateTime.TryParse(vu, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var il))
            return null;
        return il.Date == aujourdhui.Date ? il.ToString("HH:mm") : il.ToString("dd/MM HH:mm");
    }

    public static string TexteInjoignable(DateTime depuis, Exception ex)
        => $"serveur injoignable depuis {depuis:HH:mm} ({(ex is OperationCanceledException ? "pas de réponse en 15 s" : ex.Message)}) : état des PC inconnu, nouvel essai toutes les 5 s";

    private readonly HashSet<string> _replies = new(StringComparer.OrdinalIgnoreCase);
    private string _signature = "";

    /// <summary>Un ID + code accepté par ElneRel, ou null : pour le message de la case d'entrée.</summary>
    public static (string Id, string Code)? IdEtCode(string? texte)
    {
        var chiffres = new string((texte ?? "").Where(char.IsAsciiDigit).ToArray());
        return chiffres.Length == 15 ? (chiffres[..9], chiffres[9..]) : null;
    }
}
