using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ElneRel.Relais;

/// <summary>
/// La personne d'assistance du PC :
/// (1) tient a jour le code du PC, qui roule par paliers de 15 minutes ; un code
/// choisi ou tire a la main repart pour un palier complet.
/// (2) retire le code quand la page n'a pas lu l'etat depuis 15 minutes, sauf
/// intervention en cours sur ce PC.
/// (3) applique le reglage « accord pour l'aide a distance » et l'annonce.
/// </summary>
public sealed class PersonneAgent : IPersonne
{
    public static readonly TimeSpan Rotation = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan SansPage = TimeSpan.FromMinutes(15);

    private readonly Func<DateTime> _maintenant;
    private readonly ICodePc _code;
    private readonly Func<string?, DateTime, string?, EtatAide> _lire;
    private readonly Lock _verrou = new();
    private DateTime _prochain;
    private DateTime _derniereLecture = DateTime.MinValue;

    public PersonneAgent(Func<DateTime>? maintenant = null, ICodePc? code = null,
                         Func<string?, DateTime, string?, EtatAide>? lire = null)
    {
        _maintenant = maintenant ?? (() => DateTime.UtcNow);
        _code = code ?? new CodePc();
        _lire = lire ?? LireEtat;
    }

    /// <summary>
    /// Tourne tant que le service tourne : toutes les cinq secondes, la
    /// rotation et la garde sans page sont reexaminees.
    /// </summary>
    public async Task TournerAsync(CancellationToken jeton)
    {
        while (!jeton.IsCancellationRequested)
        {
            Tourner();
            await Task.Delay(TimeSpan.FromSeconds(5), jeton).ConfigureAwait(false);
        }
    }

    internal void Tourner()
    {
        lock (_verrou)
        {
            // Avant le premier tirage (service venant de demarrer) : on laisse
            // la premiere lecture de l'etat le faire.
            if (_code.Code == null)
                return;
            DateTime maintenant = _maintenant();
            // Garde : plus de lecture depuis 15 minutes => on retire le code,
            // sauf intervention en cours sur ce PC.
            if (maintenant - _derniereLecture > SansPage && !_code.InterventionEnCours)
            {
                _code.Retirer();
                return;
            }
            if (maintenant >= _prochain)
            {
                _code.Tirer();
                _prochain = maintenant + Rotation;
            }
        }
    }

    public EtatAide Etat()
    {
        string? code;
        lock (_verrou)
        {
            DateTime maintenant = _maintenant();
            _derniereLecture = maintenant;
            // Premier contact : on tire le premier code pour que la page puisse
            // l'afficher sans attendre le prochain palier.
            if (_code.Code == null && _code.Blocage == null)
            {
                _code.Tirer();
                _prochain = maintenant + Rotation;
            }
        }
        Tourner();
        code = _code.Code;
        return _lire(code, _prochain, code == null ? _code.Blocage ?? "pas de code pour le moment" : null);
    }

    /// <summary>Vraie personne d'assistance : le reglage du PC et les techniciens connectes.</summary>
    private static EtatAide LireEtat(string? code, DateTime prochain, string? raison)
    {
        var reglage = RegleAccord.Pc.Courant ?? ReglageAccord.Defaut;
        return new EtatAide(code, prochain, TechniciensConnectes.BloqueJusque?.ToUniversalTime(),
                            RegleAccord.Pc.RefusJusqua, reglage.Actif, reglage.Secondes, AssistancePonctuelle.InterventionEnCours, ModeAppel.Appartenance,
                            TechniciensConnectes.Liste().Select(t => new EtatAide.Connecte(
                                t.Cle, t.Nom, t.Entreprise, t.Depuis.ToUniversalTime(), t.ParCode)).ToArray(),
                            AssistancePonctuelle.CodesGardes.Where(g => g.Code != code && !g.Revoque)
                                .Select(g => new EtatAide.Garde(g.Code, g.Technicien, g.Fin)).ToArray(),
                            raison, reglage.RefuserSansReponse);
    }

    /// <summary>Nouveau palier, code frais, tire tout de suite.</summary>
    public void NouveauCode()
    {
        lock (_verrou)
        {
            _code.Tirer(codeManuel: true, forcerPalier: true);
            _prochain = _maintenant() + Rotation;
        }
    }

    /// <summary>Un code choisi depuis la page : la rotation repart pour un palier complet.</summary>
    public bool ChoisirCode(string chiffres)
    {
        lock (_verrou)
        {
            if (!_code.Choisir(chiffres))
                return false;
            _prochain = _maintenant() + Rotation;
            return true;
        }
    }

    public void Revoquer(string code) => AssistancePonctuelle.Revoquer(code);

    public void Bloquer(TimeSpan duree) => TechniciensConnectes.Bloquer(duree);

    public void Debloquer() => TechniciensConnectes.Debloquer();

    public void LeverRefus()
    {
        RegleAccord.Pc.Lever();
        EtatPc.Annoncer();
    }

    /// <summary>Coupe la session active d'un technicien par son jeton stable.</summary>
    public void Terminer(string cle) => TechniciensConnectes.Couper(cle);

