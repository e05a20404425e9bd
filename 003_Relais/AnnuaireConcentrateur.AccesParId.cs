using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ElneRel.Protocole;

namespace ElneRel.Relais;

/// <summary>Concentrateur multi-entreprise : les PC se font reconnaître par leur clé (identité réseau certifiée par l'algorithme). Les postes voient les PC de leur entreprise, plus ceux sur lesquels on leur a donné accès ; les autres sont « connus » et peuvent être sollicités par une demande envoyée au technicien préposé de l'entreprise du propriétaire.</summary>
public sealed partial class AnnuaireConcentrateur
{
    public async Task ServirAsync(IPAddress adresse, int port, CancellationToken jeton)
    {
        using var ecoute = Contexte.EcouterTcp(adresse, port, backlog: 8);
        while (!jeton.IsCancellationRequested)
        {
            var technicien = await ecoute.AcceptAsync(jeton);
            technicien.NoDelay = true;
            _ = Task.Run(() => TraiterAsync(technicien, jeton), jeton);
        }
    }

    async Task TraiterAsync(Socket technicien, CancellationToken jeton)
    {
        try
        {
            await using var flux = new NetworkStream(technicien, false);
            var r = await ConsoleProtocole.LireRequeteAsync(flux, jeton, ConsoleProtocole.TailleMaxMessage);
            await TraiterAsync(flux, r, jeton);
        }
        catch (Exception e) when (PompeTcp.EstFinNormale(e) || e is OperationCanceledException) { }
        finally { PompeTcp.Fermer(technicien); }
    }

    /// <summary>L'ID associé à un PC, visibilité du compte demandeur comprise (nom jamais renvoyé pour le carnet partagé).</summary>
    public (string id, bool autreEntreprise, string cle)? IdVisible(string pc, Comptes.Identite qui)
    {
        using var _ = _verrou.EnterScope();
        string cle;
        Vu vu;
        if (_vus.TryGetValue(pc, out var direct) && Visible(pc, direct, qui))
        {
            cle = pc;
            vu = direct;
        }
        else
            (cle, vu) = _vus.Where(v => string.Equals(v.Value.Machine, pc, StringComparison.OrdinalIgnoreCase) && Visible(v.Key, v.Value, qui))
                .Select(v => (v.Key, v.Value))
                .FirstOrDefault();

        var id = vu?.Id;
        if (id == null) return null;
        return (id, Comptes.SeulementVoir(qui, EntrepriseDe(vu), cle, vu.Dossier) && (vu.Machine == null || Comptes.SeulementVoir(qui, EntrepriseDe(vu), vu.Machine, vu.Dossier)), vu.Cle);
    }

    public void OublierRecentsCode(string login)
    {
        foreach (var k in _recentsCode.Keys.Where(k => k.login == login.ToLowerInvariant()).ToList())
            _recentsCode.TryRemove(k, out _);
    }

