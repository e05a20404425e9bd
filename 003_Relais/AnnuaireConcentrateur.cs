/*
 * Keeps the hub's directory of PC records: it loads them once at construction, updates them when a
 * PC announces itself (Presenter), reports its state (NoterEtat) or has its setting changed by an
 * administrator (ReglerAccord), and saves them through Enregistrer. Each network handler reads one
 * line within 15 seconds, parses it while _verrou is held with CleDe as the key lookup, acts on
 * it, and replies OK or REFUS. Events go to the tracer and to historique.log under a separate
 * lock. Short-lived memories (activity, assistances, access by ID, seen admin withdrawals) are
 * aged out by Nettoyer.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace ElneRel.Relais;

/// <summary>
/// L'annuaire du concentrateur : les PC qui s'annoncent, leurs clés, leurs réglages d'accord et l'historique des événements.
/// Un PC qui s'annonce est retrouvé par son ID (ou son nom s'il n'en a pas). Un PC signé doit présenter la clé connue pour cet
/// ID. Un PC nouveau sans code d'inscription reste à ranger tant qu'il n'est pas accepté.
/// </summary>
public sealed partial class AnnuaireConcentrateur
{
    ReserveSessions _reserve;
    string _fichier;
    Action<string> _tracer;
    /// <summary>
    /// Keyed by PC ID with ordinal comparison: the last admin-withdrawal date reported and the time
    /// it was received; the first item tells a new withdrawal from a repeat, the second lets
    /// Nettoyer forget the entry.
    /// </summary>
    readonly Dictionary<string, (DateTime, DateTime)> _retraitsVus;
    /// <summary>
    /// Maps each record key accepted by Presenter to "pc:" followed by that key; keys compare
    /// case-insensitively.
    /// </summary>
    readonly Dictionary<string, string> _cle;
    /// <summary>
    /// Records keyed by PC name, or by name~ID; read and written only while _verrou is held.
    /// </summary>
    readonly Dictionary<string, Vu> _vus;
    /// <summary>
    /// Guards _vus, _cle and the parsing calls that receive CleDe; NoterEtat and ReglerAccord call
    /// Historiser while holding it, so it is taken before _verrouHistorique.
    /// </summary>
    readonly Lock _verrou;
    /// <summary>
    /// Guards _activite and the appends to historique.log.
    /// </summary>
    readonly Lock _verrouHistorique;
    readonly Dictionary<string, DateTime> _activite;
    /// <summary>
    /// Compared with the current time in Presenter to force a save at least every five minutes of
    /// announces; starting at MinValue makes the first check pass.
    /// </summary>
    DateTime _ecrit;
    /// <summary>
    /// Once this many records are waiting to be placed, Presenter refuses new PCs that have no
    /// registration code and are not one-off.
    /// </summary>
    public const int ARangerMax = 2000;
    public const int SeancesMax = 50;
    public const long OctetsAssistanceReussie = 262144L;
    readonly ConcurrentDictionary<(string login, string fiche), (string id, string nom, DateTime fin)> _recentsCode;
    readonly ConcurrentDictionary<string, DateTime> _assistances;
    public const string DossierParId = "Assistance par ID";
    readonly ConcurrentDictionary<string, DateTime> _parId;
    public const int MessageDemandeMax = 300;

    public AnnuaireConcentrateur(ReserveSessions reserve, string fichier, Action<string> tracer)
    {
        _reserve = reserve;
        _fichier = fichier;
        _tracer = tracer;
        _retraitsVus = new(StringComparer.Ordinal);
        // The wrong-code counter lives in codes-faux.json, in the same directory as the directory
        // file.
        CodesFaux = new CodeFaux.Compteur(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_fichier))!, "codes-faux.json"));
        Alertes = new AlertePc.Retenue();
        _cle = new(StringComparer.OrdinalIgnoreCase);
        // Charger throws when the file is unreadable, so construction fails rather than starting
        // with an empty directory.
        _vus = Charger(_fichier);
        _verrou = new Lock();
        _verrouHistorique = new Lock();
        _activite = new(StringComparer.OrdinalIgnoreCase);
        _ecrit = DateTime.MinValue;
        // By default a company's display name is its code unchanged.
        NomEntreprise = code => code;
        Limitees = new();
        _recentsCode = new();
        _assistances = new(StringComparer.OrdinalIgnoreCase);
        _parId = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both settings are stored as text and parsed on every call; ReglageAccord.Recent chooses
    /// between the PC's own setting and the administrator's.
    /// </summary>
    static ReglageAccord AccordDe(Vu v) => ReglageAccord.Recent(ReglageAccord.Lire(v.Accord), ReglageAccord.Lire(v.AccordAdmin));
    /// <summary>Fin du refus de connexion encore à venir, sinon null.</summary>
    static DateTime? OccupeDe(Vu v) => v.Occupe is { } debut && debut > DateTime.UtcNow ? debut : null;

    /// <summary>Oublie l'activité, les assistances, les accès par ID et les retraits trop anciens.</summary>
    public void Nettoyer(DateTime? quand = null)
    {
        // An explicit instant can be given; otherwise pruning is measured against the current UTC
        // time.
        DateTime maintenant = quand ?? DateTime.UtcNow;
        using (_verrouHistorique.EnterScope())
            foreach (string f in _activite.Where(a => maintenant - a.Value > Seance).Select(a => a.Key).ToList())
                _activite.Remove(f);
        // Enumerating a ConcurrentDictionary tolerates concurrent writes; removing by key and
        // value deletes the entry only if its time is still the one that was read, so an entry
        // refreshed meanwhile survives.
        foreach (var (id, vu) in _assistances)
            if (maintenant - vu > AssistanceRecente)
                _assistances.TryRemove(new KeyValuePair<string, DateTime>(id, vu));
        foreach (var (id, vu) in _parId)
            if (maintenant - vu > ParIdRecent)
                _parId.TryRemove(new KeyValuePair<string, DateTime>(id, vu));
        // The withdrawals dictionary is locked on itself, and its keys are snapshotted before
        // removal.
        lock (_retraitsVus)
            foreach (string s in _retraitsVus.Where(r => maintenant - r.Value.Item2 > RetraitOublie).Select(r => r.Key).ToList())
                _retraitsVus.Remove(s);
    }

    /// <summary>Tailles des mémoires : activité, assistances, accès par ID, retraits vus.</summary>
    internal (int, int, int, int) Memoires()
    {
        int activite, retraits;
        // Each plain Dictionary is counted under its own lock; the two concurrent dictionaries are
        // counted without one.
        using (_verrouHistorique.EnterScope())
            activite = _activite.Count;
        lock (_retraitsVus)
            retraits = _retraitsVus.Count;
        return (activite, _assistances.Count, _parId.Count, retraits);
    }

    /// <summary>Note l'état envoyé par un PC (accord, refus, déblocage, retrait de l'accès administrateur) ; faux si la ligne est refusée.</summary>
    public bool NoterEtat(string ligne)
    {
        EtatPc.Etat? etat;
        using (_verrou.EnterScope())
        {
            // A null result (a line that does not parse or check) returns false before any record
            // is changed.
            etat = EtatPc.Lire(ligne, CleDe, DateTime.UtcNow);
            if (etat is null) return false;
            // Every record carrying the state's ID is updated, and the matches are copied before
            // the entries are reassigned.
            foreach (var (id, v) in _vus.Where(v => v.Value.Id == etat.Id).ToList())
            {
                // The unblocking is logged only when its time is later than the stored one: stored
                // 10:00 and received 10:00 logs nothing, received 10:05 logs once.
                if (etat.Libere is { } libere && libere > (v.Libere ?? DateTime.MinValue))
                    Historiser($"PC {v.Nom ?? v.Machine ?? id} (ID {etat.Id}) : la personne a debloque l'assistance", EntrepriseDe(v));
                // Occupe takes Refus even when it is null, so a state without a refusal clears an
                // earlier one; Libere keeps its old value when the state omits it.
                _vus[id] = v with { Accord = etat.Accord.Ecrire(), Occupe = etat.Refus, Libere = etat.Libere ?? v.Libere };
            }
            // The directory is saved once after the loop, even when no record matched the ID.
            Enregistrer();
        }
        // The refusal is logged after _verrou is released, and only when the state carries one.
        if (etat.Refus is { } refus)
            Historiser($"PC ID {etat.Id} : la personne refuse les connexions jusqu'a {refus.ToLocalTime():HH:mm} (pas maintenant)", "valtavio");
        bool retire;
        lock (_retraitsVus)
        {
            // True only when a withdrawal date is present and differs from the last one seen for
            // this ID: date T first time gives true, T again gives false, a new T2 gives true;
            // once Nettoyer forgets the ID, T counts as new again.
            retire = etat.AdminRetire is { } quand && (!_retraitsVus.TryGetValue(etat.Id, out var vu) || quand != vu.Item1);
            if (etat.AdminRetire is { } date)
                _retraitsVus[etat.Id] = (date, DateTime.UtcNow);
        }
        // The closing is logged only if at least one admin tool was actually withdrawn for this
        // PC.
        if (retire && Comptes is { } comptes && comptes.RetirerAdminPc(etat.Id, comptes.Maintenant()) > 0)
            Historiser("PC ID " + etat.Id + " : la personne a retire l'acces, les outils d'administration donnes en session sans code sont fermes", "valtavio");
        return true;
    }

    public CodeFaux.Compteur CodesFaux { get; }

    /// <summary>Reçoit un code faux signalé par un PC et le compte ; répond OK ou REFUS.</summary>
    public async Task RepondreCodeFauxAsync(Stream flux, CancellationToken jeton)
    {
        // The 15-second limit covers both reading the line and writing the reply.
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(TimeSpan.FromSeconds(15));
        string? ligne = await SessionLimitee.LireLigneAsync(flux, delai.Token);
        (string, string, string)? faux;
        using (_verrou.EnterScope())
            faux = CodeFaux.Lire(ligne, CleDe, DateTime.UtcNow);
        // The full-counter check runs on every request, whether or not the line parses.
        if (CodesFaux.Plein)
            Telegram.Soupcon("codes-faux-plein", "compte des codes faux plein (inondation ?) : plus rien n'est compte aujourd'hui", false);
        if (faux is { } lu)
        {
            var (pc, technicien, code) = lu;
            // Testing for exactly 10 raises the warning once, on the tenth wrong code of the day
            // for this technician and PC, not on the later ones.
            if (CodesFaux.Noter(technicien, pc, code) == 10)
            {
                string message = $"10 codes faux aujourd'hui de {technicien} sur le PC d'ID {AssistancePonctuelle.Lisible(pc)} : plus d'assistance par code pour ce technicien sur ce PC avant demain";
                Historiser(message, "valtavio");
                Telegram.Soupcon("codes-faux:" + technicien + ":" + pc, message, false);
            }
        }
        // The reply reflects whether the line was read and checked, not whether it was counted.
        await flux.WriteAsync(Encoding.ASCII.GetBytes(faux.HasValue ? "OK\n" : "REFUS\n"), delai.Token);
        await flux.FlushAsync(delai.Token);
    }

    public AlertePc.Retenue Alertes { get; }

    /// <summary>Reçoit une alerte d'un PC, l'historise et la signale si elle passe la retenue ; répond OK ou REFUS.</summary>
    public async Task RepondreAlerteAsync(Stream flux, CancellationToken jeton)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(TimeSpan.FromSeconds(15));
        string? ligne = await SessionLimitee.LireLigneAsync(flux, delai.Token);
        (string, string, string)? alerte;
        string nom;
        string entreprise = "valtavio";
        using (_verrou.EnterScope())
        {
            alerte = AlertePc.Lire(ligne, CleDe, DateTime.UtcNow);
            // The alert is attached to the first record with that ID; its name falls back from Nom
            // to Machine to "?", and its company to the default.
            Vu? vu = alerte is { } a ? _vus.Values.FirstOrDefault(v => v.Id == a.Item1) : null;
            nom = vu is null ? "?" : vu.Nom ?? vu.Machine ?? "?";
            if (vu is not null)
                entreprise = EntrepriseDe(vu);
        }
        if (alerte is { } lue)
        {
            var (pc, genre, detail) = lue;
            // Only alerts that Alertes.Passer lets through are logged and notified, under a
            // notification key built from the alert kind.
            if (Alertes.Passer(pc, genre))
            {
                string message = genre == "interface"
                    ? $"interface de la personne impossible a lancer sur le PC {DemandeTelegram.Nom(nom, true)} (ID {AssistancePonctuelle.Lisible(pc)}) : {detail}"
                    : $"PC {DemandeTelegram.Nom(nom, true)} (ID {AssistancePonctuelle.Lisible(pc)}) : {detail}";
                Historiser(message, entreprise);
                Telegram.Avertir("⚠\uFE0F " + message, "pc-" + genre);
            }
        }
        await flux.WriteAsync(Encoding.ASCII.GetBytes(alerte.HasValue ? "OK\n" : "REFUS\n"), delai.Token);
        await flux.FlushAsync(delai.Token);
    }

    /// <summary>Reçoit l'état d'un PC (voir NoterEtat) ; répond OK ou REFUS.</summary>
    public async Task RepondreEtatAsync(Stream flux, CancellationToken jeton)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        delai.CancelAfter(TimeSpan.FromSeconds(15));
        string? ligne = await SessionLimitee.LireLigneAsync(flux, delai.Token);
        // A missing line answers REFUS without taking _verrou.
        bool note = ligne is not null && NoterEtat(ligne);
        await flux.WriteAsync(Encoding.ASCII.GetBytes(note ? "OK\n" : "REFUS\n"), delai.Token);
        await flux.FlushAsync(delai.Token);
    }

    public string? ReglerAccord(string? fiche, string? reglage, Comptes.Identite? qui)
    {
        // Accepts "active:seconds" or "active:seconds:r|a"; the current Unix time is inserted as
        // the third field before parsing, so "1:30:r" becomes "1:30:<now>:r".
        string[] d = reglage?.Split(':') ?? Array.Empty<string>();
        ReglageAccord? reglage2;
        if (d.Length is not (2 or 3) || d.Length == 3 && d[2] is not ("r" or "a") ||
            (reglage2 = ReglageAccord.Lire($"{d[0]}:{d[1]}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}" + (d.Length == 3 ? ":" + d[2] : ""))) is null)
            return "reglage attendu : actif (0 ou 1), secondes (0 a 60), et r pour refuser sans reponse, par exemple 1:5 ou 1:30:r";
        using (_verrou.EnterScope())
        {
            // An absent record and one the identity may not see get the same answer, so the reply
            // does not reveal which records exist.
            if (fiche is null || !_vus.TryGetValue(fiche, out var trouve) || !Visible(fiche, trouve, qui)) return $"client inconnu : {fiche}";
            if (!Comptes.Range(qui, EntrepriseDe(trouve))) return "regler l'avertissement des PC : reserve aux administrateurs de l'entreprise";
            // While a session runs on this PC, a weaker setting is refused; when Stats is null, no
            // such check is made.
            if (Stats?.EnCoursSur(fiche) == true && reglage2.PlusFaibleQue(AccordDe(trouve)))
                return "réglage plus faible refusé pendant une intervention : un technicien est connecté à ce PC";
            // Only the administrator's setting is replaced; the PC's own setting remains, and
            // AccordDe weighs the two.
            _vus[fiche] = trouve with { AccordAdmin = reglage2.Ecrire() };
            Enregistrer();
            Historiser($"{qui?.Nom ?? "console"} : avertissement avant connexion de {trouve.Nom ?? trouve.Machine ?? fiche} : {(reglage2.Actif ? $"{reglage2.Secondes} s" : "desactive")}{(reglage2.RefuserSansReponse ? ", refus sans reponse" : "")}", EntrepriseDe(trouve));
        }
        return null;
    }

    /// <summary>Entreprise de la fiche (valtavio pour les fiches sans entreprise).</summary>
    static string EntrepriseDe(Vu v) => v.Entreprise ?? "valtavio";

    /// <summary>Vrai si l'identité voit cette fiche : ni ponctuelle ni à ranger, avec une entreprise, et permise par les comptes
    /// sous son nom ou sous celui de sa machine.</summary>
    static bool Visible(string pc, Vu v, Comptes.Identite? qui)
    {
        // One-off and waiting records are never visible, nor records without a company; permission
        // is checked under the record key, then under the machine name.
        if (v.Ponctuel || v.ARanger) return false;
        return v.Entreprise is { } e && (Comptes.Peut(qui, e, pc, v.Dossier) || (v.Machine is { } m && Comptes.Peut(qui, e, m, v.Dossier)));
    }

    /// <summary>Fichier lisible des événements, à côté de l'annuaire.</summary>
    string FichierHistorique => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_fichier))!, "historique.log");

    /// <summary>
    /// Passe un événement au traceur du service et l'écrit dans historique.log avec son entreprise (valtavio par défaut).
    /// </summary>
    public void Historiser(string evenement, string entreprise = "valtavio")
    {
        _tracer(evenement);
        // The timestamp is UTC in invariant format. I/O, database and invalid-operation failures
        // are only traced, so the event still reaches the tracer; any other exception propagates.
        using (_verrouHistorique.EnterScope()) try { Stockage.Courant.AjouterLigne(FichierHistorique, $"{DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC  [{entreprise}]  {evenement}"); } catch (Exception e) when (e is IOException or DbUpdateException or InvalidOperationException) { _tracer($"historique non enregistre : {e.Message}"); }
    }

    static Dictionary<string, Vu> Charger(string fichier)
    {
        try
        {
            // Les fiches sans entreprise d'avant la partition suivent valtavio, les plus récentes sont à ranger.
            Dictionary<string, Vu> carnet = Stockage.Courant.LireDictionnaire<Vu>("annuaire", fichier);
            // Records that have a company, are one-off or are waiting stay as they are; the rest
            // get the default company if first seen before AvantEntreprises, otherwise they are
            // marked waiting.
            foreach (var (id, v) in carnet.Where(v => v.Value.Entreprise is null && !v.Value.Ponctuel && !v.Value.ARanger).ToList())
                carnet[id] = v.Premier < AvantEntreprises ? v with { Entreprise = "valtavio" } : v with { ARanger = true };
            return carnet;
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException)
        {
            // Un fichier illisible n'efface pas le carnet : le serveur s'arrête, le fichier reste à réparer.
            Telegram.AvertirCritique($"carnet des PC illisible ({e.Message}) : serveur arrete, fichier garde, a reparer a la main");
            // Wrapping the error in InvalidOperationException makes the constructor, and so
            // startup, fail.
            throw new InvalidOperationException($"carnet des PC illisible : {e.Message} (le serveur ne demarre pas sans son carnet)", e);
        }
    }

    /// <summary>
    /// Accueille un PC qui s'annonce : le retrouve par son ID (ou son nom), vérifie sa clé, le crée s'il est nouveau
    /// ou le range dans l'entreprise de son code d'inscription.
    /// </summary>
    public Presentation Presenter(Tunnel.Annonce annonce, Inscriptions.Inscription? inscription, Func<bool> nouveauPermis)
    {
        string site = annonce.Site;
        string? id = annonce.Id;
        DateTime maintenant = DateTime.UtcNow;
        using (_verrou.EnterScope())
        {
            // With no match, FirstOrDefault returns a default pair whose Key is null, so fiche
            // stays null and the PC is treated as new.
            string? fiche = id is null ? null : _vus.FirstOrDefault(v => v.Value.Id == id).Key;
            if (annonce.Signee)
            {
                // A signed announce must match the key stored for that ID; an ID whose record has
                // no key cannot be claimed by signing.
                if (fiche is not null && _vus[fiche].Cle is { } cle && cle != annonce.Cle)
                    return new Presentation(null, "une autre cle a deja cet ID", false, $"un PC « {DemandeTelegram.Nom(site, true)} » s'est annonce avec l'ID {id} de la fiche {DemandeTelegram.Nom(fiche, true)}, mais pas avec sa cle : refuse", null);
                if (fiche is not null && _vus[fiche].Cle is null)
                    return new Presentation(null, "cet ID n'a pas de cle connue : inscription manuelle par le portail", false, $"un PC « {DemandeTelegram.Nom(site, true)} » s'est annonce signe avec l'ID {id} de la fiche {DemandeTelegram.Nom(fiche, true)}, qui n'a pas de cle : refuse", null);
            }
            else
            {
                if (fiche is not null && _vus[fiche].Cle is not null)
                    return new Presentation(null, "ce PC s'annonce signe : la cle partagee n'est plus admise pour lui", false, $"annonce par la cle partagee pour {DemandeTelegram.Nom(fiche, true)} (ID {id}), qui s'annonce signe : refusee (cle partagee extraite d'un executable ?)", null);
                // Without an ID, the PC is found by name, unless that name belongs to a record
                // that has an ID.
                if (id is null && _vus.TryGetValue(site, out var homonyme))
                {
                    if (homonyme.Id is not null)
                        return new Presentation(null, "ce nom est celui d'un PC qui a un ID", false, $"annonce sans ID sous le nom {DemandeTelegram.Nom(site, true)}, qui appartient au PC d'ID {homonyme.Id} : refusee", null);
                    fiche = site;
                }
            }

            bool inscrit = false;
            string? note = null;
            Vu vu;
            if (fiche is null)
            {
                // The waiting-record limit applies only to PCs without a code that are not
                // one-off; one-off PCs and registered PCs bypass it.
                if (inscription is null && !annonce.Ponctuel && _vus.Values.Count(v => v.ARanger) >= ARangerMax)
                    return new Presentation(null, "trop de PC a ranger sur ce serveur", false, $"{ARangerMax} PC a ranger : les PC nouveaux sans code d'inscription sont refuses (le carnet est-il inonde ?)", null);
                // nouveauPermis is consulted only for records about to be created, after the
                // waiting-record limit.
                if (!nouveauPermis())
                    return new Presentation(null, "trop de PC nouveaux depuis cette adresse", false, null, null);
                // The name is the key unless the PC has an ID and the name is already taken: site
                // POSTE1 taken with ID 123 gives POSTE1~123.
                fiche = id is null || !_vus.ContainsKey(site) ? site : site + "~" + id;
                if (inscription is null && !annonce.Ponctuel)
                {
                    if (SansMigrationProbable(id, site, _vus.Values.Select(v => (v.Id, v.ARanger, v.Machine))) is { } ancien)
                        Telegram.Avertir($"⚠\uFE0F cle du service sans migration probable : {DemandeTelegram.Nom(site, true)}, nouvel ID {AssistancePonctuelle.Lisible(id)} hors carnet, le carnet a ce PC sous l'ID {AssistancePonctuelle.Lisible(ancien)}. Transfert automatique a l'ouverture de l'interface de la personne ; sinon ranger le nouvel ID (Ordinateurs en attente)", "cle-sans-migration");
                    else
                        Telegram.Avertir($"nouveau PC en attente : {DemandeTelegram.Nom(site, true)} (ID {(id is null ? "-" : AssistancePonctuelle.Lisible(id))}), dans aucun carnet tant qu'il n'est pas accepte (console d'administration web, Ordinateurs en attente)", "nouveau-pc");
                }
                // New record: first and last seen are now, company and folder come from the code,
                // and it waits to be placed when there is no code and it is not one-off.
                vu = new Vu(maintenant, maintenant, null, inscription?.Dossier, null, inscription?.Entreprise, id, site, annonce.Ponctuel, annonce.Cle,
                    inscription is null && !annonce.Ponctuel, null, false, null, null, null, null, null, null, null, false, false, false);
                inscrit = inscription is not null;
            }
            else
            {
                vu = _vus[fiche] with { Dernier = maintenant };
                // A code moves the record when it is waiting, has no company, or belongs to
                // another company (compared case-insensitively).
                bool deplace = inscription is not null && (vu.ARanger || vu.Entreprise is null || !inscription.Entreprise.Equals(vu.Entreprise, StringComparison.OrdinalIgnoreCase));
                if (annonce.Signee)
                {
                    // A record already placed in a company, or marked retained, cannot turn
                    // one-off by announcing itself as one-off.
                    bool retenu = vu.Retenu || vu.Entreprise is not null && !vu.ARanger && !vu.Ponctuel;
                    vu = vu with { Cle = annonce.Cle, Machine = site, Ponctuel = annonce.Ponctuel && !retenu };
                    if (deplace)
                    {
                        // The code's folder replaces the old one only when the code names a
                        // folder.
                        vu = vu with { Entreprise = inscription!.Entreprise, Dossier = inscription.Dossier ?? vu.Dossier, ARanger = false };
                        inscrit = true;
                    }
                    else if (vu.Entreprise is null && !vu.Ponctuel && !vu.ARanger)
                        vu = vu with { ARanger = true };
                }
                else
                {
                    // An unsigned announce only fills in a missing machine name and never moves
                    // the record; a code it presents just produces a note.
                    vu = vu with { Machine = vu.Machine ?? site };
                    if (deplace)
                        note = $"annonce par la cle partagee pour {DemandeTelegram.Nom(fiche, true)} (ID {vu.Id}) avec un code de l'entreprise {inscription!.Entreprise} : le PC reste chez {EntrepriseDe(vu)} (deplacement par un administrateur, ou mise a jour du PC)";
                }
            }

            // A new record, a registration or a changed key forces a save; otherwise the save
            // waits for the five-minute rule.
            bool change = !_vus.TryGetValue(fiche, out var avant) || inscrit || avant.Cle != vu.Cle;
            _vus[fiche] = vu;
            _cle[fiche] = "pc:" + fiche;
            if (change || DateTime.UtcNow - _ecrit > TimeSpan.FromMinutes(5))
                Enregistrer();
            return new Presentation(fiche, null, inscrit, note, Appartenance(vu));
        }
    }
}
