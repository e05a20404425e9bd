using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ElneRel.Remote;

// Qui a accès à un PC de l'entreprise : ses comptes et les dernières séances sur ce PC. Cette vue
// tient le classement et la mise en forme, sans réseau propre : la lecture passe par la requête qu'elle reçoit.
public sealed class AccesVue : Observable
{
    readonly string _titrePc;
    readonly Func<CancellationToken, Task<string>> _charger;

    public AccesVue(string titrePc, Func<CancellationToken, Task<string>> charger)
    {
        _titrePc = titrePc;
        _charger = charger;
        _sousTitre = ""; _etat = "";
        _comptes = []; _seances = [];
    }

    public string TitreFenetre => "Qui a accès à " + _titrePc + " - ElneRel Remote";
    public string Titre => "Qui a accès à " + _titrePc;

    string _sousTitre;
    public string SousTitre { get => _sousTitre; private set => Changer(ref _sousTitre, value); }

    IReadOnlyList<Compte> _comptes;
    public IReadOnlyList<Compte> Comptes { get => _comptes; private set => Changer(ref _comptes, value); }

    IReadOnlyList<Seance> _seances;
    public IReadOnlyList<Seance> Seances { get => _seances; private set => Changer(ref _seances, value); }

    string _etat;
    // Vide quand la liste est là ; sinon un mot court sous le titre (indisponible).
    public string Etat { get => _etat; private set => Changer(ref _etat, value); }

    bool _charge;
    // Vrai une fois la liste posée : le panneau n'affiche sa liste vide qu'alors, jamais avant.
    public bool Charge { get => _charge; private set => Changer(ref _charge, value); }

    public async Task ChargerAsync(CancellationToken jeton = default)
    {
        try
        {
            var lu = JsonSerializer.Deserialize<AccesLu>(await _charger(jeton), Options);
            if (lu is not null) Poser(lu);
            Etat = "";
        }
        catch (Exception ex) { Etat = "Indisponible : " + ex.Message; }
    }

    internal void Poser(AccesLu a)
    {
        var comptes = a.Comptes ?? [];
        SousTitre = $"Entreprise {a.Entreprise}{(a.Dossier is not null ? " · dossier " + a.Dossier : "")} · PC {a.Machine ?? a.Fiche}";
        Comptes = [.. comptes
            .OrderByDescending(c => c.Controler)
            .ThenBy(c => c.Nom, StringComparer.OrdinalIgnoreCase)
            .Select(c => new Compte(c.Nom, c.Login, c.Avatar, Raison(c), c.Controler))];
        Seances = [.. (a.Seances ?? [])
            .Select(s =>
            {
                var c = comptes.FirstOrDefault(x => x.Nom == s.Technicien);
                return new Seance(s.Quand.ToLocalTime().ToString("ddd dd/MM HH:mm", CultureInfo.GetCultureInfo("fr-FR")), s.Technicien,
                    s.ParCode, Duree(s.Duree), c?.Login, c?.Avatar);
            })];

        Charge = true;
    }

    // Le motif de l'accès du compte sur ce PC, en mots simples : admin, un accès, plusieurs.
    public static string Raison(CompteLu c) => c.Raison switch
    {
        "admin" => "administrateur de l'entreprise",
        "avant" => "compte d'avant les accès : tous les PC de l'entreprise",
        _ => string.Join(", ", (c.Acces ?? []).Select(x =>
            x.Pc is not null ? "ce PC" : x.Dossier is not null ? "dossier " + x.Dossier : "toute l'entreprise")),
    };

    public static string Duree(int? secondes) =>
        secondes is not { } s ? "" :
        s < 3600 ? (s < 60 ? $"{s} s" : $"{s / 60} min") : $"{s / 3600} h {(s % 3600) / 60:00}";

    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    // --- Ce que le relais répond, et ce que la vue en fait. ---

    public sealed record Compte(string Nom, string Login, string? Avatar, string Raison, bool Controler)
    {
        public string Entete => Nom + "  ·  " + Login;
        public string Badge => Controler ? "Contrôler" : "Voir seulement";
    }

    public sealed record Seance(string Quand, string Technicien, bool ParCode, string Duree,
        string? Login, string? Avatar)
    {
        public string Suffixe => ParCode ? "  · par ID et code" : "";
    }

    public sealed record AccesLu(string? Fiche, string? Entreprise, string? Dossier, string? Machine,
        List<CompteLu> Comptes, List<SeanceLu> Seances);
    public sealed record CompteLu(string Login, string Nom, bool Controler, string Raison,
        List<PorteeLu> Acces, string? Avatar = null);
    public sealed record PorteeLu(string? Dossier = null, string? Pc = null);
    public sealed record SeanceLu(string Technicien, DateTime Quand, int? Duree, bool ParCode = false);
}
