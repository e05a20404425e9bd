using System.Security.Cryptography;
using System.Text;

namespace ElneRel.Relais;

/// <summary>
/// Les comptes du relais : connexion par mot de passe (sel aléatoire et condensé PBKDF2) et
/// code de l'application d'authentification, machines de confiance, clés d'appareil, sessions,
/// agents IA, demandes de compte et logos des entreprises.
/// </summary>
public sealed partial class Comptes
{
    /// <summary>
    /// Les opérations de la console d'administration web, pour le compte de la session <paramref name="jeton"/> :
    /// comptes, invitations, demandes de compte, entreprises et leurs réglages, agents IA. Réservées aux
    /// administrateurs ; créer, activer, désactiver ou supprimer une entreprise, à VALTAVIO. L'entreprise
    /// visée est celle du compte, ou pour VALTAVIO celle que nomme <see cref="Requete.Dossier"/>.
    /// </summary>
    public Reponse Administrer(Requete r, string jeton)
    {
        if (Session(jeton) is not { } qui || !(qui.Admin || qui.Super))
            return Reponse.Echec("reserve aux administrateurs");
        var cible = qui.Super && !string.IsNullOrWhiteSpace(r.Dossier) ? r.Dossier.Trim().ToLowerInvariant() : qui.Entreprise;
        var login = (r.Texte ?? "").Trim();
        var json = r.Format == "json";
        Reponse Resultat(string? erreur, string fait) => erreur is null ? ReponseTexte(fait) : Reponse.Echec(erreur);
        // Un compte que ce compte gère, ou null.
        Compte? Gerable(string identifiant) => Lire().GetValueOrDefault(identifiant) is { } c && Gere(qui, c.Entreprise) && (qui.Super || !c.Super) ? c : null;
        string Inconnu() => $"compte {login} inconnu";

        switch (r.Op)
        {
            case "comptes":
                var comptes = Lire().Values.Where(c => Gere(qui, c.Entreprise) && (string.IsNullOrWhiteSpace(r.Dossier) || Meme(c.Entreprise, cible)))
                    .OrderBy(c => c.Entreprise).ThenBy(c => c.Login).ToList();
                return ReponseTexte(json ? Json(comptes.Select(Vue).ToList()) : string.Join('\n', comptes.Select(Ligne)));
            case "entreprises":
                var entreprises = Entreprises().Values.Where(e => qui.Super || Meme(e.Code, qui.Entreprise)).OrderBy(e => e.Code).ToList();
                return ReponseTexte(json ? Json(entreprises) : string.Join('\n', entreprises.Select(e => $"{e.Code,-16} {e.Nom,-32} {(e.Active ? "active" : "desactivee")}")));
            case "demandes":
                var demandes = DemandesVisibles(qui).ToList();
                return ReponseTexte(json ? Json(demandes.Select(d => new DemandeVue(d.Email, d.Nom, d.Entreprise, d.Message, d.Date)).ToList()) : string.Join('\n', demandes.Select(LigneDemande)));
            case "demande-accepter" or "demande-refuser":
                var demande = DemandesVisibles(qui).FirstOrDefault(d => Meme(d.Email, login));
                if (demande is null) return Reponse.Echec($"demande inconnue : {login}");
                if (r.Op == "demande-refuser")
                {
                    RetirerDemande(demande.Email);
                    return ReponseTexte($"demande de {demande.Email} refusee");
                }
                if (!Entreprises().TryGetValue(cible, out var accueil) || !accueil.Active) return Reponse.Echec($"entreprise inconnue ou desactivee : {cible}");
                return Resultat(Accepter(demande, accueil.Code, r.Action == "admin"), $"compte {demande.Email} cree dans l'entreprise {accueil.Code}");
            case "compte-ajouter" or "compte-inviter":
                return Inviter(r, qui, cible);
            case "agent-creer" or "agent-jeton" or "agent-suspendre" or "agent-reglages" or "agent-revoquer":
                return AdministrerAgents(r, qui, cible);
            case "ia-autoriser":
                return qui.Super ? AdministrerAgents(r, qui, cible) : Reponse.Echec("reserve a VALTAVIO");
            case "compte-supprimer":
                using (VerrouillerComptes())
                {
                    var tous = Lire();
                    if (Gerable(login) is not { } supprime) return Reponse.Echec(Inconnu());
                    if (Meme(supprime.Login, qui.Login)) return Reponse.Echec("impossible de supprimer son propre compte");
                    if (supprime.Admin && !AutreAdministrateur(tous, supprime))
                        return Reponse.Echec($"{supprime.Login} est le dernier administrateur de l'entreprise {supprime.Entreprise} : nommer d'abord un autre administrateur");
                    Supprimer(supprime.Login);
                    FermerSessions(supprime.Login);
                    return ReponseTexte($"compte {supprime.Login} supprime");
                }
            case "compte-suspendre":
                return Resultat(Suspendre(qui, login, r.Action == "oui"), $"compte {login} {(r.Action == "oui" ? "suspendu" : "reactive")}");
            case "compte-type":
                return Resultat(ChangerType(qui, login, r.Action == "admin", r.Dossier ?? ""), $"compte {login} : {(r.Action == "admin" ? "administrateur" : "utilisateur")}");
            case "sans-code-compte":
                return Resultat(ReglerSansCodeCompte(qui, login, r.Action == "oui"), $"compte {login} : support sans code {(r.Action == "oui" ? "permis" : "refuse")}");
            case "compte-appareils":
                if (Gerable(login) is null) return Reponse.Echec(Inconnu());
                var (erreurAppareils, details) = Appareils(login, r.Action == "retirer");
                return Resultat(erreurAppareils, details);
            case "compte-email":
                if (Gerable(login) is null) return Reponse.Echec(Inconnu());
                return Email(r.Commande) is { } email ? Resultat(ChangerEmail(login, email), $"compte {login} : identifiant {email}") : Reponse.Echec("adresse e-mail invalide");
            case "compte-nom":
                if (Gerable(login) is null) return Reponse.Echec(Inconnu());
                return (r.Commande ?? "").Trim().Length > 64 ? Reponse.Echec("nom de 64 caracteres au plus") : Resultat(Renommer(login, r.Commande ?? ""), $"{login} : nom {r.Commande?.Trim()}");
            case "compte-deconnecter":
                if (Gerable(login) is null) return Reponse.Echec(Inconnu());
                return Resultat(Deconnecter(login), $"{login} : machines de confiance, cles d'appareil et sessions fermees");
            case "acces-donner" or "acces-retirer":
                if (Gerable(login) is null) return Reponse.Echec(Inconnu());
                if (!string.IsNullOrWhiteSpace(r.Chemin) && !string.IsNullOrWhiteSpace(r.Vers)) return Reponse.Echec("un acces vise un dossier ou un PC, pas les deux");
                var acces = new Acces(cible, string.IsNullOrWhiteSpace(r.Chemin) ? null : r.Chemin.Trim(), string.IsNullOrWhiteSpace(r.Vers) ? null : r.Vers.Trim(), r.Action == "voir");
                return Resultat(ChangerAcces(login, acces, r.Op == "acces-donner"), $"{login} : acces {acces} {(r.Op == "acces-donner" ? "donne" : "retire")}");
            case "logo-changer":
                return Resultat(ChangerLogo(cible, r.Texte), string.IsNullOrEmpty(r.Texte) ? "logo retire" : "logo depose");
            case "telegram-lire":
                return Entreprises().TryGetValue(cible, out var lue) ? ReponseTexte(lue.Telegram ?? "") : Reponse.Echec($"entreprise inconnue : {cible}");
            case "telegram-changer":
                var discussion = string.IsNullOrWhiteSpace(r.Texte) ? null : r.Texte.Trim();
                if (discussion is not null && !Telegram.DiscussionValide(discussion)) return Reponse.Echec("discussion Telegram invalide : un identifiant numerique ou un @nom");
                return Resultat(ChangerEntreprise(cible, e => e with { Telegram = discussion }), discussion is null ? "discussion Telegram retiree" : "discussion Telegram enregistree");
            case "externes-regle":
                return Resultat(ChangerEntreprise(cible, e => e with { ValiderExternes = r.Action == "oui" }), r.Action == "oui" ? "connexions externes a valider" : "connexions externes sans validation");
            case "sans-code-entreprise":
                return Resultat(ChangerEntreprise(cible, e => e with { SansCodeRefuse = r.Action != "oui" }), $"support sans code {(r.Action == "oui" ? "permis" : "refuse")} pour l'entreprise {cible}");
            case "hors-carnet-regle":
                return Resultat(ChangerEntreprise(cible, e => e with { HorsCarnet = r.Action == "oui" }), $"demandes d'aide hors carnet {(r.Action == "oui" ? "acceptees" : "refusees")} pour l'entreprise {cible}");
            case "entreprise-renommer":
                var renommee = string.IsNullOrWhiteSpace(r.Texte) ? qui.Entreprise : r.Texte.Trim().ToLowerInvariant();
                return Gere(qui, renommee) ? Resultat(RenommerEntreprise(renommee, r.Commande ?? ""), $"entreprise {renommee} : {r.Commande?.Trim()}") : Reponse.Echec($"entreprise inconnue : {renommee}");
        }
        if (!qui.Super) return Reponse.Echec("reserve a VALTAVIO");
        switch (r.Op)
        {
            case "entreprise-ajouter":
                return Resultat(AjouterEntreprise(login, r.Commande ?? ""), $"entreprise {login.ToLowerInvariant()} creee");
            case "entreprise-activer" or "entreprise-desactiver":
                return Resultat(ActiverEntreprise(login, r.Op == "entreprise-activer"), $"entreprise {login} {(r.Op == "entreprise-activer" ? "activee" : "desactivee")}");
            case "entreprise-supprimer":
                return Resultat(SupprimerEntreprise(login, int.TryParse(r.Arguments, out var pcs) ? pcs : 0), $"entreprise {login} supprimee");
            default:
                return Reponse.Echec("operation inconnue : " + r.Op);
        }
    }

