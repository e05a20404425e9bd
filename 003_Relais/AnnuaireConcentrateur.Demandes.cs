using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// L'annuaire des postes du concentrateur : pour chaque fiche vue, le poste qui
/// l'heberge (identifiant, machine, premiere et derniere fois vu), son nom, son
/// dossier, son entreprise et les demandes a traiter.
/// </summary>
public sealed partial class AnnuaireConcentrateur
{
    /// <summary>
    /// Delai de retrait d'un poste oublie (30 jours).
    /// </summary>
    internal static readonly TimeSpan RetraitOublie = TimeSpan.FromDays(30);

    /// <summary>
    /// Temps sans seance pour qu'un poste soit marque absent : plus court que le
    /// retrait.
    /// </summary>
    private static readonly TimeSpan Seance = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Temps sans contact d'une liaison ouverte avant que la vue la marque (1&#160;min),
    /// plus court que la <see cref="Seance"/>.
    /// </summary>
    private static readonly TimeSpan LiaisonLongue = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Date du partage par entreprises (12h UTC 2 nov. 2026).
    /// </summary>
    public static readonly DateTime AvantEntreprises = new(2026, 11, 2, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Intervalle de prise en compte d'une activite (30&#160;s).
    /// </summary>
    public static readonly TimeSpan ActiviteNotee = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Age maximal d'une assistance consideree comme recente (30&#160;min).
    /// </summary>
    public static readonly TimeSpan AssistanceRecente = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Duree du souvenir d'un id (24 h).
    /// </summary>
    public static readonly TimeSpan ParIdRecent = TimeSpan.FromHours(24);

    /// <summary>
    /// Postes qui attendent un choix, a la portee de qui, avec les demandes de liaison
    /// externes en attente. Liste triee par date de demande, sinon par premiere vue.
    /// </summary>
    public List<PcEnAttente> ListeEnAttente(Comptes.Identite qui)
    {
        lock (_verrou)
        {
            var propres = _vus
                .Where(v => qui.Super ? v.Value.ARanger || v.Value.Demande is not null : Meme(v.Value.Demande?.Entreprise, qui.Entreprise))
                .Select(v => VueEnAttente(v.Key, v.Value));
            var externes = _vus
                .Where(v => (qui.Admin || qui.Super) && Meme(v.Value.Entreprise, qui.Entreprise))
                .SelectMany(v => (v.Value.Externes ?? []).Where(e => !e.Acceptee && !e.Connexion)
                    .Select(e => VueEnAttente(v.Key, v.Value) with { Demande = e, ARanger = false, Externe = true }));
            return propres.Concat(externes).OrderBy(p => p.Demande?.Date ?? p.Premier).ToList();
        }
    }

    private PcEnAttente VueEnAttente(string fiche, Vu v) =>
        new(fiche, v.Id, v.Machine, v.Premier, v.Dernier,
            _cle.TryGetValue(fiche, out var cle) && _reserve.Nombre(cle) > 0, v.Demande, v.ARanger, false, v.Nom);

    /// <summary>
    /// La demande a traiter que voit qui, ou null s'il n'y en a pas ou si elle
    /// n'est pas a sa portee : toute demande pour un super, celles de son
    /// entreprise pour un admin.
    /// </summary>
    private DemandePc DemandeDecidable(string fiche, Comptes.Identite qui) =>
        _vus.TryGetValue(fiche, out var v) && v.Demande is { } d && (qui.Super || qui.Admin && Meme(d.Entreprise, qui.Entreprise)) ? d : null;

    private DemandePc ExterneDecidable(string fiche, string par, Comptes.Identite qui) =>
        _vus.TryGetValue(fiche, out var v) && (qui.Admin || qui.Super) && Meme(v.Entreprise, qui.Entreprise)
            ? v.Externes?.FirstOrDefault(e => Meme(e.Par, par) && !e.Acceptee && !e.Connexion) : null;

    /// <summary>
    /// Si la demande a traiter existe et est a la portee de qui.
    /// </summary>
    public bool ADemande(string fiche, Comptes.Identite qui, string par = null)
    {
        lock (_verrou)
        {
            return par == null ? DemandeDecidable(fiche, qui) is not null : ExterneDecidable(fiche, par, qui) is not null;
        }
    }

    /// <summary>
    /// Accepte la demande : la fiche prend l'entreprise (et le dossier s'il est
    /// donne) et la demande est retiree. Sinon message d'echec, sans action.
    /// </summary>
    public (string erreur, DemandePc demande) AccepterDemande(string fiche, Comptes.Identite qui, string dossier)
    {
        lock (_verrou)
        {
            DemandePc d = DemandeDecidable(fiche, qui);
            if (d is null) return ("pas de demande pour " + fiche, null);
            _vus[fiche] = _vus[fiche] with
            {
                Entreprise = d.Entreprise,
                Dossier = string.IsNullOrWhiteSpace(dossier) ? null : dossier.Trim(),
                ARanger = false,
                Ponctuel = false,
                Retenu = true,
                Demande = null
            };
            Enregistrer();
            return (null, d);
        }
    }

    /// <summary>
    /// Refuse la demande : elle est retiree. Sinon message d'echec, sans action.
    /// </summary>
    public (string erreur, DemandePc demande) RefuserDemande(string fiche, Comptes.Identite qui)
    {
        lock (_verrou)
        {
            DemandePc d = DemandeDecidable(fiche, qui);
            if (d is null) return ("pas de demande pour " + fiche, null);
            _vus[fiche] = _vus[fiche] with { Demande = null };
            Enregistrer();
            return (null, d);
        }
    }

    /// <summary>
    /// Accepte ou refuse la demande de liaison d'un poste d'un tiers : retiree dans
    /// tous les cas. (erreur, demande, entreprise du poste).
    /// </summary>
    public (string erreur, DemandePc demande, string entreprise) DeciderExterne(string fiche, string par, Comptes.Identite qui)
    {
        lock (_verrou)
        {
            DemandePc d = ExterneDecidable(fiche, par, qui);
            if (d is null) return ("pas de demande de " + par + " pour " + fiche, null, null);
            Vu v = _vus[fiche];
            _vus[fiche] = v with { Externes = Reste(v.Externes.Where(e => e != d)) };
            Enregistrer();
            return (null, d, v.Entreprise);
        }
    }

    private static IReadOnlyList<DemandePc> Reste(IEnumerable<DemandePc> externes)
    {
        List<DemandePc> l = externes.ToList();
        return l is { Count: > 0 } ? l : null;
    }

    /// <summary>
    /// Avis a envoyer : les demandes pas encore avisees, et pour chaque poste
    /// rattache a une entreprise, les comptes actifs de celle-ci qui ont un courriel.
    /// </summary>
    public List<DemandeAAviser> DemandesAAviser(Comptes comptes)
    {
        var tous = comptes.Lire().Values.Where(c => c.Actif && c.Agent == null && c.Invitation == null && Comptes.Email(c.Login) != null).ToList();
        lock (_verrou)
        {
            var aux_admins = _vus.Where(v => v.Value.Demande is { Avise: false })
                .Select(v => new DemandeAAviser(v.Key, v.Value.Nom ?? v.Value.Machine ?? v.Key, v.Value.Demande, tous.Where(c => c.Super || c.Admin && Meme(c.Entreprise, v.Value.Demande.Entreprise)).Select(c => c.Login).ToList(), v.Value.Entreprise));
            var aux_comptes = _vus.Where(v => v.Value.Entreprise is not null)
                .SelectMany(v => (v.Value.Externes ?? []).Where(e => !e.Avise).Select(e => new DemandeAAviser(v.Key, v.Value.Nom ?? v.Value.Machine ?? v.Key, e, tous.Where(c => Meme(c.Entreprise, v.Value.Entreprise)).Select(c => c.Login).ToList(), v.Value.Entreprise)));
            var avis = new List<DemandeAAviser>();
            avis.AddRange(aux_admins);
            avis.AddRange(aux_comptes);
            return avis;
        }
    }

    public static string TypeAvis(DemandePc e) => e.Connexion || e.Acceptee ? "externe" : "demande";

    /// <summary>
    /// Marque comme avisees les demandes des lignes, de la forme fiche ou
    /// fiche, tabulation, demandeur.
    /// </summary>
    public void MarquerAvisees(IEnumerable<string> lignes)
    {
        lock (_verrou)
        {
            foreach (string texte in lignes)
            {
                string[] morceaux = texte.Split('\t');
                var (par, fiche) = morceaux.Length == 2 ? (morceaux[1], morceaux[0]) : (null, texte);
                if (!_vus.TryGetValue(fiche, out Vu v)) continue;
                if (par is null)
                    if (v.Demande is { Avise: false } d) { _vus[fiche] = v with { Demande = d with { Avise = true } }; continue; }
                if (par is not null)
                    if (v.Externes is { } avises) _vus[fiche] = v with { Externes = Reste(avises.Where(e => e.Avise || !Meme(e.Par, par) || !e.Acceptee && !e.Connexion).Select(e => Meme(e.Par, par) && !e.Avise ? e with { Avise = true } : e)) };
            }
            Enregistrer();
        }
    }

    internal static string Nettoyer(string t) => string.IsNullOrWhiteSpace(t) ? null : t.Trim();

    private sealed partial record Vu(DateTime Premier, DateTime Dernier, string Nom = null, string Dossier = null, string Notes = null, string Entreprise = null, string Id = null, string Machine = null,
        bool Ponctuel = false, string Cle = null, bool ARanger = false, DemandePc Demande = null, bool Retenu = false, IReadOnlyList<DemandePc> Externes = null,
        string Accord = null, DateTime? Occupe = null, string AccordAdmin = null, DateTime? Libere = null, string AncienId = null, DateTime? IdChange = null, bool Detachee = false,
        bool CleUtilisateur = false, bool TransfertFait = false);
}
