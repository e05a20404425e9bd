using System.Security.Cryptography;

namespace ElneRel.Relais;

public static class ClePc
{
	// Importe une clé publique SubjectPublicKeyInfo en exigeant une forme
	// canonique : tout l'encodage est lu, clé de 256 bits, réexport identique.
	public static void ImporterCanonique(this ECDsa cle, ReadOnlySpan<byte> spki)
	{
		cle.ImportSubjectPublicKeyInfo(spki, out int lu);
		if (lu != spki.Length || cle.KeySize != 256
			|| !cle.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(spki))
			throw new CryptographicException("cle publique non canonique");
	}

	// Un chemin /pc/<base64> n'est une cle que s'il est canonique : il peut alors
	// etre compare aux cles enregistrees sans les importer toutes a chaque requete.
	public static bool Canonique(string base64)
	{
		if (string.IsNullOrEmpty(base64) || base64.Length > 512) return false;
		try
		{
			using var cle = ECDsa.Create();
			cle.ImporterCanonique(Convert.FromBase64String(base64));
			return true;
		}
		catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
	}

	// L'identifiant attendu d'un chemin : sa propre empreinte, ou null quand
	// le chemin n'est pas une cle.
	public static string Id(string base64) =>
		Canonique(base64) ? AssistancePonctuelle.IdDe(Convert.FromBase64String(base64)) : null;
}