    /// <summary>Applique un réglage à la fiche d'une entreprise ; l'erreur, ou null.</summary>
    private string? ChangerEntreprise(string code, Func<Entreprise, Entreprise> changer)
    {
        lock (_verrouEntreprises)
        {
            var entreprises = Entreprises();
            if (!entreprises.TryGetValue(code, out var entreprise)) return "entreprise inconnue : " + code;
            entreprises[entreprise.Code] = changer(entreprise);
            EcrireEntreprises(entreprises);
            return null;
        }
    }

    /// <summary>Un compte tel que le voient les écrans d'administration.</summary>
    private CompteVu Vue(Compte c)
        => new(c.Login, c.Nom, c.Entreprise, c.Actif, c.Admin, c.Super, c.Acces ?? [],
            (c.Appareils ?? []).Count(a => a.Expire > DateTime.UtcNow), c.Cles?.Count ?? 0, Avatars.Empreinte(c.Login),
            c.Invitation?.Par, c.Invitation?.Expire,
            c.Agent is { } a ? new AgentVu(a.Cree, a.Par, a.Expire, a.Adresses ?? [], a.Suspendu, a.Utilise) : null,
            c.SansCode != false);

    /// <summary>
    /// Les agents IA d'une entreprise : les autoriser, en créer, leur donner un nouveau jeton,
    /// les suspendre, régler leur date de fin et leurs adresses, les révoquer.
    /// </summary>
    private Reponse AdministrerAgents(Requete r, Identite qui, string cible)
    {
        Reponse Fait(string texte) => new() { Ok = true, SortieStandard = texte };
        // Autoriser les agents IA d'une entreprise : son propre interrupteur, sur sa fiche —
        // sans lui rien ne passe pour ses clés d'agent, créées ou non.
        if (r.Op == "ia-autoriser")
        {
            var entreprises = Entreprises();
            if (!entreprises.TryGetValue(cible, out var entreprise))
                return Reponse.Echec($"entreprise inconnue : {cible}");
            entreprises[entreprise.Code] = entreprise with { Ia = r.Action == "oui" };
            EcrireEntreprises(entreprises);
            Telegram.Avertir($"🤖 {qui.Nom} : agents IA {(r.Action == "oui" ? "autorisés" : "coupés")} pour l'entreprise {entreprise.Nom}", "general");
            return Fait($"agents IA {(r.Action == "oui" ? "autorises" : "coupes")} pour l'entreprise {entreprise.Code}");
        }

        using var verrou = VerrouillerComptes();
        var comptes = Lire();

        if (r.Op == "agent-creer")
        {
            var nom = (r.Texte ?? "").Trim();
            if (nom.Length is 0 or > 48) return Reponse.Echec("nom de l'agent : 48 caracteres au plus");
            if (!Entreprises().TryGetValue(cible, out var entreprise) || !entreprise.Active)
                return Reponse.Echec($"entreprise inconnue ou desactivee : {cible}");
            var (expire, dateErr) = Fin(r.Arguments);
            var (adresses, adressesErr) = Adresses(r.Vers);
            if ((dateErr ?? adressesErr) is { } err) return Reponse.Echec(err);
            var login = $"agent.{Lettres(nom)}.{entreprise.Code}";
            for (var n = 2; comptes.ContainsKey(login); n++)    // deux agents peuvent porter le même nom
                login = $"agent.{Lettres(nom)}-{n}.{entreprise.Code}";
            var jeton = NouveauJetonAgent();
            comptes[login] = new Compte(login, nom, "", "", "", true, false, entreprise.Code, false, [], null, null, null,
                new Agent(Condense(jeton), DateTime.UtcNow, qui.Nom, expire, adresses, false, null), null, null, 0);
            Ecrire(comptes);
            Telegram.Avertir($"🤖 {qui.Nom} : agent IA « {nom} » créé dans l'entreprise {entreprise.Nom}" + (entreprise.Ia ? "" : " (agents IA pas encore autorisés pour elle)"), "general");
            return Fait(Json(new JetonAgent(login, nom, jeton)));
        }

        if (!comptes.TryGetValue(r.Texte ?? "", out var agent) || agent.Agent is not { } carte || !(qui.Super || Meme(agent.Entreprise, qui.Entreprise)))
            return Reponse.Echec($"agent inconnu : {r.Texte}");
        switch (r.Op)
        {
            case "agent-jeton":
                // Un nouveau jeton, l'ancien tombe.
                var jetonNeuf = NouveauJetonAgent();
                comptes[agent.Login] = agent with { Agent = carte with { Condense = Condense(jetonNeuf), Utilise = null } };
                Ecrire(comptes);
                Telegram.Avertir($"🤖 {qui.Nom} : nouveau jeton pour l'agent IA « {agent.Nom} » ({agent.Entreprise}), l'ancien ne marche plus", "general");
                return Fait(Json(new JetonAgent(agent.Login, agent.Nom, jetonNeuf)));
            case "agent-suspendre":
                comptes[agent.Login] = agent with { Agent = carte with { Suspendu = r.Action != "non" } };
                Ecrire(comptes);
                return Fait($"agent {agent.Nom} {(r.Action != "non" ? "suspendu" : "repris")}");
            case "agent-reglages":
                var (expire2, dateErr2) = Fin(r.Arguments);
                var (adresses2, adressesErr2) = Adresses(r.Vers);
                if ((dateErr2 ?? adressesErr2) is { } err2) return Reponse.Echec(err2);
                comptes[agent.Login] = agent with { Agent = carte with { Expire = expire2, Adresses = adresses2 } };
                Ecrire(comptes);
                return Fait($"agent {agent.Nom} : " + (expire2 is { } fin ? $"jusqu'au {fin:dd/MM/yyyy}" : "sans date de fin") + ", " + (adresses2 is null ? "toutes adresses" : "depuis " + string.Join(", ", adresses2)));
            default:
                comptes.Remove(agent.Login);
                Ecrire(comptes);
                Telegram.Avertir($"🤖 {qui.Nom} : agent IA « {agent.Nom} » ({agent.Entreprise}) révoqué", "general");
                return Fait($"agent {agent.Nom} revoque");
        }
    }

