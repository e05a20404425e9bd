namespace ElneRel.Relais;

using System.Text.RegularExpressions;
using ElneRel.Protocole;

/// <summary>Annuaire des PC du parc (annuaire.json).</summary>
public sealed partial class AnnuaireConcentrateur
{
    private static bool IdChangeRecent(Vu v) => v.IdChange is { } c && DateTime.UtcNow - c <= MigrationCle.Affichage;

    /// <summary>Les paires ID -> clé des PC dont l'ID et la clé sont connus</summary>
    public IReadOnlyList<KeyValuePair<string, string>> ClesConnues()
    {
        lock (_verrou)
        {
            var paires = new List<KeyValuePair<string, string>>();

            paires.AddRange(_vus.Values.Where(v => v.Id is not null && v.Cle is not null).Select(v => new KeyValuePair<string, string>(v.Id!, v.Cle!)));

            return [.. paires];
        }
    }

    /// <summary>Un PC vu sous un autre ID à la même machine (sans changement
    /// annoncé) : l'ID sous lequel il est déjà connu. Les fiches détachées
    /// sont hors jeu</summary>
    internal static string? SansMigrationProbable(string id, string? machine,
        IEnumerable<(string? Id, bool Detachee, string? Machine)> vus)
        => id is null
            ? null
            : vus.FirstOrDefault(v => v.Id is not null && v.Id != id && !v.Detachee
                && string.Equals(v.Machine, machine, StringComparison.OrdinalIgnoreCase)).Id;

    /// <summary>Carnet lu pour les migrations de clés</summary>
    public MigrationsCles.ICarnet Carnet => new LectureCarnet(this);

    /// <summary>Reporte sur la fiche d'un PC le changement de son ID et de sa
    /// clé : renvoie la fiche, null si elle est introuvable ou si le nouvel ID
    /// a déjà une fiche</summary>
    public string? Migrer(string ancienId, string? ancienneCle, string nouvelId, string? nouvelleCle, DateTime quand, bool cleUtilisateur = false, bool transfert = false)
    {
        string? f;

        lock (_verrou)
        {
            f = _vus.FirstOrDefault(v => v.Value.Id == ancienId && v.Value.Cle == ancienneCle).Key;

            if (f is null || _vus.Any(v => v.Value.Id == nouvelId))
                // déjà migré ou ID occupé par une autre fiche : rien ne bouge
                return null;

            _vus[f] = _vus[f] with
            {
                Id = nouvelId,
                Cle = nouvelleCle,
                AncienId = ancienId,
                IdChange = quand,
                CleUtilisateur = !transfert && cleUtilisateur,
                TransfertFait = transfert || _vus[f].TransfertFait
            };
            Enregistrer();
        }
        ChangerId(ancienId, nouvelId);

        return f;
    }

    private void ChangerId(string ancien, string nouvel)
    {
        foreach ((var cle, (string? id, string? nom, DateTime debut)) in _recentsCode)
        {
            if (id == ancien)
                _recentsCode[cle] = (nouvel, nom, debut);
        }

        Personnel?.ChangerId(ancien, nouvel);
    }

    /// <summary>Détache la fiche du PC : elle perd son ID et sa clé, garde
    /// l'ancien ID pour être rattachée. Renvoie la fiche, null si aucune</summary>
    public string? Detacher(string ancienId, string nouvelId)
    {
        using var lib = _verrou.EnterScope();

        string? f = _vus.FirstOrDefault(v => v.Value.Id == nouvelId || (v.Value.Id == ancienId && !v.Value.Detachee)).Key;
        if (f is null)
            return null;

        _vus[f] = _vus[f] with
        {
            Id = null,
            Cle = null,
            AncienId = ancienId,
            IdChange = null,
            Detachee = true
        };

        Enregistrer();

        return f;
    }

    /// <summary>Message d'erreur si le rattachement serait refusé (pas de fiche
    /// détachée pour cet ID, ou nouvel ID déjà pris par une fiche rangée),
    /// null sinon : voir Rattacher</summary>
    public string? PeutRattacher(string ancienId, string nouvelId)
    {
        using var lib = _verrou.EnterScope();

        if (!_vus.Values.Any(v => v.Detachee && v.AncienId == ancienId))
            return $"aucune fiche detachee pour l'ID {ancienId}";

        KeyValuePair<string, Vu> occupe = _vus.FirstOrDefault(v => v.Value.Id == nouvelId);

        return occupe.Key is { } f && !occupe.Value.ARanger && occupe.Value.Entreprise is not null
            ? $"l'ID {nouvelId} a deja une fiche rangee ({f}) : la retirer d'abord"
            : null;
    }

