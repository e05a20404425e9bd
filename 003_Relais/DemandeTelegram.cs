using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElneRel.Relais;

/// Demande d'aide du logiciel client : ID de 9 chiffres du PC, code de 6 chiffres, date d'expiration du code,
/// message optionnel et heure du PC, le tout signé avec la clé du PC. Le relais vérifie la signature,
/// l'heure et le contenu du message avant d'envoyer.
public static class DemandeTelegram
{
	public const string Etiquette = "ElneRel-Demande-Telegram-1";

	public sealed record Demande(string Id, string Code, long Expire, long Heure, string? Message);

	/// Écart toléré entre l'heure du PC et celle du relais.
	public static readonly TimeSpan Ecart = TimeSpan.FromMinutes(10);

	/// Au-delà de MessageMax caractères, le message est refusé (pas coupé).
	public const int MessageMax = 300;

	/// En tête du texte envoyé pour un PC hors carnet.
	public const string MarqueHorsCarnet = "(PC hors carnet, non vérifié)";

	/// Précède le message de la personne dans le texte envoyé.
	public const string DebutMessage = "Message de la personne : ";

	/// Longueur maximale d'un nom affiché.
	public const int NomMax = 40;

	/// Données signées : étiquette, ID, code, expiration, heure et message, une ligne chacun.
	public static byte[] Donnees(Demande d)
		=> Encoding.UTF8.GetBytes(
			$"{Etiquette}\n{d.Id}\n{d.Code}\n{d.Expire.ToString(CultureInfo.InvariantCulture)}\n{d.Heure.ToString(CultureInfo.InvariantCulture)}\n{d.Message ?? ""}");

	/// Une ligne, champs séparés par des tabulations ; le message est en base 64.
	public static string Ecrire(Demande d)
		=> string.Join('\t', d.Id, d.Code,
			d.Expire.ToString(CultureInfo.InvariantCulture),
			d.Heure.ToString(CultureInfo.InvariantCulture),
			Convert.ToBase64String(Encoding.UTF8.GetBytes(d.Message ?? "")));

	public static Demande? Lire(string? ligne)
	{
		if (ligne == null || ligne.Length > 2048) return null;
		var champs = ligne.Split('\t');
		if (champs.Length != 5 || !Chiffres(champs[0], 9) || !Chiffres(champs[1], 6)
			|| !long.TryParse(champs[2], NumberStyles.None, CultureInfo.InvariantCulture, out var expire)
			|| !long.TryParse(champs[3], NumberStyles.None, CultureInfo.InvariantCulture, out var heure))
			return null;
		string? message;
		try
		{
			message = champs[4].Length == 0
				? null
				: new UTF8Encoding(false, true).GetString(Convert.FromBase64String(champs[4]));
		}
		catch (Exception ex) when (ex is FormatException or ArgumentException) { return null; }
		if (MessageRefuse(message) != null) return null;
		return new Demande(champs[0], champs[1], expire, heure, message);
	}

	private static bool Chiffres(string texte, int n)
		=> texte.Length == n && texte.All(char.IsAsciiDigit);

	/// Motif du refus d'un message, ou null s'il est accepté. Le test porte sur le texte brut puis sur
	/// sa forme normalisée, pour que les variantes pleine largeur ne contournent pas le filtre.
	public static string? MessageRefuse(string? message)
	{
		if (message == null) return null;
		if (message.Length > MessageMax) return $"plus de {MessageMax} caracteres";
		var interdit = TubeService.MessageRefuse(message);
		if (interdit != null) return interdit;
		if (HorsPlanRefuse(message)) return "caractere invalide";
		var aplati = NormaliserTexte(message);
		if (TubeService.MessageRefuse(aplati) != null || HorsPlanRefuse(aplati))
			return "caractere invalide";
		try
		{
			var compact = new string(Date.Replace(aplati, " ").Where(char.IsLetterOrDigit).ToArray());
			return Lien.IsMatch(aplati) || Numero.IsMatch(compact)
				? "pas de lien, d'adresse web ou IP, d'e-mail, de @, de /commande ni de numéro de téléphone"
				: null;
		}
		catch (RegexMatchTimeoutException) { return "message illisible"; }
	}