    public void Accord(bool actif, int secondes, bool refuserSansReponse = false)
    {
        if (RegleAccord.Pc.Appliquer(new ReglageAccord(actif, secondes,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(), refuserSansReponse)))
            EtatPc.Annoncer();
    }
}

/// <summary>
/// Relaie vers Telegram la demande d'aide d'un PC (ID et code) apres
/// verification de sa signature, avec des limites par adresse, par PC et par
/// entreprise.
/// </summary>
public sealed class AideTelegram
{
    private readonly AnnuaireConcentrateur _annuaire;
    private readonly Comptes _comptes;
    private readonly Func<string?> _discussion3Ctec;
    private readonly Func<string, string, CancellationToken, Task<string?>> _envoyer;
    private readonly DemandeTelegram.Limites _limites = new(3, 20);
    private readonly DemandeTelegram.LimitesHorsCarnet _horsCarnet =
        new(3, FautesMax, 30);

    /// <summary>
    /// Le groupe de limites quand le PC de la demande d'aide n'est pas au carnet.
    /// </summary>
    public const string GroupeHorsCarnet = "(hors carnet)";
    private readonly Func<DateTime> _maintenant;


    /// <summary>
    /// Demandes refusees depuis une meme adresse sur une heure au-dela
    /// desquelles l'adresse est refusee.
    /// </summary>
    public const int FautesMax = 10;

    /// <summary>
    /// Nombre d'adresses suivies au plus par le compteur de fautes.
    /// </summary>
    public const int AdressesMax = 10000;
    private readonly CompteurFenetre _fautes;

    /// <param name="discussion3Ctec">La discussion de VALTAVIO, quand l'entreprise
    /// du PC n'en a pas.</param>
    /// <param name="envoyer">Envoi du texte a la discussion indiquee ; null si
    /// l'envoi a reussi, sinon le motif de l'echec.</param>
    /// <param name="horloge">L'heure, en place du temps reel dans les tests.</param>
    public AideTelegram(AnnuaireConcentrateur annuaire, Comptes comptes,
        Func<string?> discussion3Ctec,
        Func<string, string, CancellationToken, Task<string?>> envoyer,
        Func<DateTime>? horloge = null)
    {
        _annuaire = annuaire;
        _comptes = comptes;
        _discussion3Ctec = discussion3Ctec;
        _envoyer = envoyer;
        _maintenant = horloge ?? (() => DateTime.UtcNow);
        _fautes = new CompteurFenetre(TimeSpan.FromHours(1), AdressesMax, horloge);
    }

    /// <summary>
    /// L'adresse comme cle de compteur : une adresse IPv6 se reduit a son
    /// prefixe /64, une adresse IPv4 se compare telle quelle.
    /// </summary>
    public static string CleAdresse(string adresse)
    {
        return CleAdresse(adresse, 64);
    }

    /// <summary>
    /// Comme <see cref="CleAdresse(string)"/>, avec la longueur de prefixe IPv6
    /// indiquee.
    /// </summary>
    public static string CleAdresse(string adresse, int prefixe)
    {
        if (!System.Net.IPAddress.TryParse(adresse, out var ip)) return adresse;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return ip.ToString();
        var octets = ip.GetAddressBytes();
        System.Array.Clear(octets, prefixe / 8, 16 - (prefixe / 8));
        return new System.Net.IPAddress(octets).ToString() + "/" + prefixe;
    }

    private void Faute(string adresse) => _fautes.Ajouter(adresse);

    private bool TropDeFautes(string adresse) => _fautes.Atteint(adresse, FautesMax);

    /// <summary>
    /// Verifie la discussion en y envoyant un message d'annonce au nom de
    /// l'entreprise ; renvoie le motif de l'echec, ou null.
    /// </summary>
    public static async Task<string?> VerifierDiscussionAsync(string chat, string entreprise,
        Func<string, string, CancellationToken, Task<string?>> envoyer, CancellationToken jeton)
    {
        var manque = await envoyer(chat, "ElneRel Remote : cette discussion recevra les demandes d'aide des PC de "
                                         + DemandeTelegram.Nom(entreprise, false) + ".", jeton).ConfigureAwait(false);
        return manque != null ? "discussion non enregistree : " + manque : null;
    }

    /// <summary>
    /// Le code remplace par des etoiles dans le texte, tel quel ou groupe en
    /// deux blocs de trois chiffres.
    /// </summary>
    public static string Masquer(string texte, string code) =>
        texte.Replace(code, "******", StringComparison.Ordinal)
             .Replace(code[..3] + " " + code[3..], "*** ***", StringComparison.Ordinal);