    /// <summary>Rattache une fiche détachée à un ID : (fiche, null) en succès,
    /// (null, raison) sinon. Une fiche non rangée occupant cet ID est
    /// supprimée, une rangée refuse</summary>
    public (string? Cle, string? Erreur) Rattacher(string ancienId, string nouvelId, string nouvelleCle)
    {
        string? f;

        lock (_verrou)
        {
            f = _vus.FirstOrDefault(v => v.Value.Detachee && v.Value.AncienId == ancienId).Key;
            if (f is null)
                return (null, $"aucune fiche detachee pour l'ID {ancienId}");

            KeyValuePair<string, Vu> occupe = _vus.FirstOrDefault(v => v.Value.Id == nouvelId);

            switch (occupe.Key)
            {
                case { } g when !occupe.Value.ARanger && occupe.Value.Entreprise is not null:
                    return (null, $"l'ID {nouvelId} a deja une fiche rangee ({g}) : la retirer d'abord");
                case { } g:
                    _vus.Remove(g);
                    break;
            }

            _vus[f] = _vus[f] with
            {
                Id = nouvelId,
                Cle = nouvelleCle,
                Detachee = false,
                IdChange = DateTime.UtcNow
            };
            Enregistrer();
        }
        ChangerId(ancienId, nouvelId);

        return (f, null);
    }

    private void Enregistrer()
    {
        _ecrit = DateTime.UtcNow;
        try { Stockage.Courant.EcrireDictionnaire("annuaire", _fichier, _vus); }
        catch (Exception e) when (e is IOException or Microsoft.EntityFrameworkCore.DbUpdateException or InvalidOperationException)
        {
            _tracer("annuaire non enregistre : " + e.Message);
        }
    }

    /// <summary>A qui appartient le PC : les techniciens autorisés de son
    /// entreprise, ou seulement qui a le code</summary>
    private string Appartenance(Vu vu) => vu switch
    {
        { Ponctuel: false, ARanger: false, Entreprise: { } e }
            => $"Accès sans code : techniciens autorisés de {NomEntreprise(e)}.",
        { Ponctuel: false, ARanger: true } => "En attente d'acceptation : accès seulement avec ce code.",
        _ => "Accès seulement avec ce code."
    };

    /// <summary>Code d'entreprise -> nom</summary>
    public Func<string, string?> NomEntreprise { get; set; } = _ => null;

    /// <summary>Compteurs des connexions</summary>
    public Statistiques Stats { get; set; } = null!;

    /// <summary>Liaisons des sessions limitées</summary>
    public LiaisonsLimitees Limitees { get; } = new();

    /// <summary>Comptes des techniciens : nul sans fichier de comptes</summary>
    public Comptes? Comptes { get; set; }

    /// <summary>Coupe les liaisons des sessions limitées sans fin connue des
    /// comptes ; renvoie le nombre de sessions finies</summary>
    public int FinirLimitees()
    {
        int finis = 0;
        
        foreach (string pc in Limitees.Sessions())
        {
            // une session dont le compte a disparu resterait sinon éternelle
            DateTime? fin = Comptes?.FinLimite(pc);
            
            if (fin is null)
            {
                int coupees = Limitees.Couper(pc);
                finis++;
                _tracer($"session limitee {pc[..8]}... finie : {coupees} liaison(s) coupee(s)");
                Historiser($"session sans code d'authentification terminee (8 h sans activite, ou fermee) : {coupees} liaison(s) coupee(s)", "valtavio");
            }
        }
        
        return finis;
    }

    /// <summary>Répond à une demande de billet lue sur le flux (15 s au plus) :
    /// validité du billet et droit d'administrateur sur le PC</summary>
    public async Task RepondreBilletAsync(System.IO.Stream flux, CancellationToken jeton)
    {
        using var delai = CancellationTokenSource.CreateLinkedTokenSource(jeton);
        
        delai.CancelAfter(TimeSpan.FromSeconds(15));
        
        string ligne = await SessionLimitee.LireLigneAsync(flux, delai.Token);
        
        SessionLimitee.DemandeBilletLue? demande;
        
        lock (_verrou)
            demande = SessionLimitee.LireDemandeBillet(ligne, CleDe, DateTime.UtcNow);
        
        DateTime? lu = demande is null ? null : Comptes?.BilletLimite(demande.Identifiant);
        
        DateTime? admin = null;
        
        if (lu is not null && demande!.Pc is { } pc)
        {
            if (demande.SansUsage is { } s)
                Comptes?.NoterUsageAdmin(demande.Identifiant, pc, s);
            
            admin = Comptes?.AdminPc(demande.Identifiant, pc);
        }
        
        await flux.WriteAsync(System.Text.Encoding.ASCII.GetBytes(SessionLimitee.ReponseBillet(lu, admin)), delai.Token);
        
        await flux.FlushAsync(delai.Token);
    }

