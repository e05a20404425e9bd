using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ElneRel.Relais;

// Signalement d'un code de connexion mal saisi par un technicien.
//
// La ligne « FAUX <id> <technicien en base64> <heure unix> » est signée avec la
// clé du client ; le destinataire la vérifie, rejette les lignes trop anciennes
// et compte les signalements du jour par technicien.
public static class CodeFaux
{
	public const int ParJourMax = 10;
	public const byte Marque = 0x46;  // 'F'

	private static readonly byte[] Etiquette = "ElneRel-Code-Faux-1"u8.ToArray();

	// Canal d'envoi de la ligne signée ; sans canal, rien n'est signalé.
	public static Func<string, CancellationToken, Task>? Envoyer { get; set; }

	// Envoi en tâche de fond, avec un délai de 20 s.
	public static void Signaler(string technicien)
	{
		if (Envoyer is not { } envoyer || technicien.Length is > 200 or 0) return;

		_ = Task.Run(async () =>
		{
			try
			{
				using var cle = ChiffrementBout.CleClient();
				using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(20));
				await envoyer(Ligne(AssistancePonctuelle.IdDe(cle.ExportSubjectPublicKeyInfo()), technicien, DateTime.UtcNow, cle), delai.Token);
			}
			catch (Exception) { }  // signalement au mieux
		});
	}

	public static string Ligne(string id, string technicien, DateTime maintenant, ECDsa cle)
	{
		string corps = $"FAUX {id} {Convert.ToBase64String(Encoding.UTF8.GetBytes(technicien))} {new DateTimeOffset(maintenant, TimeSpan.Zero).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}";
		return LigneSignee.Ligne(Etiquette, corps, cle);
	}

	public static (string pcId, string technicien, string emprunt)? Lire(string ligne, Func<string, string?> clePc, DateTime maintenant)
	{
		string[] t = ligne?.Trim().Split(' ') ?? [];
		string pcId, nomB64, signature;
		long temps;
		string? spkiB64;
		if (t.Length == 5 && t[0] == "FAUX"
			&& long.TryParse(t[3], NumberStyles.None, CultureInfo.InvariantCulture, out temps)
			&& temps <= DateTimeOffset.MaxValue.ToUnixTimeSeconds()
			&& !((DateTimeOffset.FromUnixTimeSeconds(temps).UtcDateTime - maintenant).Duration() > EtatPc.Fraicheur)
			&& clePc(t[1]) is { } spki)
		{
			pcId = t[1];
			nomB64 = t[2];
			signature = t[4];
			spkiB64 = spki;
		}
		else
			return null;

		try
		{
			string technicien = Encoding.UTF8.GetString(Convert.FromBase64String(nomB64));
			return technicien.Length is >= 1 and <= 200
				&& LigneSignee.Verifier(Etiquette, string.Join(' ', t[..4]), signature, spkiB64, pcId)
				? (pcId, technicien, signature) : null;
		}
		catch (FormatException) { return null; }
	}

	// Compteur journalier des signalements, par technicien et par client,
	// éventuellement persisté dans un fichier.
	public sealed class Compteur(string? fichier = null, Func<DateTime>? maintenant = null)
	{
		private sealed class Etat
		{
			public DateOnly Jour { get; set; }
			public Dictionary<string, int> Du { get; set; } = [];
		}
		private static readonly TimeSpan Attestation = TimeSpan.FromMinutes(15);
		// Borne des tables en mémoire.
		public const int EntreesMax = 20_000;
		private readonly string? _fichier = fichier;
		private readonly Func<DateTime> _maintenant = maintenant ?? (() => DateTime.UtcNow);
		private readonly Lock _verrou = new();
		private readonly Dictionary<string, DateTime> _attestations = [];
		private readonly Dictionary<string, DateTime> _lignesVues = [];  // signature de la ligne → reçu le
		private readonly Etat _etat = Lire(fichier) ?? new();
		public bool Plein { get; private set; }

		private static string Cle(string technicien, string id) => technicien.Trim().ToLowerInvariant() + "|" + id;

		// Une connexion vient d'être établie avec ce technicien : seul un
		// signalement attesté depuis moins de 15 min est compté.
		public void Attester(string technicien, string id)
		{
			lock (_verrou)
			{
				DateTime t = _maintenant();
				if (_attestations.Count > EntreesMax)
					foreach (string ancien in _attestations.Where(a => t - a.Value > Attestation).Select(a => a.Key).ToList())
						_attestations.Remove(ancien);
				if (_attestations.Count <= EntreesMax) _attestations[Cle(technicien, id)] = t;
			}
		}

		// Rend le compte du jour pour ce technicien sur ce client, 0 si rien n'est compté.
		public int Noter(string technicien, string id, string signatureLigne = "")
		{
			lock (_verrou)
			{
				DateTime maintenant = _maintenant();
				Jour(maintenant);

				string cle = Cle(technicien, id);
				// Sans attestation récente, le signalement ne compte pas.
				if (!_attestations.TryGetValue(cle, out DateTime attesté) || maintenant - attesté > Attestation)
					return 0;

				foreach (string ancien in _lignesVues.Where(l => maintenant - l.Value > EtatPc.Fraicheur * 2).Select(l => l.Key).ToList())
					_lignesVues.Remove(ancien);
				// Une ligne déjà reçue (même signature) n'est pas comptée deux fois.
				if (signatureLigne.Length > 0 && (!_lignesVues.TryAdd(signatureLigne, maintenant) || _lignesVues.Count > EntreesMax))
					return 0;

				if (!_etat.Du.ContainsKey(cle) && _etat.Du.Count >= EntreesMax) { Plein = true; return 0; }
				int total = _etat.Du[cle] = _etat.Du.GetValueOrDefault(cle) + 1;
				Ecrire();
				return total;
			}
		}

		// Le technicien a atteint la limite du jour sur ce client.
		public bool Bloque(string technicien, string id)
		{
			lock (_verrou) { Jour(_maintenant()); return _etat.Du.GetValueOrDefault(Cle(technicien, id)) >= ParJourMax; }
		}

		private void Jour(DateTime t)
		{
			var aujourdHui = DateOnly.FromDateTime(t);
			if (aujourdHui == _etat.Jour) return;

			_etat.Jour = aujourdHui;
			_etat.Du.Clear();
			Plein = false;	// nouveau pool : une entrée y a sa place
			Ecrire();
		}

		// Une lecture impossible repart à zéro.
		private static Etat? Lire(string? fichier)
		{
			try { return fichier == null ? null : FichierAtomique.LireJson<Etat>(fichier, null, Console.Error.WriteLine); }
			catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
			{
				return null;
			}
		}

		private void Ecrire()
		{
			if (_fichier == null) return;
			try { FichierAtomique.EcrireJson(_fichier, _etat); }
			catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }  // comptage en mémoire seulement
		}
	}
}
