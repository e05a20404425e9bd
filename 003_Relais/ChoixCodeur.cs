using System.Runtime.Versioning;

namespace ElneRel.Relais;

// Quel encodeur ouvrir pour une fenêtre : codecs en panne, lenteur mesurée
// du matériel, bascule selon le bit rate. La mémoire de panne de la carte
// graphique se branche ici derrière des délégués.
[SupportedOSPlatform("windows")]
internal sealed class ChoixCodeur
{
	public enum Ouverture { Ouvrir, Attendre, SansCarte }
	public enum Panne { VersH264, VersMemoire, VersLogiciel }

	private readonly Func<string, bool> _codable;
	private readonly Func<long, bool> _bloquee;
	private readonly Action<long> _noterPanne;
	private readonly HashSet<string> _enPanne = [];
	private readonly List<long> _essai = [];
	private string _lenteur;
	private long _changement;

	public ChoixCodeur(Func<string, bool> codable, Func<long, bool> bloquee, Action<long> noterPanne)
	{
		_codable = codable;
		_bloquee = bloquee;
		_noterPanne = noterPanne;
	}

	public ChoixCodeur() : this(VideoH264.Codable, PannesCarte.Bloquee, PannesCarte.Noter) { }

	// Panne matérielle constatée : message à remonter, null tant que le
	// matériel est jugé sain.
	public string PanneMateriel { get; private set; }

	public IReadOnlySet<string> EnPanne => _enPanne;

	// Rend une seule fois le message de lenteur mesurée, ou null.
	public string LenteurAAppliquer()
	{
		string lenteur = _lenteur;
		if (lenteur == null) return null;
		_lenteur = null;
		// Les codecs économes sont écartés.
		_enPanne.UnionWith(VideoH264.Economes);
		return lenteur;
	}

	// Le ?codec= du pair passe avant le bit rate : quand il impose son choix,
	// la mesure ne bascule plus. Un changement n'est suivi qu'après 3 s.
	public string Codec(string demandes, bool impose, Func<double> bitsParPixel, string actuel, long maintenant)
	{
		string choisi = VideoH264.Choisir(demandes, _enPanne, _codable);
		if (choisi == "h264" || impose) return choisi;

		double bpp = bitsParPixel();
		string courant = actuel ?? "h264";
		string demande = bpp < 1.5 ? choisi :
			bpp > 2.2 ? "h264" :
			courant;   // zone morte
		return demande == courant || actuel == null || maintenant - _changement >= 3000 ? demande : courant;
	}

	// Ouvre l'encodeur selon l'état de la carte graphique.
	public (Ouverture, bool, string) Ouvrir(string codec, bool carte, string actuel, long maintenant)
	{
		if (actuel != null && actuel != codec) _changement = maintenant;  // changement de codec : délai neuf
		bool matériel = PanneMateriel == null && !_bloquee(maintenant);
		if (!matériel && codec != "h264")
		{
			// Sans matériel, les codecs économes sont écartés : attendre un autre choix.
			_enPanne.UnionWith(VideoH264.Economes);
			return (Ouverture.Attendre, false, null);
		}

		if (!matériel && carte)
			return (Ouverture.SansCarte, false, PanneMateriel ?? "3 pannes de la carte graphique en une heure");

		_essai.Clear();
		return (Ouverture.Ouvrir, matériel, null);
	}

	public void CodecRefuse(string codec) => _enPanne.Add(codec);

	public static Panne? Classer(string codec, bool carte, bool materiel) =>
		codec != "h264" ? Panne.VersH264 : !carte ? !materiel ? null : Panne.VersLogiciel : Panne.VersMemoire;

	public void Caler(Panne panne, string codec, string message, long maintenant)
	{
		switch (panne)
		{
			case Panne.VersH264: _enPanne.Add(codec); break;
			case Panne.VersMemoire: _noterPanne(maintenant); break;
			case Panne.VersLogiciel: PanneMateriel = message.Replace(',', ' '); _noterPanne(maintenant); break;
		}
	}

	// Mesure des écritures H.264 matérielles : au-delà de 10 échantillons,
	// plus rien n'est noté.
	public void Mesurer(bool materiel, string codec, long ms)
	{
		if (!materiel || codec != "h264" || _essai.Count > 10) return;
		_essai.Add(ms);
		if (PannesCarte.Lenteur(_essai) is { } message)
		{
			PanneMateriel = message;
			_lenteur = message;       // voir LenteurAAppliquer
		}
	}
}