    public int NombrePc(string entreprise)
    {
        using var _ = _verrou.EnterScope();
        return _vus.Values.Count(v => string.Equals(v.Entreprise, entreprise, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(v.Demande?.Entreprise, entreprise, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Message d'erreur quand la demande ne cible rien : refus si la fiche existe sous ce compte, « client absent » sinon.</summary>
    internal static string SansLiaison(string demande, bool accessible) => !accessible
        ? $"accès refusé ou PC inconnu pour ce compte : {demande}. Pour un PC hors de vos accès, demandez son ID et son code."
        : $"client absent : {demande}";

    internal string ReponseSansLiaison(string demande, Comptes.Identite qui)
    {
        using var _ = _verrou.EnterScope();
        bool accessible = AssistancePonctuelle.Normaliser(demande) != null
            || _vus.TryGetValue(demande, out var v) && Visible(demande, v, qui)
            || _vus.Any(v => string.Equals(v.Value.Machine, demande, StringComparison.OrdinalIgnoreCase) && Visible(v.Key, v.Value, qui));
        return SansLiaison(demande, accessible);
    }

    static (string login, string fiche) CleRecent(string login, string fiche) => (login.ToLowerInvariant(), fiche.ToLowerInvariant());

    public IReadOnlyList<RecentCode> RecentsCode(string login)
    {
        var liste = new List<RecentCode>();
        liste.AddRange(_recentsCode
                .Where(p => p.Key.login == login.ToLowerInvariant() && p.Value.fin > DateTime.UtcNow)
                .Select(p => Recent(p.Key.fiche, p.Value))
                .OrderByDescending(r => r.Fin));
        return new List<RecentCode>(liste);
    }

    RecentCode Recent(string fiche, (string id, string cle, DateTime fin) r)
    {
        using var _ = _verrou.EnterScope();
        var v = _vus.FirstOrDefault(v => v.Key.Equals(fiche, StringComparison.OrdinalIgnoreCase)).Value;
        return new RecentCode(r.id, r.cle, r.fin, v == null ? null : OccupeDe(v), v?.Libere);
    }

    /// <summary>L'ID associé à la clé réseau d'un PC connu, sauf fiche bloquée (refusé avant même de chercher).</summary>
    public string ClePcParId(string id)
    {
        using var _ = _verrou.EnterScope();
        return CleDe(id);
    }

    /// <summary>Le PC visé par l'ID donné pour l'assistance ponctuelle : clé, nom (repli Machine ou clé) et entreprise (null pour un PC ponctuel).</summary>
    public (string cle, string nom, string entreprise)? PcPourAide(string id)
    {
        using var _ = _verrou.EnterScope();
        if (IdBloque?.Invoke(id) == true) return null;
        foreach (var (cle, vu) in _vus)
            if (vu.Id == id)
                return vu.Cle is { } c ? (c, vu.Nom ?? vu.Machine ?? cle, vu.Ponctuel || vu.ARanger ? null : vu.Entreprise) : null;
        return null;
    }

    /// <summary>Bloque d'administration par ID (fiche non révélée).</summary>
    public Func<string, bool>? IdBloque { get; set; }

    string? CleDe(string id) => IdBloque?.Invoke(id) == true ? null : _vus.Values.FirstOrDefault(v => v.Id == id)?.Cle;

    /// <summary>Le compte a réussi une assistance sur ce PC il y a moins de <see cref="AssistanceRecente"/>.</summary>
    public bool AssistanceReussie(string login, string fiche)
        => _assistances.TryGetValue(login + "|" + fiche, out var t) && DateTime.UtcNow - t < AssistanceRecente;

    internal void NoterParId(string login, string fiche) => _parId[login + "|" + fiche] = DateTime.UtcNow;

    /// <summary>Carnet en lecture pour la console attachée hors bureau. Fait aussi réapparaître les PC vus par ID avec leur dossier virtuel.</summary>
    internal List<FicheClient> CarnetDe(Comptes.Identite qui) => Liste(qui);
    internal void NoterAssistance(string login, string fiche) => _assistances[login + "|" + fiche] = DateTime.UtcNow;

    /// <summary>Carnet personnel (lu côté serveur du bureau, qui a la session).</summary>
    public CarnetPersonnel? Personnel { get; set; }

    List<FicheClient> Liste(Comptes.Identite? qui)
    {
        using var _ = _verrou.EnterScope();
        var liste = _vus
            .Where(v => qui == null || Visible(v.Key, v.Value, qui))
            .Select(v => new FicheClient(v.Key, null, v.Value.Dossier, v.Value.Notes, // carnet : jamais de nom du PC
                _cle.TryGetValue(v.Key, out var cle) && _reserve.Nombre(cle) > 0,
                v.Value.Dernier.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                EntrepriseDe(v.Value), v.Value.Id, v.Value.Machine, null, null,
                EstBloquee: false, AccordDe(v.Value).Ecrire(), null, null,
                v.Value.Demande is not {} d0 ? null : Comptes.Json(new { demande_formulee = d0.Par }))
                { Occupe = OccupeDe(v.Value), Libere = v.Value.Libere })
            .OrderBy(f => f.Entreprise)
            .ThenBy(f => f.Dossier, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (qui != null)
        {
            var nomsDuCarnet = liste.Select(f => f.AncreLocale).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (cleParId, t) in _parId)
            {
                var sep = cleParId.IndexOf('|');
                var fich = cleParId[(sep + 1)..];
                if (cleParId[..sep].Equals(qui.Login, StringComparison.OrdinalIgnoreCase)
                    && DateTime.UtcNow - t <= ParIdRecent
                    && !nomsDuCarnet.Contains(fich)
                    && _vus.TryGetValue(fich, out var vu))
                    liste.Add(new FicheClient(fich, null, DossierParId, null, _cle.TryGetValue(fich, out var cle) && _reserve.Nombre(cle) > 0,
                        vu.Dernier.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                        EntrepriseDe(vu), vu.Id, vu.Machine, null, null) { Occupe = OccupeDe(vu), Libere = vu.Libere });
            }
        }

        return liste;
    }

    static bool Meme(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Droit demandé par ID : code sur la personne ou code de secours. Connexion réussie — ou reçu signé toutes deux encore valables — comme véritable preuve de l'ID, sans exiger la fiche en mémoire.</summary>
    public ResultatDemande DemanderPc(string id, string? cle, Comptes.Identite qui, string? message, Func<string, bool>? valider = null)
        => Demander(id, cle, qui, message, valider, null);

    /// <summary>Droit demandé par ID avec le reçu de code de secours.</summary>
    public ResultatDemande DemanderPcParCode(string id, Comptes.Identite qui, string? message, Func<string, bool>? valider = null, AssistancePonctuelle.Recu? recu = null)
        => Demander(id, null, qui, message, valider, recu);

    /// <summary>Véridique dans sa durée résiduelle de validité pour l'ID, le reçu ; la clé vient du carnet local seulement (ni du fichier, ni du message, ni d'annonce serveur) et sans lien au domaine.</summary>
    public static bool RecuValide(string? cle, string id, AssistancePonctuelle.Recu? recu)
    {
        if (cle == null || recu == null) return false;
        long age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - recu.Heure;
        if (age < -300 || age > AssistanceRecente.TotalSeconds) return false;   // décalage d'horloge commun toléré
        try
        {
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ClePc.ImporterCanonique(ecdsa, Convert.FromBase64String(cle));
            return ecdsa.VerifyData(ModeConcentrateur.DonneesCodeAccepte(id, recu.Heure),
                Convert.FromBase64String(recu.Signature), System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException) { return false; }
    }

    /// <summary>Résultat null, message d'erreur sinon (l'appelant décide quoi notifier d'après le droit de l'auteur et son compte propriétaire) ; entreprise du propriétaire pour notifier sans refaire le calcul.</summary>
    ResultatDemande Demander(string id, string? cle, Comptes.Identite qui, string? message, Func<string, bool>? valider, AssistancePonctuelle.Recu? recu = null)
    {
        using var _ = _verrou.EnterScope();
        var (fiche, v) = IdBloque?.Invoke(id) == true ? (null, null)
            : _vus.Select(p => (p.Key, p.Value)).FirstOrDefault(p => p.Value.Id == id);
        if (v == null) return new ResultatDemande("ce PC n'est pas encore connu du serveur : laisser ElneRel ouvert une minute, puis recommencer", null, null, null, false);
        if (cle != null && v.Cle != cle) return new ResultatDemande("ce PC ne s'est pas encore annonce avec sa cle : mettre ElneRel a jour, puis recommencer", null, null, null, false);
        // Preuve sans clé : connexion réussie (IDs des PC partagés réapparaissent dans le carnet par leur ID) ou reçu signé, tous deux encore dans la fenêtre des assistances.
        if (cle == null && !RecuValide(v.Cle, id, recu) && !AssistanceReussie(qui.Login, fiche))
            return new ResultatDemande($"pas d'assistance reussie sur ce PC avec son ID et son code dans les {AssistanceRecente.TotalMinutes:0} dernieres minutes : " +
                "s'y connecter d'abord avec le code donne par la personne devant lui", null, null, null, false);
        var nom = v.Nom ?? v.Machine ?? fiche;
        message = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        if (message?.Length > MessageDemandeMax) message = message[..MessageDemandeMax];
        if (!v.Ponctuel && !v.ARanger && v.Entreprise is { } e)
        {
            if (Meme(e, qui.Entreprise))
                return new ResultatDemande("ce PC est deja dans le carnet de votre entreprise", nom, null, null, false);
            if (Visible(fiche!, v, qui))
                return new ResultatDemande("vous avez deja acces a ce PC", nom, null, null, false);
            if (v.Externes?.FirstOrDefault(x => Meme(x.Par, qui.Login) && !x.Acceptee && !x.Connexion) is not null)
                return new ResultatDemande(null, nom, fiche, e, false);
            bool directe = valider == null || !valider(e);
            var nouvelle = new DemandePc(qui.Entreprise, qui.Login, qui.Nom, message, DateTime.UtcNow, false, directe);
            _vus[fiche!] = v with { Externes = new[] { nouvelle }.Concat(v.Externes ?? Array.Empty<DemandePc>()).ToArray() };
            Enregistrer();
            return new ResultatDemande(null, nom, fiche, e, directe);
        }

        if (v.Demande is { } d)
            return Meme(d.Entreprise, qui.Entreprise)
                ? new ResultatDemande(null, nom, null, null, false)
                : new ResultatDemande("une autre entreprise a deja demande ce PC", nom, null, null, false);
        _vus[fiche!] = v with { Demande = new DemandePc(qui.Entreprise, qui.Login, qui.Nom, message, DateTime.UtcNow, false) };
        Enregistrer();
        return new ResultatDemande(null, nom, null, null, false);
    }

    /// <summary>Notifie le propriétaire qu'un compte externe a par ID réussi se connecter, une seule fois par compte et par PC avant son acceptation (avec libellé), sans message de droit, toujours signalé, accepteurs designes pris en compte cote menu. False : jamais appele par ce compte ou la demande deja traitee. (<see cref="AssistanceReussie"/> doit valider avant.)</summary>
    bool AviserConnexion(string fiche, Comptes.Identite qui)
    {
        if (_vus.TryGetValue(fiche, out var v) && !v.Ponctuel && !v.ARanger && v.Entreprise is { } e
            && !Meme(e, qui.Entreprise) && !Visible(fiche, v, qui))
        {
            var n = new DemandePc(qui.Entreprise, qui.Login, qui.Nom, null, DateTime.UtcNow, false, false, true);
            _vus[fiche] = v with { Externes = new[] { n }.Concat(v.Externes?.Where(x => !x.Connexion || !Meme(x.Par, qui.Login)) ?? Array.Empty<DemandePc>()).ToArray() };
            Enregistrer();
            return true;
        }
        return false;
    }
}
