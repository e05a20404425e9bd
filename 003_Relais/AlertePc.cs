using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElneRel.Relais;

/// <summary>
/// Les alertes d'un PC : une ligne signee par la cle du PC, relue et verifiee
/// de l'autre cote.
/// </summary>
public static class AlertePc
{
    /// <summary>
    /// La marque d'une charge d'alerte PC (0x41).
    /// </summary>
    public const byte Marque = 0x41;

    /// <summary>
    /// Les categories existantes.
    /// </summary>
    private static readonly string[] Categories = { Interface };

    private static readonly byte[] Etiquette = "ElneRel-Alerte-Pc-1"u8.ToArray();

    /// <summary>Les alertes deja signalees (categorie et texte).</summary>
    private static readonly ConcurrentDictionary<string, byte> Dites = new();

    /// <summary>
    /// L'ecran qui se fige : l'hote a distance ne recoit plus d'image.
    /// </summary>
    public const string Interface = "interface";

    /// <summary>
    /// Longueur maximale du texte d'une alerte.
    /// </summary>
    public const int TexteMax = 300;

    /// <summary>
    /// Envoi de la ligne signee ; branche par le service.
    /// </summary>
    public static Func<string, System.Threading.CancellationToken, Task>? Envoyer { get; set; }

    /// <summary>
    /// Signale une alerte d'une categorie connue, une seule fois par texte,
    /// en tache de fond.
    /// </summary>
    public static void Signaler(string categorie, string texte)
    {
        var envoyer = Envoyer;
        if (envoyer == null || Array.IndexOf(Categories, categorie) < 0
            || Dites.Count > 50
            || !Dites.TryAdd(categorie + "|" + texte, 0)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                using (var cleClient = ChiffrementBout.CleClient())
                using (var delai = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                    await envoyer(Ligne(AssistancePonctuelle.IdDe(cleClient.ExportSubjectPublicKeyInfo()),
                            categorie, texte, DateTime.UtcNow, cleClient),
                        delai.Token);
            }
            catch (Exception)
            {
                // Le point est perdu : il pourra etre signale de nouveau.
                Dites.TryRemove(categorie + "|" + texte, out _);
            }
        });
    }

    /// <summary>Sans retour à la ligne, sans caractère de contrôle, borné : le
    /// texte d'un PC ne doit pas sortir de sa ligne.</summary>
    public static string Nettoyer(string texte)
    {
        var filtre = new string(texte.Select(c =>
            char.IsControl(c) || char.IsSurrogate(c) || c is '\u2028' or '\u2029' ? ' ' : c).ToArray()).Trim();
        return filtre.Length > TexteMax ? filtre[..TexteMax] : filtre;
    }

    /// <summary>Une ligne : l'ID, la catégorie, le texte en base64 et
    /// l'horodatage, signés par la clé du PC.</summary>
    public static string Ligne(string id, string categorie, string texte, DateTime maintenant,
                               System.Security.Cryptography.ECDsa cle)
    {
        var charge = $"ALERTE {id} {categorie} {Convert.ToBase64String(Encoding.UTF8.GetBytes(Nettoyer(texte)))} " +
                     new DateTimeOffset(maintenant, TimeSpan.Zero).ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        return LigneSignee.Ligne(Etiquette, charge, cle);
    }

    /// <summary>La charge valide ou null : la clé du PC doit être connue, la
    /// signature juste et l'horodatage frais.</summary>
    public static (string Id, string Categorie, string Texte)? Lire(
        string? ligne, Func<string, string?> clePc, DateTime maintenant)
    {
        var d = ligne?.Trim().Split(' ');
        if (d is not ["ALERTE", var id, var cat, var enb64, var quand, var signature]) return null;
        if (System.Array.IndexOf(Categories, cat) < 0 || enb64.Length > 1800
            || !long.TryParse(quand, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var epoch)
            || epoch > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            return null;
        if ((DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime - maintenant).Duration() >
            EtatPc.Fraicheur) return null;
        if (clePc(id) is not { } cle) return null;
        try
        {
            var texte = Encoding.UTF8.GetString(Convert.FromBase64String(enb64));
            return texte.Length is > 0 and <= TexteMax && Nettoyer(texte) == texte &&
                   LigneSignee.Verifier(Etiquette, string.Join(' ', d[..5]), signature, cle, id)
                ? (id, cat, texte) : null;
        }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>La retenue : une alerte par PC et par catégorie toutes les
    /// vingt-quatre heures, pour 5000 entrées au plus.</summary>
    public sealed class Retenue
    {
        public const int EntreesMax = 5000;
        private static readonly TimeSpan Delai = TimeSpan.FromHours(24);
        private readonly Func<DateTime> _maintenant;
        private readonly System.Collections.Generic.Dictionary<string, DateTime> _dites;
        private readonly Lock _verrou;
        public Retenue(Func<DateTime>? maintenant = null)
        {
            _maintenant = maintenant ?? (() => DateTime.UtcNow);
            _dites = new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.Ordinal);
            _verrou = new Lock();
        }

        public bool Passer(string id, string categorie)
        {
            lock (_verrou)
            {
                var t = _maintenant();
                var cle = id + "|" + categorie;
                if (_dites.TryGetValue(cle, out var quand) && t - quand < Delai) return false;
                if (_dites.Count >= EntreesMax)
                {
                    foreach (var pourri in _dites.Where(d => t - d.Value >= Delai).Select(d => d.Key).ToList())
                        _dites.Remove(pourri);
                    if (_dites.Count >= EntreesMax) return false;
                }
                _dites[cle] = t;
                return true;
            }
        }
    }
}