    /// <summary>PC actuellement joignables</summary>
    public int Connectes()
    {
        lock (_verrou)
            return _cle.Count(c => _reserve.Nombre(c.Value) > 0);
    }

    /// <summary>PC en attente d'être rangés, un par ligne, plus anciens
    /// d'abord</summary>
    public string EnAttente()
    {
        lock (_verrou)
            return string.Join('\n', _vus
                .Where(v => v.Value.ARanger)
                .OrderBy(v => v.Value.Premier)
                .Select(v => $"{v.Key,-32} ID {(v.Value.Id is { } i ? AssistancePonctuelle.Lisible(i) : "-"),-12} arrive le {v.Value.Premier.ToLocalTime():dd/MM/yyyy HH:mm}, vu le {v.Value.Dernier.ToLocalTime():dd/MM HH:mm}"));
    }

    /// <summary>PC en attente d'être rangés, plus anciens d'abord, avec leur
    /// joignabilité</summary>
    public List<PcEnAttente> ListeEnAttente()
    {
        lock (_verrou)
            return [.. _vus.Where(v => v.Value.ARanger).OrderBy(v => v.Value.Premier).Select(v =>
                new PcEnAttente(
                    v.Key,
                    v.Value.Id,
                    v.Value.Machine,
                    v.Value.Premier,
                    v.Value.Dernier,
                    _cle.TryGetValue(v.Key, out string? c) && _reserve.Nombre(c) > 0,
                    null,
                    true,
                    false,
                    null))];
    }

    /// <summary>Comptes qui ont accès au PC de la fiche, avec leur qualité, et
    /// ses dernières assistances : réservé aux administrateurs de son
    /// entreprise</summary>
    public (string? Erreur, AccesAuPc? Acces) AccesPc(string fiche, Comptes.Identite qui, Comptes comptes)
    {
        Vu vu;
        using (_verrou.EnterScope())
        {
            if (string.IsNullOrEmpty(fiche)
                || !_vus.TryGetValue(fiche, out vu)
                || !Visible(fiche, vu, qui))
            {
                return ("client inconnu : " + fiche, null);
            }
        }

        string? entreprise = EntrepriseDe(vu);
        if (!Comptes.Range(qui, entreprise))
            return ("qui a acces a ce PC : reserve aux administrateurs de son entreprise", null);

        var actives = new HashSet<string>(comptes.Entreprises().Values.Where(e => e.Active).Select(e => e.Code), StringComparer.OrdinalIgnoreCase);
        var noms = new[] { fiche, vu.Machine }.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var liste = new List<CompteAuPc>();
        
        foreach (Comptes.Compte c in comptes.Lire().Values.Where(c => c.Actif && actives.Contains(c.Entreprise)).OrderBy(c => c.Entreprise).ThenBy(c => c.Login))
        {
            var id = new Comptes.Identite(c.Login, c.Nom, c.Entreprise, c.Admin, c.Super, c.Acces);
            
            if (noms.Any(n => Comptes.Peut(id, entreprise!, n, vu.Dossier)))
            {
                bool meme = c.Entreprise.Equals(entreprise, StringComparison.OrdinalIgnoreCase);
                
                string qualite = c.Super
                    ? "super"
                    : c.Admin && meme
                        ? "admin"
                        : c.Acces is null && meme
                            ? "avant"
                            : "acces";
                
                var chemins = qualite == "acces"
                    ? c.Acces!.Where(a => noms.Any(n => a.Couvre(entreprise!, n, vu.Dossier))).ToList()
                    : [];
                
                bool seulementVoir = noms.All(n => Comptes.SeulementVoir(id, entreprise!, n, vu.Dossier));
                
                liste.Add(new CompteAuPc(c.Login, c.Nom, c.Entreprise, !seulementVoir, qualite, chemins, comptes.Avatars.Empreinte(c.Login)));
            }
        }

        return (null, new AccesAuPc(
            fiche,
            vu.Nom ?? vu.Machine ?? fiche,
            entreprise,
            vu.Dossier,
            vu.Machine,
            liste,
            Seances(entreprise, noms),
            vu.Id,
            vu.Notes,
            vu.Nom,
            AccordDe(vu).Ecrire(),
            OccupeDe(vu)));
    }

