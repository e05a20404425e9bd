using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// Migrations de clé des PC, côté concentrateur (migrations-cles.json). Un PC qui annonce une nouvelle clé avec la marque
/// « migre:ancienne-cle:date:signature:s|u » (ou « migre-u:ancienne-cle:date:signature » pour la clé d'une personne passée
/// au service) reprend la fiche de l'ancien ID si l'ancienne clé, connue du carnet pour cet ID, a signé la nouvelle
/// (voir <see cref="MigrationCle"/>). Jusqu'à <see cref="Fin"/> la migration s'applique d'elle-même ; ensuite, ou quand le
/// fichier est illisible (sa fin est alors passée), elle attend un administrateur VALTAVIO (rattachement). Une migration
/// refusée bloque les deux ID ; une migration confirmée range l'ancien ID parmi les clés d'avant, refusées si elles reviennent.
/// </summary>
public sealed class MigrationsCles
{
    /// <summary>Verdict rendu au PC dans l'acquittement de son annonce.</summary>
    public enum Statut { Aucune, Attente, Acceptee }

    /// <summary>Un changement d'ID : ancienne et nouvelle clé, date, clé d'un profil d'utilisateur, transfert vers le service.</summary>
    public sealed record Migration(string AncienId, string NouvelId, string AncienneCle, string NouvelleCle, DateTime Date,
        bool CleUtilisateur = false, bool Transfert = false);

    /// <summary>Une migration qui n'a pas pu s'appliquer, gardée pour un rattachement à la main.</summary>
    public sealed record Tentative(string AncienId, string NouvelId, string AncienneCle, string NouvelleCle, DateTime Date, string Adresse, string Raison,
        bool CleUtilisateur = false, bool Transfert = false);

    /// <summary>Jugement d'une annonce : statut à rendre, refus, migration à appliquer et alertes à signaler.</summary>
    public sealed record Jugement(Statut Migration, string? Refus, Migration? AAppliquer, IReadOnlyList<string> Alertes);

    /// <summary>Ce que le jugement lit du carnet des PC.</summary>
    public interface ICarnet
    {
        /// <summary>Clé connue pour cet ID, null sinon.</summary>
        string? Cle(string id);
        /// <summary>La fiche de l'ancien ID porte déjà le nouvel ID.</summary>
        bool Deplacee(string ancienId, string nouvelId);
        /// <summary>La fiche de cet ID a la clé d'un profil d'utilisateur, pas encore passée au service.</summary>
        bool CleUtilisateur(string id);
    }

    /// <summary>Durée des migrations automatiques à la création du fichier.</summary>
    static readonly TimeSpan DureeAutomatique = TimeSpan.FromDays(180);
    const int TentativesMax = 200;
    static readonly byte[] Etiquette = "ElneRel-Migration-1"u8.ToArray();

    readonly string _chemin;
    readonly Lock _verrou = new();
    readonly Etat _etat;
    readonly HashSet<string> _enCours = new(StringComparer.Ordinal);

    /// <summary>Lit le fichier ; <paramref name="cles"/> (ID, clé) du carnet sert à relever les fiches dont la clé ne donne pas l'ID.</summary>
    public MigrationsCles(string chemin, IEnumerable<KeyValuePair<string, string>> cles)
    {
        _chemin = chemin;
        var problemes = new List<string>();
        try
        {
            _etat = File.Exists(chemin)
                ? JsonSerializer.Deserialize<Etat>(File.ReadAllText(chemin)) ?? throw new JsonException("fichier vide")
                : new Etat(DateTime.UtcNow + DureeAutomatique, [], [], [], []);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            _etat = new Etat(DateTime.MinValue, [], [], [], []);
            problemes.Add($"migrations des cles illisibles ({e.Message}) : migrations automatiques suspendues, fichier garde a reparer");
        }
        var fausses = cles.Where(c => IdDe(c.Value) != c.Key).Select(c => c.Key).ToList();
        if (fausses.Count > 0)
            problemes.Add($"{fausses.Count} fiche(s) dont la cle ne donne pas l'ID : {string.Join(", ", fausses.Take(10))}");
        Degrade = problemes.Count == 0 ? null : string.Join(" ; ", problemes);
    }

    /// <summary>Fin des migrations automatiques.</summary>
    public DateTime Fin => _etat.Fin;

    /// <summary>Pourquoi les migrations ne sont pas sûres sur ce serveur, null si tout va bien.</summary>
    public string? Degrade { get; }

    /// <summary>Reçoit les alertes graves (clé d'avant revenue).</summary>
    public Action<string>? Alerter { get; set; }

    public IReadOnlyList<Migration> Liste() { lock (_verrou) return [.. _etat.Migrations]; }

    public IReadOnlyCollection<string> Bloques() { lock (_verrou) return [.. _etat.Bloques]; }