    /// <summary>Un jeton d'agent IA neuf : <see cref="PrefixeAgent"/> puis 32 octets aléatoires (base64 pour adresse).</summary>
    private static string NouveauJetonAgent()
        => PrefixeAgent + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>Le nom d'un agent pour son identifiant : lettres et chiffres sans accents, en minuscules, tirets entre les mots.</summary>
    private static string Lettres(string nom)
    {
        var lettres = new StringBuilder();
        foreach (var c in nom.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c)) lettres.Append(c);
            else if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && lettres.Length > 0 && lettres[^1] != '-') lettres.Append('-');
        }
        var texte = lettres.ToString().Trim('-');
        return texte.Length == 0 ? "agent" : texte;
    }

    /// <summary>La date de fin d'un agent (aaaa-mm-jj, comprise) ; vide : sans fin. Une date passée est refusée.</summary>
    private static (DateTime? Expire, string? Erreur) Fin(string? texte)
    {
        if (string.IsNullOrWhiteSpace(texte)) return (null, null);
        if (!DateTime.TryParseExact(texte.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var jour))
            return (null, "date de fin : aaaa-mm-jj");
        var fin = jour.Date.AddDays(1).AddSeconds(-1);
        return fin <= DateTime.UtcNow ? (null, "date de fin deja passee") : (DateTime.SpecifyKind(fin, DateTimeKind.Utc), null);
    }

    /// <summary>Les adresses d'où un agent peut se connecter (IP ou réseau CIDR, séparés par virgules ou espaces) ; vide : toutes.</summary>
    private static (List<string>? Adresses, string? Erreur) Adresses(string? texte)
    {
        var morceaux = (texte ?? "").Split([',', ' ', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (morceaux.Length == 0) return (null, null);
        if (morceaux.Length > 20) return (null, "20 adresses au plus");
        var adresses = new List<string>();
        foreach (var m in morceaux)
        {
            if (System.Net.IPAddress.TryParse(m, out var ip)) adresses.Add(ip.ToString());
            else if (System.Net.IPNetwork.TryParse(m, out var reseau)) adresses.Add(reseau.ToString());
            else return (null, "adresse invalide : " + m);
        }
        return (adresses, null);
    }

    /// <summary>
    /// La session d'un agent IA, par son jeton : agent connu, ni suspendu ni échu, connecté depuis une de
    /// ses adresses, entreprise active qui autorise les agents. Sinon, le motif du refus. L'usage est noté.
    /// </summary>
    private (Identite? Qui, string? Recu) SessionAgent(string jeton, string? adresse, string? cleMachine)
    {
        var condense = Encoding.ASCII.GetBytes(Condense(jeton));
        var compte = Lire().Values.FirstOrDefault(c => c.Agent is { } a && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a.Condense), condense));
        if (compte?.Agent is not { } agent) return (null, "jeton inconnu ou remplace");
        var maintenant = DateTime.UtcNow;
        var refus = !compte.Actif || !Entreprises().TryGetValue(compte.Entreprise, out var entreprise) || !entreprise.Active ? $"entreprise {compte.Entreprise} desactivee"
            : !entreprise.Ia ? $"agents IA non autorises pour l'entreprise {entreprise.Code}"
            : agent.Suspendu ? $"agent {compte.Nom} suspendu"
            : agent.Expire <= maintenant ? $"agent {compte.Nom} arrive a sa date de fin"
            : agent.Adresses is { } permises && !permises.Any(p => AdresseCouverte(p, adresse)) ? $"agent {compte.Nom} hors de ses adresses ({adresse})"
            : null;
        if (refus is not null) return (null, refus);
        // L'usage se note de temps en temps, pas à chaque appel.
        if (agent.Utilise is not { } vu || maintenant - vu > TimeSpan.FromMinutes(5))
            ChangerCompte(compte.Login, c => c.Agent is null ? c : c with { Agent = c.Agent with { Utilise = maintenant } });
        return (new Identite(compte.Login, compte.Nom, compte.Entreprise, false, false, compte.Acces, cleMachine, false, true, null), null);
    }

    /// <summary>Vrai si l'adresse est celle notée, ou dans le réseau noté.</summary>
    private static bool AdresseCouverte(string permise, string? adresse)
    {
        if (!System.Net.IPAddress.TryParse(adresse, out var ip)) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return System.Net.IPNetwork.TryParse(permise, out var reseau) ? reseau.Contains(ip) : System.Net.IPAddress.TryParse(permise, out var seule) && seule.Equals(ip);
    }

    /// <summary>
    /// Connecter un poste : le mot de passe conduit à un jeton de session. Le code de
    /// l'application d'authentification (à six chiffres) est exigé aussi, sauf depuis une
    /// machine de confiance.
    ///
    /// Avec <paramref name="retenir"/>, le poste devient machine de confiance et reçoit le
    /// secret qui le désigne. <paramref name="cleAppareil"/> est la clé publique que ce poste
    /// remet au relais : notée avec le compte, elle lui permet ensuite de se connecter par clé
    /// (<see cref="ConnecterParCle"/>). Depuis un portail rien n'est retenu.
    /// Cinq connexions ratées bloquent le compte cinq minutes (<see cref="_blocages"/>).
    /// </summary>
    public (string? Jeton, string Nom, string? Erreur, string? Appareil) Connecter(string login, string motDePasse, string code, string? appareil = null, string? nomAppareil = null, bool retenir = false, string? cleMachine = null, string? cleAppareil = null, bool portail = false, bool limite = false)
    {
        login = login.Trim();
        code = (code ?? "").Trim().Replace(" ", "", StringComparison.Ordinal);
        // Session limitée, hors portail : elle a son propre circuit.
        if (limite && !portail) return ConnecterSansCode(login, motDePasse, cleMachine);
        if (portail) { appareil = null; retenir = false; cleAppareil = null; }
        if (_blocages.Bloque(login, DateTime.UtcNow))
            return (null, "", "trop d'essais : compte bloque quelques minutes", null);
        var comptes = Lire();
        comptes.TryGetValue(login, out var compte);
        var confiance = code.Length == 0 && appareil is not null && compte?.Appareils?.Any(a => a.Expire > DateTime.UtcNow
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a.Condense), Encoding.ASCII.GetBytes(Condense(appareil)))) == true;
        if (code.Length == 0 && !confiance)
            return (null, "", "code de l'application d'authentification demande (machine inconnue, ou confiance de 30 jours passee)", null);
        // Chaque tentative est comptée : cinq connexions ratées bloquent le compte cinq minutes,
        // et on prévient.
        if (!_blocages.Essayer(login, 5, TimeSpan.FromMinutes(5), DateTime.UtcNow,
            () => Telegram.Soupcon($"bloque:{login}", $"5 connexions ratees pour \"{login}\" : compte bloque 5 minutes (oubli, ou quelqu'un essaie des mots de passe)")))
            return (null, "", "trop d'essais : compte bloque quelques minutes", null);
        var ok = compte is { Actif: true }
              && Entreprises().TryGetValue(compte.Entreprise, out var e) && e.Active
              && CryptographicOperations.FixedTimeEquals(
                  Condenser(motDePasse, Convert.FromBase64String(compte.Sel)), Convert.FromBase64String(compte.Condense))
              && (confiance || ConsommerTotp(compte.Login, compte.SecretTotp, code, out _));
        if (!ok)
            return (null, "", "identifiant, mot de passe ou code incorrect", null);
        _blocages.Reussir(login);
        if (!confiance) _echecsTotp.Reussir(login);

        string? confie = null;
        Func<Compte, Compte>? definir = null;
        // Machine de confiance, si le poste le demande : les plus récentes seulement sont gardées.
        if (!confiance && !portail && retenir)
        {
            confie = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var machine = new Appareil(Condense(confie), nomAppareil ?? "?", DateTime.UtcNow + DureeAppareil);
            definir = x => x with { Appareils = x.Appareils?.Where(a => a.Expire > DateTime.UtcNow).OrderByDescending(a => a.Expire).Take(AppareilsMax - 1).Append(machine).ToList() ?? [machine] };
        }

        // Clé de l'appareil notée avec le compte : le poste pourra ensuite se connecter par elle,
        // sans le mot de passe.
        if ((confiance || retenir) && ClePublique(cleAppareil) is { } clePoste)
        {
            clePoste.Dispose();
            // Une clé par nom de poste : la nouvelle remplace l'ancienne du même nom.
            var nom = nomAppareil ?? "?";
            var nouvelle = new CleAppareil(cleAppareil!, nom, DateTime.UtcNow);
            var avantCle = definir;
            definir = x => (avantCle?.Invoke(x) ?? x) with { Cles = x.Cles?.Where(k => k.Cle != cleAppareil && !Meme(k.Nom, nom)).OrderByDescending(k => k.Ajoutee).Take(AppareilsMax - 1).Append(nouvelle).ToList() ?? [nouvelle] };
        }

        if (definir is not null) ChangerCompte(compte!.Login, definir);
        var jeton = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var courte = !confiance && !retenir;
        _sessions[Condense(jeton)] = new SessionOuverte(compte!.Login, DateTime.UtcNow + (courte ? DureeSessionCourte : DureeSession), courte, string.IsNullOrWhiteSpace(cleMachine) ? null : cleMachine, portail, false);
        EnregistrerSessions();
        return (jeton, compte.Nom, null, confie);
    }

    /// <summary>
    /// Connexion sans mot de passe, par la clé d'un appareil déjà noté pour le compte : le poste
    /// signe de sa clé privée <see cref="EtiquetteCle"/>, le défi et l'identifiant, et la
    /// signature est vérifiée avec la clé notée. Un compte bloqué le reste par ce chemin aussi.
    /// </summary>
    public (string? Jeton, string Nom, string? Erreur) ConnecterParCle(string login, string cle, byte[] defi, string signature, string? cleMachine = null)
    {
        login = login.Trim();
        var comptes = Lire();
        if (_blocages.Bloque(login, DateTime.UtcNow)
            || !comptes.TryGetValue(login, out var compte) || !compte.Actif
            || !Entreprises().TryGetValue(compte.Entreprise, out var entreprise) || !entreprise.Active
            || compte.Cles?.Any(k => k.Cle == cle) != true
            || !SignatureValide(cle, [.. EtiquetteCle, .. defi, .. Encoding.UTF8.GetBytes(login)], signature))
            return (null, "", "connexion par l'appareil refusee : se connecter avec le mot de passe");
        var jeton = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // Fermeture glissante comme la connexion par mot de passe : le temps du poste, pas du lien.
        _sessions[Condense(jeton)] = new SessionOuverte(compte.Login, DateTime.UtcNow + DureeSession, false, string.IsNullOrWhiteSpace(cleMachine) ? null : cleMachine, false, false);
        EnregistrerSessions();
        return (jeton, compte.Nom, null);
    }

    /// <summary>La clé publique d'un appareil telle que remise au relais, ou null si elle ne vaut rien (base64 ou nid de clé en panne). À jeter par l'appelant.</summary>
    private static ECDsa? ClePublique(string? spki)
    {
        if (string.IsNullOrWhiteSpace(spki)) return null;
        var cle = ECDsa.Create();
        try { ClePc.ImporterCanonique(cle, Convert.FromBase64String(spki!)); return cle; }
        catch (Exception e) when (e is FormatException or CryptographicException) { cle.Dispose(); return null; }
    }

    /// <summary>La signature, vérifiée avec la clé publique de l'appareil (<see cref="ClePublique"/>).</summary>
    private static bool SignatureValide(string spki, byte[] donnees, string signature)
    {
        using var cle = ClePublique(spki);
        try { return cle is not null && cle.VerifyData(donnees, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Les machines de confiance encore valables d'un compte, avec leur date de fin, et ses clés
    /// d'appareil. Avec <paramref name="retirer"/>, les unes et les autres sont effacées (un
    /// appareil perdu, par exemple).
    /// </summary>
    public (string? Erreur, string Details) Appareils(string login, bool retirer)
    {
        using var verrou = VerrouillerComptes();
        var comptes = Lire();
        if (!comptes.TryGetValue(login.Trim(), out var c)) return ("compte " + login + " inconnu", "");
        if (retirer) { comptes[c.Login] = c with { Appareils = null, Cles = null }; Ecrire(comptes); return (null, c.Login + " : machines de confiance et cles d'appareil retirees"); }
        var lignes = (c.Appareils ?? []).Where(a => a.Expire > DateTime.UtcNow).Select(a => $"machine de confiance  {a.Nom,-24} jusqu'au {a.Expire:yyyy-MM-dd}")
            .Concat((c.Cles ?? []).Select(k => $"cle d'appareil        {k.Nom,-24} depuis le {k.Ajoutee:yyyy-MM-dd}")).ToList();
        return (null, lignes.Count == 0 ? c.Login + " : aucun appareil" : string.Join('\n', lignes));
    }

    /// <summary>Le compte derrière un jeton de session (ou d'agent IA), ou null.</summary>
    public Identite? Session(string? jeton) => Session(jeton, null, null).Item1;

    /// <summary>
    /// Même chose, avec l'adresse et la clé de la machine présente : un jeton d'agent IA passe
    /// par <see cref="SessionAgent"/>, qui peut rendre en plus un texte.
    /// </summary>
    public (Identite? Qui, string? Recu) Session(string? jeton, string? adresse, string? cleMachine)
        => jeton?.StartsWith(PrefixeAgent, StringComparison.Ordinal) == true ? SessionAgent(jeton, adresse, cleMachine) : (SessionOuverteDe(jeton), null);

    private Identite? SessionOuverteDe(string? jeton)
    {
        if (jeton is null || !_sessions.TryGetValue(Condense(jeton), out var session)) return null;
        if ((session.Limite ? session.Expire <= Maintenant() : session.Expire < DateTime.UtcNow) || !Lire().TryGetValue(session.Login, out var compte) || !compte.Actif || !Entreprises().TryGetValue(compte.Entreprise, out var entreprise) || !entreprise.Active || (session.Limite && !SansCodePermis(compte, entreprise)))
        {
            _sessions.TryRemove(Condense(jeton), out _);
            EnregistrerSessions();
            return null;
        }
        // Session limitée : ni administration ni accès, et pas de fermeture glissante.
        if (session.Limite)
            return new Identite(compte.Login, compte.Nom, compte.Entreprise, false, false, Array.Empty<Acces>(), session.Cle, false, false, SessionLimitee.Identifiant(Condense(jeton)));
        // Fermeture glissante sur le temps passé, pas sur le nombre d'appels : chaque visite
        // repousse la fin de session (courte ou longue). Écrite sur disque de temps en temps
        // seulement, sauf fermeture ci-dessus : pour qu'un redémarrage ne renvoie pas tout
        // le monde à sa page de connexion.
        _sessions[Condense(jeton)] = session with { Expire = DateTime.UtcNow + (session.Courte ? DureeSessionCourte : DureeSession) };
        if (DateTime.UtcNow - _sessionsEcrites > TimeSpan.FromMinutes(5)) EnregistrerSessions();
        return new Identite(compte.Login, compte.Nom, compte.Entreprise, compte.Admin, compte.Super, compte.Acces, session.Cle, session.Portail, false, null);
    }

    private static byte[] Condenser(string motDePasse, byte[] sel)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(motDePasse), sel, Iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Le code de l'application d'authentification, TOTP (RFC 6238), le standard des
    /// authentificateurs : HMAC-SHA1, pas de 30 secondes, six chiffres. La période précédente,
    /// la courante et la suivante sont bonnes, pour le décalage d'horloge normal.
    /// </summary>
    public static bool CodeValide(string secret, string code)
    {
        if (code.Length != 6 || !code.All(char.IsAsciiDigit)) return false;
        var periode = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        var cle = DeBase32(secret);
        for (var decalage = periode - 1; decalage <= periode + 1; decalage++)
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(cle, decalage)), Encoding.ASCII.GetBytes(code)))
                return true;
        return false;
    }

    /// <summary>
    /// Le code d'une période (RFC 4226/6238) : HMAC-SHA1 sur le compteur, troncature dynamique,
    /// six chiffres.
    /// </summary>
    public static string Code(byte[] cle, long periode)
    {
        Span<byte> compteur = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(compteur, periode);
        var hash = HMACSHA1.HashData(cle, compteur);
        var decalage = hash[^1] & 0x0F;
        var valeur = ((hash[decalage] & 0x7F) << 24) | (hash[decalage + 1] << 16) | (hash[decalage + 2] << 8) | hash[decalage + 3];
        return (valeur % 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>La clé à transmettre à l'application d'authentification : base32, sans remplissage.</summary>
    public static string Base32(byte[] octets)
    {
        var texte = new StringBuilder();
        var lot = 0; var bits = 0;
        foreach (var octet in octets)
        {
            lot = (lot << 8) | octet; bits += 8;
            for (; bits >= 5; bits -= 5) texte.Append(Alphabet[(lot >> (bits - 5)) & 0x1F]);
        }
        if (bits > 0) texte.Append(Alphabet[(lot << (5 - bits)) & 0x1F]);
        return texte.ToString();
    }

    /// <summary>L'inverse : tolère minuscules, espaces et remplissage.</summary>
    public static byte[] DeBase32(string texte)
    {
        var octets = new List<byte>();
        var lot = 0; var bits = 0;
        foreach (var c in texte.ToUpperInvariant().Where(c => c != '=' && c != ' '))
        {
            lot = (lot << 5) | Alphabet.IndexOf(c); bits += 5;
            if (bits >= 8) { octets.Add((byte)(lot >> (bits - 8))); bits -= 8; }
        }
        return [.. octets];
    }

    /// <summary>Le logo d'une entreprise : octets et horodatage (on ne renvoie que s'il a changé), ou rien.</summary>
    public (byte[] Octets, string Horodatage)? LogoDe(string entreprise)
    {
        var nom = Entreprises().GetValueOrDefault(entreprise)?.Logo;
        if (nom is null) return null;
        var octets = Logos.Lire(nom);
        return octets is null ? null : (octets, nom);
    }

    /// <summary>Même chose pour une demande du site : le logo de la propre entreprise de qui fait la demande.</summary>
    public Reponse LogoPour(Identite qui, string? connu)
    {
        if (LogoDe(qui.Entreprise) is not { } logo)
            return new Reponse { Ok = true };    // pas de logo
        var (octets, horodatage) = logo;
        return horodatage == connu
            ? new Reponse { Ok = true, Executable = horodatage }    // inchangé : pas d'octets
            : new Reponse { Ok = true, Executable = horodatage, Contenu = Convert.ToBase64String(octets) };
    }

    /// <summary>Le logo d'une entreprise, normalisé avant d'être écrit ; vide, il est retiré. Les logos qui ne servent plus partent.</summary>
    private string? ChangerLogo(string entreprise, string? base64)
    {
        var entreprises = Entreprises();
        if (!entreprises.TryGetValue(entreprise, out var cible)) return "entreprise inconnue : " + entreprise;
        string? horodatage = null;
        if (!string.IsNullOrEmpty(base64))
        {
            byte[] reçu;
            try { reçu = Convert.FromBase64String(base64); }
            catch (FormatException) { return "logo illisible"; }
            var (octets, erreurLogo) = Logos.Normaliser(reçu);
            if (octets is null) return erreurLogo;
            horodatage = Logos.Ecrire(octets);
        }
        entreprises[cible.Code] = cible with { Logo = horodatage };
        EcrireEntreprises(entreprises);
        Logos.Garder(entreprises.Values.Select(x => x.Logo).OfType<string>());
        return null;
    }

    private string FichierDemandes => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_fichier))!, "demandes.json");

    /// <summary>Les demandes de compte en attente, rangées à côté du fichier des comptes.</summary>
    public Dictionary<string, DemandeCompte> Demandes()
        => Stockage.Courant.LireDictionnaire<DemandeCompte>("demandes", FichierDemandes);
    private void EcrireDemandes(Dictionary<string, DemandeCompte> demandes)
        => Stockage.Courant.EcrireDictionnaire("demandes", FichierDemandes, demandes);

    /// <summary>
    /// Une demande de compte depuis l'extérieur : elle est enregistrée, un responsable la
    /// valide plus tard. Le mot de passe est gardé condensé avec son sel, la clé de
    /// l'application d'authentification est vérifiée par un code. Une adresse qui a déjà un
    /// compte est refusée ; une demande pour la même adresse remplace l'ancienne.
    /// Au-delà de <see cref="DemandesMax"/> demandes en attente, on refuse de nouvelles
    /// adresses (renouveler une demande existante reste permis).
    /// </summary>
    public string? Demander(string email, string nom, string entreprise, string message, string motDePasse, string secret, string code)
    {
        var courriel = Email(email);
        if (courriel is null) return "adresse e-mail invalide";
        nom = nom.Trim(); entreprise = entreprise.Trim(); message = message.Trim();
        if (nom.Length is 0 or > 64 || entreprise.Length is 0 or > 64 || message.Length > 500)
            return "nom et entreprise obligatoires (64 caracteres au plus), message de 500 caracteres au plus";
        if (motDePasse.Length < 10) return "mot de passe d'au moins 10 caracteres";
        if (secret.Length < 26 || !secret.All(Alphabet.Contains)) return "cle de l'application d'authentification invalide";
        if (!CodeValide(secret, code)) return "code de l'application d'authentification incorrect : ajouter la cle, puis saisir le code affiche";
        if (Lire().ContainsKey(courriel)) return "un compte existe deja pour cette adresse : se connecter (ou demander a son administrateur)";
        var demandes = Demandes();
        if (!demandes.ContainsKey(courriel) && demandes.Count >= DemandesMax) return "trop de demandes en attente : reessayer plus tard";
        var sel = RandomNumberGenerator.GetBytes(16);
        demandes[courriel] = new DemandeCompte(courriel, nom, entreprise, message, Convert.ToBase64String(sel), Convert.ToBase64String(Condenser(motDePasse, sel)), secret, DateTime.UtcNow);
        EcrireDemandes(demandes);
        return null;
    }

    /// <summary>Les demandes en attente que ce compte peut voir : celles de son entreprise, par code ou par nom (super : toutes). Triées plus anciennes d'abord.</summary>
    public IEnumerable<DemandeCompte> DemandesVisibles(Identite qui)
    {
        var son = Entreprises().GetValueOrDefault(qui.Entreprise);
        return Demandes().Values
            .Where(d => qui.Super || Meme(d.Entreprise, qui.Entreprise) || son is not null && Meme(d.Entreprise, son.Nom))
            .OrderBy(d => d.Date);
    }

    private static string LigneDemande(DemandeCompte d)
        => $"{d.Email,-32} {d.Nom,-24} entreprise : {d.Entreprise,-20} le {d.Date.ToLocalTime():dd/MM/yyyy HH:mm}" + (d.Message.Length > 0 ? "\n    " + d.Message.ReplaceLineEndings(" ") : "");
}