    public async Task<Reponse> TraiterAsync(Requete r, string adresseReelle, CancellationToken jeton)
    {
        var adresse = CleAdresse(adresseReelle);
        if (TropDeFautes(adresse))
            return Reponse.Echec("trop de demandes refusees depuis cette adresse : reessayez dans une heure");

        var d = DemandeTelegram.Lire(r.Texte);
        if (d is null)
        {
            Faute(adresse);
            return Reponse.Echec("demande mal formee (message de 300 caracteres au plus, sans lien)");
        }
        var maintenant = _maintenant();
        if (DemandeTelegram.HeureRefusee(d, maintenant) is { } mauvaiseHeure)
            return Reponse.Echec(mauvaiseHeure);

        var lisible = AssistancePonctuelle.Lisible(d.Id);
        if (_annuaire.PcPourAide(d.Id) is not (var pcCle, var pcNom, var pcEntreprise) ||
            !DemandeTelegram.SignatureValide(pcCle, d, r.Arguments))
        {
            Faute(adresse);
            Telegram.Soupcon(new[] { "aide-telegram:" + adresse, "aide-telegram:" + CleAdresse(adresseReelle, 48) }, $"demande d'aide par Telegram refusee pour l'ID {lisible} : PC inconnu, cle ou signature fausse (depuis {adresseReelle})");
            return Reponse.Echec("demande refusee : ce PC n'est pas reconnu par le serveur");
        }
        var entreprises = _comptes?.Entreprises();
        var entreprise = pcEntreprise is null ? null : entreprises?.GetValueOrDefault(pcEntreprise);
        if (entreprise is { Active: false })
            entreprise = null;
        var horsCarnet = entreprise is null;
        if (horsCarnet)
        {
            var espace3ctec = entreprises?.GetValueOrDefault("valtavio");
            if (espace3ctec is not null && !Comptes.AccepteHorsCarnet(espace3ctec))
                return Reponse.Echec("les demandes d'aide des PC hors carnet ne sont pas acceptees : donnez l'ID et le code au technicien");
        }
        var nom = entreprise?.Nom ?? "hors carnet";
        var destination = entreprise?.Telegram;
        // La discussion de l'entreprise prime ; a defaut, celle de VALTAVIO.
        var destinataire = entreprise?.Nom ?? "valtavio";
        if (destination is null)
        {
            destination = _discussion3Ctec();
            destinataire = entreprises?.GetValueOrDefault("valtavio")?.Nom ?? "VALTAVIO";
        }
        if (destination is null)
            return Reponse.Echec("aucun destinataire configure pour les demandes d'aide de ce PC");

        // Limites par PC et par entreprise, hors carnet compris.
        var groupe = entreprise?.Code ?? GroupeHorsCarnet;
        switch (_limites.Juger(d.Id, d.Code, groupe, maintenant, !horsCarnet))
        {
            case DemandeTelegram.Limites.Verdict.DejaEnvoye:
                // Meme code deja envoye : on repond ok sans renvoyer.
                return new Reponse { Ok = true, SortieStandard = destinataire + "\t" + Unix(maintenant) + "\tdeja" };
            case DemandeTelegram.Limites.Verdict.TropPourCePc:
                return Reponse.Echec("3 envois par heure au plus : reessayez plus tard");
            case DemandeTelegram.Limites.Verdict.TropPourLEntreprise:
                Telegram.Soupcon(
                    "aide-telegram-entreprise:" + groupe,
                    "trop de demandes d'aide par Telegram pour l'entreprise " + groupe +
                    " en une heure : les suivantes sont refusees");
                return Reponse.Echec("trop de demandes pour l'entreprise : reessayez plus tard");
        }

        // Hors carnet : une limite par adresse et une limite globale par heure.
        if (horsCarnet)
        {
            var global = _horsCarnet.Juger(adresse, maintenant);
            if (global != DemandeTelegram.LimitesHorsCarnet.Verdict.Envoyer)
            {
                // La demande refusee ne compte pas dans les limites du PC.
                _limites.Annuler(d.Id, groupe, maintenant);
                // Une seule alerte au franchissement du plafond global.
                if (global == DemandeTelegram.LimitesHorsCarnet.Verdict.TropPourTous &&
                    _horsCarnet.Alerter(maintenant))
                    Telegram.Avertir(
                        "⚠\uFE0F Sécurité : limite atteinte pour les demandes d'aide des PC hors carnet (30 par heure) : les suivantes sont refusees pendant l'heure", "general");
                return Reponse.Echec(global == DemandeTelegram.LimitesHorsCarnet.Verdict.TropPourTous
                    ? "trop de demandes en ce moment : reessayez plus tard"
                    : "trop de demandes depuis cette adresse : reessayez plus tard");
            }
        }

        if (await _envoyer(destination, DemandeTelegram.Texte(nom, pcNom!, d, horsCarnet), jeton).ConfigureAwait(false) is { } manque)
        {
            _limites.Annuler(d.Id, groupe, maintenant);
            if (horsCarnet) _horsCarnet.Annuler(adresse, maintenant);
            return Reponse.Echec(manque);
        }

        var note = d.Message is { } texte ? " : « " + Masquer(texte, d.Code) + " »" : "";
        _annuaire.Historiser($"demande d'aide envoyee par Telegram a {destinataire} : PC {pcNom} (ID {lisible}){(horsCarnet ? ", hors carnet" : "")}, code masque{note} (depuis {adresseReelle})", entreprise?.Code ?? "valtavio");
        return new Reponse { Ok = true, SortieStandard = destinataire + "\t" + Unix(maintenant) };
    }

    private static string Unix(DateTime t) =>
        new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToUnixTimeSeconds()
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
}