    public IReadOnlyList<Tentative> Tentatives() { lock (_verrou) return [.. _etat.Tentatives]; }

    /// <summary>Vrai si cet ID est bloqué (migration refusée).</summary>
    public bool Bloque(string id) { lock (_verrou) return _etat.Bloques.Contains(id); }

    /// <summary>Juge l'annonce signée d'un PC : clé d'avant refusée, ID bloqué refusé, marque de migration vérifiée.</summary>
    public Jugement Juger(Tunnel.Annonce annonce, string adresse, ICarnet carnet)
    {
        var alertes = new List<string>();
        lock (_verrou)
        {
            if (annonce.Id is { } id && _etat.Bloques.Contains(id))
                return new Jugement(Statut.Aucune, "cet ID est bloque : inscription manuelle par le portail", null, alertes);
            if (annonce.Id is { } ancien && _etat.Anciens.Contains(ancien))
            {
                Alerter?.Invoke($"cle d'avant de l'ID {AssistancePonctuelle.Lisible(ancien)} annoncee depuis {adresse} alors que le PC a change de cle : copie de l'ancienne cle ?");
                return new Jugement(Statut.Aucune, "cette cle a ete remplacee : ce PC doit s'annoncer avec sa nouvelle cle", null, alertes);
            }
            if (annonce.Marque is not { } marque || annonce.Id is not { } nouvelId || annonce.Cle is not { } nouvelleCle
                || !(marque.StartsWith("migre:", StringComparison.Ordinal) || marque.StartsWith("migre-u:", StringComparison.Ordinal)))
                return new Jugement(Statut.Aucune, null, null, alertes);

            bool transfert = marque.StartsWith("migre-u:", StringComparison.Ordinal);
            string[] f = marque.Split(':');
            if (f.Length != (transfert ? 4 : 5) || !long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out long date)
                || !transfert && f[4] is not ("s" or "u") || !SignatureValide(f[1], nouvelleCle, f[2] + (transfert ? "u" : f[4]), f[3]))
            {
                alertes.Add($"marque de migration illisible ou mal signee pour l'ID {AssistancePonctuelle.Lisible(nouvelId)} depuis {adresse}");
                return new Jugement(Statut.Aucune, "migration de cle refusee : signature invalide", null, alertes);
            }
            string ancienneCle = f[1], ancienId = IdDe(ancienneCle)!;
            bool cleUtilisateur = !transfert && f[4] == "u";
            if (ancienId == nouvelId) return new Jugement(Statut.Aucune, null, null, alertes);
            if (carnet.Deplacee(ancienId, nouvelId)) return new Jugement(Statut.Acceptee, null, null, alertes);
            if (_etat.Bloques.Contains(ancienId))
                return new Jugement(Statut.Aucune, "l'ID d'avant de ce PC est bloque : inscription manuelle par le portail", null, alertes);
            if (carnet.Cle(ancienId) != ancienneCle) return new Jugement(Statut.Aucune, null, null, alertes);
            if (DateTime.UtcNow > _etat.Fin || _enCours.Contains(ancienId))
            {
                Noter(new Tentative(ancienId, nouvelId, ancienneCle, nouvelleCle, DateTime.UtcNow, adresse,
                    _enCours.Contains(ancienId) ? "migration deja en cours" : "hors migrations automatiques", cleUtilisateur, transfert));
                return new Jugement(Statut.Attente, null, null, alertes);
            }
            _enCours.Add(ancienId);
            var m = new Migration(ancienId, nouvelId, ancienneCle, nouvelleCle, DateTimeOffset.FromUnixTimeSeconds(date).UtcDateTime, cleUtilisateur, transfert);
            return new Jugement(Statut.Acceptee, null, m, alertes);
        }
    }

    /// <summary>Retient la migration appliquée au carnet ; faux si l'un des deux ID a été bloqué entre-temps.</summary>
    public bool Valider(Migration m)
    {
        lock (_verrou)
        {
            _enCours.Remove(m.AncienId);
            if (_etat.Bloques.Contains(m.AncienId) || _etat.Bloques.Contains(m.NouvelId)) return false;
            _etat.Migrations.RemoveAll(x => x.AncienId == m.AncienId);
            _etat.Migrations.Add(m);
            _etat.Tentatives.RemoveAll(t => t.AncienId == m.AncienId);
            Enregistrer();
            return true;
        }
    }

    /// <summary>La migration jugée n'a pas été appliquée : elle reste comme tentative.</summary>
    public void Annuler(Migration m)
    {
        lock (_verrou)
        {
            _enCours.Remove(m.AncienId);
            Noter(new Tentative(m.AncienId, m.NouvelId, m.AncienneCle, m.NouvelleCle, DateTime.UtcNow, "", "non appliquee", m.CleUtilisateur, m.Transfert));
        }
    }

    /// <summary>Le PC s'est présenté avec la nouvelle clé que garde le carnet : l'ancien ID devient une clé d'avant.</summary>
    public void Confirmer(Tunnel.Annonce annonce, string adresse, string? cle)
    {
        lock (_verrou)
        {
            if (cle is null || cle != annonce.Cle) return;
            if (_etat.Migrations.FirstOrDefault(m => m.NouvelId == annonce.Id && m.NouvelleCle == cle) is { } m && _etat.Anciens.Add(m.AncienId))
                Enregistrer();
        }
    }

    /// <summary>Refuse la migration de cet ID (ancien ou nouveau) : les deux ID sont bloqués, la migration reste candidate
    /// au rattachement. Null s'il n'y en a pas.</summary>
    public Migration? Refuser(string id)
    {
        lock (_verrou)
        {
            if (_etat.Migrations.LastOrDefault(m => m.AncienId == id || m.NouvelId == id) is not { } m) return null;
            _etat.Migrations.Remove(m);
            _etat.Anciens.Remove(m.AncienId);
            _etat.Bloques.Add(m.AncienId);
            _etat.Bloques.Add(m.NouvelId);
            Noter(new Tentative(m.AncienId, m.NouvelId, m.AncienneCle, m.NouvelleCle, DateTime.UtcNow, "", "refusee", m.CleUtilisateur, m.Transfert));
            return m;
        }
    }

    /// <summary>La migration qu'a tentée <paramref name="nouvelId"/> sur <paramref name="ancienId"/>, null s'il ne l'a jamais tentée.</summary>
    public Migration? Candidat(string ancienId, string nouvelId)
    {
        lock (_verrou)
            return _etat.Tentatives.LastOrDefault(t => t.AncienId == ancienId && t.NouvelId == nouvelId) is { } t
                ? new Migration(t.AncienId, t.NouvelId, t.AncienneCle, t.NouvelleCle, DateTime.UtcNow, t.CleUtilisateur, t.Transfert)
                : null;
    }

    /// <summary>Le candidat a été rattaché à la main : ses deux ID sont débloqués et la migration retenue.</summary>
    public void Rattacher(Migration candidat)
    {
        lock (_verrou)
        {
            _etat.Tentatives.RemoveAll(t => t.AncienId == candidat.AncienId && t.NouvelId == candidat.NouvelId);
            _etat.Bloques.Remove(candidat.AncienId);
            _etat.Bloques.Remove(candidat.NouvelId);
            _etat.Migrations.RemoveAll(m => m.AncienId == candidat.AncienId);
            _etat.Migrations.Add(candidat);
            _etat.Anciens.Add(candidat.AncienId);
            Enregistrer();
        }
    }

    /// <summary>Retire un ID des clés d'avant ; faux s'il n'en est pas une.</summary>
    public bool RetirerAncien(string id)
    {
        lock (_verrou)
        {
            if (!_etat.Anciens.Remove(id)) return false;
            Enregistrer();
            return true;
        }
    }

    /// <summary>Débloque un ID ; faux s'il n'est pas bloqué.</summary>
    public bool Debloquer(string id)
    {
        lock (_verrou)
        {
            if (!_etat.Bloques.Remove(id)) return false;
            Enregistrer();
            return true;
        }
    }

    void Noter(Tentative t)
    {
        _etat.Tentatives.RemoveAll(x => x.AncienId == t.AncienId && x.NouvelId == t.NouvelId);
        _etat.Tentatives.Add(t);
        if (_etat.Tentatives.Count > TentativesMax) _etat.Tentatives.RemoveRange(0, _etat.Tentatives.Count - TentativesMax);
        Enregistrer();
    }

    /// <summary>Écrit le fichier, sauf s'il était illisible : il reste à réparer.</summary>
    void Enregistrer()
    {
        if (_etat.Fin == DateTime.MinValue) return;
        string tmp = _chemin + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_etat));
        File.Move(tmp, _chemin, overwrite: true);
    }

    static string? IdDe(string cle)
    {
        try { return AssistancePonctuelle.IdDe(Convert.FromBase64String(cle)); }
        catch (FormatException) { return null; }
    }

    /// <summary>L'ancienne clé a signé l'étiquette, la nouvelle clé, la date et le genre (s, u ; u pour un transfert).</summary>
    static bool SignatureValide(string ancienneCle, string nouvelleCle, string dateEtGenre, string signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImporterCanonique(Convert.FromBase64String(ancienneCle));
            byte[] donnees = [.. Etiquette, .. Convert.FromBase64String(nouvelleCle), .. Encoding.ASCII.GetBytes(dateEtGenre)];
            return ecdsa.VerifyData(donnees, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    sealed record Etat(DateTime Fin, List<Migration> Migrations, List<Tentative> Tentatives, HashSet<string> Bloques, HashSet<string> Anciens);
}
