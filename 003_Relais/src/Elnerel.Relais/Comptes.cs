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

        using var lock_ = VerrouillerComptes();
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
        using var verou = VerrouillerComptes();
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

    private string FichierDemandes => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ahj))!, "demandes.json");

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