    /// <summary>Dernières assistances du PC (au plus SeancesMax), nouvelles
    /// d'abord, d'après le journal : Maintenance pour une assistance par
    /// code</summary>
    private List<SeancePc> Seances(string entreprise, IReadOnlyList<string> noms)
    {
        IReadOnlyList<string> lignes;
        lock (_verrouHistorique)
            lignes = Stockage.Courant.Lignes(FichierHistorique);

        string prefixe = $"[{entreprise}]  ";
        bool tolerer = entreprise.Equals("valtavio", StringComparison.OrdinalIgnoreCase);
        var seances = new List<(string Afin, string Pc, DateTime Debut, int? Duree, bool Maintenance)>();
        
        foreach (string ligne in lignes)
        {
            int sep = ligne.IndexOf(" UTC  ", StringComparison.Ordinal);
            
            if (sep < 0 || !DateTime.TryParseExact(ligne[..sep], "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime uni))
                continue;
            
            string corps = ligne[(sep + 6)..];
            if (corps.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase))
                corps = corps[prefixe.Length..];
            else if (!tolerer || corps.StartsWith('['))
                continue; // d'une autre entreprise : seules les lignes non marquées restent, et pour la nôtre seulement
            
            foreach (string pc in noms)
            {
                if (corps.EndsWith($" ouvre {pc}", StringComparison.OrdinalIgnoreCase))
                {
                    seances.Add((corps[..^$" ouvre {pc}".Length], pc, uni, null, false));
                }
                else if (corps.IndexOf($" assistance par code sur {pc} (ID ", StringComparison.OrdinalIgnoreCase) is > 0 and { } ici)
                {
                    string avant = corps[..ici];
                    int p = avant.LastIndexOf(" (", StringComparison.Ordinal);
                    seances.Add((p > 0 ? avant[..p] : avant, pc, uni, null, true));
                }
                else if (corps.IndexOf($" ferme {pc} apres ", StringComparison.OrdinalIgnoreCase) is > 0 and { } fin)
                {
                    Match m = Regex.Match(corps[fin..], "apres (\\d+) min (\\d+) s$");
                    
                    if (m is { Success: true })
                    {
                        string technicien = corps[..fin];
                        int i = seances.FindLastIndex(s => s.Afin == technicien && s.Pc.Equals(pc, StringComparison.OrdinalIgnoreCase));
                        
                        if (i >= 0)
                        {
                            int duree = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 60 + int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                            seances[i] = seances[i] with { Duree = (seances[i].Duree ?? 0) + duree };
                        }
                    }
                }
            }
        }

        return [.. Enumerable.Reverse(seances).Take(SeancesMax).Select(s => new SeancePc(s.Afin, s.Debut, s.Duree, s.Maintenance))];
    }

    /// <summary>Range un PC en attente dans une entreprise (et un dossier), ou
    /// l'oublie sans entreprise : message d'erreur, null en succès</summary>
    public string? Decider(string fiche, string? entreprise, string? dossier)
    {
        lock (_verrou)
        {
            if (!_vus.TryGetValue(fiche, out Vu? vu) || !vu.ARanger)
                return "pas de PC en attente : " + fiche;

            if (entreprise is null)
                _vus.Remove(fiche);
            else
                _vus[fiche] = vu with { Entreprise = entreprise, Dossier = string.IsNullOrWhiteSpace(dossier) ? null : dossier.Trim(), ARanger = false };

            Enregistrer();

            return null;
        }
    }

    /// <summary>Nom, dossier, notes ou oubli d'un PC du carnet, noté au
    /// journal de son entreprise</summary>
    private string? Modifier(Requete r, Comptes.Identite? qui)
    {
        lock (_verrou)
        {
            if (string.IsNullOrEmpty(r.Texte)
                || !_vus.TryGetValue(r.Texte, out Vu? vu)
                || !Visible(r.Texte, vu, qui))
            {
                return "client inconnu : " + r.Texte;
            }

            if (!Comptes.Range(qui, EntrepriseDe(vu)))
                return "ranger, nommer et oublier les PC : reserve aux administrateurs de l'entreprise";

            string machine = vu.Machine ?? r.Texte;
            string qui_lib = qui?.Nom ?? "console";
            
            if (r.Op == "oublier")
            {
                _vus.Remove(r.Texte);
                Historiser($"{qui_lib} : {vu.Nom ?? machine} ({machine}) retire du carnet", EntrepriseDe(vu));
            }
            else
            {
                Vu modifie = vu with { Nom = Nettoyer(r.Commande), Dossier = Nettoyer(r.Dossier), Notes = Nettoyer(r.Arguments) };
                _vus[r.Texte] = modifie;
                var changements = new List<string>();
                
                if (modifie.Nom != vu.Nom)
                    changements.Add($"nom « {modifie.Nom ?? machine} » (avant « {vu.Nom ?? machine} »)");
                
                if (modifie.Dossier != vu.Dossier)
                    changements.Add("dossier « " + (modifie.Dossier ?? "sans dossier") + " »");
                
                if (modifie.Notes != vu.Notes)
                    changements.Add("notes");
                
                if (changements.Count > 0)
                    Historiser($"{qui_lib} : fiche du PC {machine} : {string.Join(", ", changements)}", EntrepriseDe(vu));
            }

            Enregistrer();

            return null;
        }
    }
}