	/// Refuse les caractères hors plan de base de catégorie format, usage privé ou non attribuée.
	private static bool HorsPlanRefuse(string texte)
	{
		for (var j = 0; j < texte.Length; j++)
			if (char.IsHighSurrogate(texte[j]) && j + 1 < texte.Length && char.IsLowSurrogate(texte[j + 1]))
			{
				switch (char.GetUnicodeCategory(texte, j))
				{
					case UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate
						or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned:
						return true;
				}
				j++;
			}
		return false;
	}

	/// Message vide ou blanc : null ; sinon sans espaces aux bords et avec des fins de ligne "\n".
	public static string Normaliser(string? message)
		=> string.IsNullOrWhiteSpace(message) ? null! : message.Trim().ReplaceLineEndings("\n");

	/// Forme NFKC, points idéographiques ramenés à « . » et espaces regroupés sur chaque ligne.
	/// Le résultat ne sert qu'à vérifier et à afficher.
	public static string NormaliserTexte(string message)
	{
		var t = message.Normalize(NormalizationForm.FormKC)
			.Replace('。', '.').Replace('｡', '.').Replace('．', '.');
		return string.Join('\n', t.Split('\n').Select(l => string.Join(' ',
			l.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))));
	}

	public static (string ClePublique, Demande Demande, string Signature) Signer(
		ECDsa cle, string id, string code, DateTime expire, string? message,
		DateTime? maintenant = null)
	{
		// Le champ du logiciel client ne laisse passer que des chiffres : on ne garde que ceux-ci.
		id = new string(id.Where(char.IsAsciiDigit).ToArray());
		if (!Chiffres(id, 9) || !Chiffres(code, 6))
			throw new InvalidOperationException("pas de code pour le moment");
		if (MessageRefuse(message) is { } refuse)
			throw new InvalidOperationException("message refuse : " + refuse);
		var d = new Demande(id, code, Unix(expire), Unix(maintenant ?? DateTime.UtcNow),
			message);
		return (Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo()), d,
			Convert.ToBase64String(cle.SignData(Donnees(d), HashAlgorithmName.SHA256)));
	}

	private static long Unix(DateTime t)
		=> new DateTimeOffset(DateTime.SpecifyKind(t, t.Kind == DateTimeKind.Unspecified
			? DateTimeKind.Utc : t.Kind)).ToUnixTimeSeconds();

	public static bool SignatureValide(string clePublique, Demande d, string signature)
	{
		if (string.IsNullOrEmpty(clePublique) || string.IsNullOrEmpty(signature)) return false;
		try
		{
			using var cle = ECDsa.Create();
			ClePc.ImporterCanonique(cle, Convert.FromBase64String(clePublique));
			return cle.VerifyData(Donnees(d), Convert.FromBase64String(signature),
				HashAlgorithmName.SHA256);
		}
		catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
	}

	/// L'heure du PC ne s'éloigne pas de plus d'Ecart de celle du relais ; le code n'est pas expiré
	/// et n'expire pas plus d'un jour après maintenant.
	public static string? HeureRefusee(Demande d, DateTime maintenant)
	{
		var ecart = Math.Abs(Unix(maintenant) - d.Heure);
		if (ecart > (long)Ecart.TotalSeconds) return "heure de ce PC trop loin de celle du serveur";
		if (d.Expire <= Unix(maintenant)) return "code expire : envoyez le nouveau code";
		if (d.Expire - Unix(maintenant) > (long)TimeSpan.FromDays(1).TotalSeconds)
			return "expiration du code invalide";
		return null;
	}

	public static string DestinataireAffiche(string appartenance)
		=> TextesCommuns.DestinataireAide(appartenance);

	/// Heure de Paris ; l'heure UTC si le fuseau est introuvable.
	public static DateTime HeureLocale(DateTime utc)
	{
		try
		{
			return TimeZoneInfo.ConvertTimeFromUtc(
				DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris"));
		}
		catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
		{
			return utc;
		}
	}

	public static string Heure(DateTime t) => TextesCommuns.Heure(t);

	/// Texte envoyé : une ligne d'en-tête (entreprise, PC, ID, code et expiration), puis le message aplati.
	public static string Texte(string entreprise, string pc, Demande d, bool horsCarnet = false)
	{
		var expire = Heure(HeureLocale(DateTimeOffset.FromUnixTimeSeconds(d.Expire).UtcDateTime));
		var id = AssistancePonctuelle.Lisible(d.Id);
		var code = d.Code[..3] + " " + d.Code[3..];
		var entete = horsCarnet
			? $"{MarqueHorsCarnet} Demande d'aide - PC non enregistré « {Nom(pc, true)} » (ID {id})"
			  + $" - code {code}, valable jusqu'à {expire}"
			: $"Demande d'aide - {Nom(entreprise)} - PC {Nom(pc)} (ID {id}) - code {code}, valable jusqu'à {expire}";
		if (d.Message is not { } msg || Aplatir(msg) is not { Length: > 0 } apres)
			return entete;
		return entete + "\n" + DebutMessage + apres;
	}

	/// Message sur une seule ligne : texte normalisé, sans guillemets « », lignes non vides jointes par « / ».
	public static string Aplatir(string message)
		=> string.Join(" / ", NormaliserTexte(message)
			.Replace("«", "", StringComparison.Ordinal)
			.Replace("»", "", StringComparison.Ordinal)
			.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

	/// Nom affichable d'au plus NomMax caractères : caractères de contrôle, de format, d'usage privé,
	/// non attribués et guillemets « » remplacés par des espaces ; en mode neutre, aussi . : @ / \.
	public static string Nom(string texte, bool neutre = false)
	{
		var s = new StringBuilder();
		for (var i = 0; i < texte.Length && s.Length < NomMax; i++)
		{
			var car = texte[i];
			if (char.IsHighSurrogate(car) && i + 1 < texte.Length && char.IsLowSurrogate(texte[i + 1]))
			{
				var cat = char.GetUnicodeCategory(texte, i);
				if (cat is not UnicodeCategory.Format and not UnicodeCategory.PrivateUse
					and not UnicodeCategory.OtherNotAssigned)
					s.Append(car).Append(texte[i + 1]);
				i++;
				continue;
			}
			var cate = char.GetUnicodeCategory(car);
			if (char.IsSurrogate(car) || cate is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
				or UnicodeCategory.Control or UnicodeCategory.Format
				or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned ||
				car is '«' or '»' ||
				neutre && car is '.' or ':' or '@' or '/' or '\\')
				s.Append(' ');
			else
				s.Append(cate == UnicodeCategory.SpaceSeparator ? ' ' : car);
		}
		var res = string.Join(' ',
			s.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
		return res.Length > 0 ? res : "?";
	}

	private static readonly Regex Lien = new(
		@"[a-z][a-z0-9+.\-]*://|\b(?:mailto|tel|sms|callto|javascript|vbscript|data|file|tg|intent|ms-[a-z\-]+):|" +
		@"\bwww\.|[\p{L}\p{Nd}_\-]\.\p{L}{2,}|@|(?:^|\s)/\S|\+\s*\d|\b\d{1,3}(?:\.\d{1,3}){3}\b",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
	private static readonly Regex Numero = new(@"\d{9,}",
		RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
	private static readonly Regex Date = new(
		@"\b(?:0?[1-9]|[12]\d|3[01])[/.](?:0?[1-9]|1[0-2])[/.](?:\d{2}|\d{4})\b",
		RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

	/// Limites pour les demandes des PC du carnet : par PC et par entreprise sur une fenêtre d'une heure,
	/// et pas deux fois le même code d'un PC en moins de MemeCode.
	public sealed class Limites
	{
		public enum Verdict { Envoyer, DejaEnvoye, TropPourCePc, TropPourLEntreprise }

		public static readonly TimeSpan Fenetre = TimeSpan.FromHours(1);
		public static readonly TimeSpan MemeCode = TimeSpan.FromMinutes(2);

		private readonly int _parPc;
		private readonly int _parEntreprise;
		private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DateTime>> _pc;
		private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DateTime>> _entreprise;
		private readonly System.Collections.Generic.Dictionary<string, (string Code, DateTime Quand)> _dernier;
		private readonly object _verrou = new();

		public Limites(int parPc = 3, int maxEntreprise = 20)
		{
			_parPc = parPc;
			_parEntreprise = maxEntreprise;
			_pc = new(StringComparer.Ordinal);
			_entreprise = new(StringComparer.OrdinalIgnoreCase);
			_dernier = new(StringComparer.Ordinal);
		}

		public Verdict Juger(string id, string code, string entreprise, DateTime maintenant,
			bool parEntreprise = true)
		{
			lock (_verrou)
			{
				if (_dernier.TryGetValue(id, out var pris) && pris.Code == code
					&& maintenant - pris.Quand < MemeCode)
					return Verdict.DejaEnvoye;
				var pc = DansLaFenetre(_pc, id, maintenant);
				if (pc.Count >= _parPc) return Verdict.TropPourCePc;
				var ent = DansLaFenetre(_entreprise, entreprise, maintenant);
				if (parEntreprise && ent.Count >= _parEntreprise)
					return Verdict.TropPourLEntreprise;
				pc.Add(maintenant);
				ent.Add(maintenant);
				_dernier[id] = (code, maintenant);
				if (_dernier.Count > 10000)
					foreach (var k in _dernier.Where(x => maintenant - x.Value.Quand >= MemeCode).Select(x => x.Key).ToList())
						_dernier.Remove(k);
				return Verdict.Envoyer;
			}
		}

		public void Annuler(string id, string entreprise, DateTime quand)
		{
			lock (_verrou)
			{
				if (_pc.TryGetValue(id, out var lp)) lp.Remove(quand);
				if (_entreprise.TryGetValue(entreprise, out var le)) le.Remove(quand);
				if (_dernier.TryGetValue(id, out var d) && d.Quand == quand)
					_dernier.Remove(id);
			}
		}

		private static System.Collections.Generic.List<DateTime> DansLaFenetre(
			System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DateTime>> table, string cle,
			DateTime maintenant)
		{
			if (!table.TryGetValue(cle, out var liste))
			{
				// Au-delà de 10000 entrées, on retire celles dont toutes les dates sont sorties de la fenêtre.
				if (table.Count > 10000)
					foreach (var k in table.Where(x => x.Value.All(
						t => maintenant - t >= Fenetre)).Select(x => x.Key).ToList())
						table.Remove(k);
				table[cle] = liste = new();
			}
			liste.RemoveAll(t => maintenant - t >= Fenetre);
			return liste;
		}
	}

	/// Limites pour les demandes HORS CARNET (dépannage ponctuel) : par adresse à l'heure et au jour,
	/// et pour l'ensemble des adresses à l'heure.
	public sealed class LimitesHorsCarnet
	{
		public enum Verdict { Envoyer, TropPourCetteAdresse, TropPourCeJour, TropPourTous }

		private readonly int _parAdresseHeure;
		private readonly int _parAdresseJour;
		private readonly int _toutHeure;
		private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DateTime>> _adresses;
		private readonly System.Collections.Generic.List<DateTime> _tout;
		private DateTime? _alerte;
		private readonly object _verrou = new();

		public LimitesHorsCarnet(int parAdresseHeure = 3, int parAdresseJour = 10, int toutHeure = 30)
		{
			_parAdresseHeure = parAdresseHeure;
			_parAdresseJour = parAdresseJour;
			_toutHeure = toutHeure;
			_adresses = new(StringComparer.Ordinal);
			_tout = new();
		}

		public Verdict Juger(string adresse, DateTime maintenant)
		{
			lock (_verrou)
			{
				_tout.RemoveAll(t => maintenant - t >= TimeSpan.FromHours(1));
				if (!_adresses.TryGetValue(adresse, out var liste))
				{
					if (_adresses.Count > 10000)
						foreach (var k in _adresses.Where(x => x.Value.All(
							t => maintenant - t >= TimeSpan.FromDays(1))).Select(x => x.Key).ToList())
							_adresses.Remove(k);
					_adresses[adresse] = liste = new();
				}
				liste.RemoveAll(t => maintenant - t >= TimeSpan.FromDays(1));
				if (liste.Count(t => maintenant - t < TimeSpan.FromHours(1)) >= _parAdresseHeure)
					return Verdict.TropPourCetteAdresse;
				if (liste.Count >= _parAdresseJour) return Verdict.TropPourCeJour;
				if (_tout.Count >= _toutHeure) return Verdict.TropPourTous;
				liste.Add(maintenant);
				_tout.Add(maintenant);
				return Verdict.Envoyer;
			}
		}

		public void Annuler(string adresse, DateTime quand)
		{
			lock (_verrou)
			{
				_tout.Remove(quand);
				if (_adresses.TryGetValue(adresse, out var liste)) liste.Remove(quand);
			}
		}

		/// N'avertit pas plus d'une fois par heure.
		public bool Alerter(DateTime maintenant)
		{
			lock (_verrou)
			{
				if (_alerte is { } precedent && maintenant - precedent < TimeSpan.FromHours(1))
					return false;
				_alerte = maintenant;
				return true;
			}
		}
	}
}
