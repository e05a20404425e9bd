namespace ElneRel.Relais;

/// <summary>
/// Historique des mesures du relais : une ligne par tranche de temps, en texte tel qu'il a
/// été relevé, pour suivre le pont dans la durée. Le fichier ne grossit pas sans fin : passé
/// une taille maximale il est tourné, l'ancien devenant le journal précédent.
/// </summary>
/// <remarks>
/// Une mesure relevée moins d'un intervalle après la dernière notée n'est pas inscrite : un
/// cadran lu plusieurs fois par seconde n'inscrit pas plusieurs lignes par seconde. L'heure
/// servant de repère est l'heure du relevé, passée par l'appelant, pas celle de l'inscription.
/// </remarks>
public sealed class JournalMesures(string fichier, long tailleMax = JournalMesures.TailleParDefaut, TimeSpan? intervalle = null)
{
    /// <summary>
    /// Taille au-delà de laquelle le fichier est tourné : l'ancien devient le journal
    /// précédent et un neuf démarre.
    /// </summary>
    public const long TailleParDefaut = 1024L * 1024;

    /// <summary>Nom du fichier d'historique dans le dossier de données.</summary>
    public const string NomFichier = "mesures.log";

    private static readonly object Verrou = new();

    /// <summary>Cadence d'inscription par défaut des mesures ordinaires.</summary>
    private readonly TimeSpan _intervalle = intervalle ?? TimeSpan.FromSeconds(5);

    private DateTime? _derniere;

    /// <summary>
    /// Note une mesure si assez de temps s'est écoulé depuis la dernière notée, l'heure
    /// gardée étant celle du relevé (passée par l'appelant), selon la cadence configurée
    /// (cinq secondes par défaut). Faux si rien n'a été noté.
    /// </summary>
    public bool Noter(DateTime heure, string pc, string qualite, string mesure)
    {
        if (_derniere is { } derniere && heure - derniere < _intervalle)
        {
            return false;
        }

        _derniere = heure;

        string ligne = Ligne(heure, pc, qualite, mesure) + Environment.NewLine;
        try
        {
            lock (Verrou)
            {
                string? dossier = Path.GetDirectoryName(fichier);
                if (!string.IsNullOrEmpty(dossier))
                {
                    Directory.CreateDirectory(dossier);
                }

                // Tourner avant d'inscrire cette ligne : le fichier courant ne dépasse pas
                // la taille indiquée.
                if (File.Exists(fichier) && new FileInfo(fichier).Length + ligne.Length > tailleMax)
                {
                    File.Move(fichier, Ancien, overwrite: true);
                }

                File.AppendAllText(fichier, ligne);
            }

            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Une ligne perdue n'arrête pas le relevé.
            return false;
        }
    }

    /// <summary>
    /// Une ligne d'historique : l'heure du relevé, le PC, la qualité et la mesure, chaque
    /// texte ramené sur une seule ligne.
    /// </summary>
    public static string Ligne(DateTime heure, string pc, string qualite, string mesure) =>
        $"{heure:yyyy-MM-dd HH:mm:ss}  {UneLigne(pc)}  qualité {UneLigne(qualite)}  {UneLigne(mesure)}";

    private static string UneLigne(string texte) => texte.ReplaceLineEndings(" ").Trim();

    /// <summary>
    /// Le fichier que la rotation garde en arrière : un seul, écrasé au tour suivant.
    /// </summary>
    public string Ancien => Path.Combine(Path.GetDirectoryName(fichier) ?? "",
        Path.GetFileNameWithoutExtension(fichier) + ".1" + Path.GetExtension(fichier));
}
