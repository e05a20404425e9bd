using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Le téléchargement de la nouvelle version pendant que l'agent continue de servir :
/// le fichier arrive en arrière-plan, le remplacement reste à part.
/// </summary>
public static class MiseAJourFond
{
    public static MiseAJour.Publiee? Visee { get; private set; }
    /// <summary>L'état du téléchargement en arrière-plan.</summary>
    public static TelechargementFond.Etat Etat => Moteur.Actuel;
    public static event Action? Change;
    /// <summary>
    /// Le débit baisse tant qu'une session est ouverte, sans bloquer le téléchargement.
    /// </summary>
    public const double DebitEnSession = 65536;
    public static bool SessionEnCours => FenetreControle.SessionOuverte || TechniciensConnectes.Liste().Count > 0;
    /// <summary>La version prête se propose hors session, fenêtre visible et sans saisie en cours.</summary>
    public static bool PeutSeProposer(Avalonia.Controls.Window fenetre) =>
        Etat.Etape == TelechargementFond.Etape.Pret
        && Visee is not null && !SessionEnCours
        && fenetre.IsVisible && fenetre.WindowState != Avalonia.Controls.WindowState.Minimized
        && !CarteMiseAJour.Ouverte
        && fenetre.FocusManager?.GetFocusedElement() is not Avalonia.Controls.TextBox;

    private static readonly TelechargementFond Moteur = CreerMoteur();

    private static TelechargementFond CreerMoteur()
    {
        var destination = Path.Combine(MiseAJour.DossierPersonnel, "mise-a-jour");
        var nom = MiseAJour.Nom;
        var extension = OperatingSystem.IsWindows() ? ".exe" : "";
        Func<double?> debitEnSession = () => SessionEnCours ? DebitEnSession : null;
        var moteur = new TelechargementFond(destination, nom, extension, debitEnSession, null, null, _ => VerifierAsync());
        // L'interface n'est touchable que depuis le thread d'Avalonia
        moteur.Change += () => Dispatcher.UIThread.Post(() => Change?.Invoke());
        return moteur;
    }

    /// <summary>
    /// Vérifie la version publiée et amorce son téléchargement.
    /// </summary>
    public static async Task VerifierAsync()
    {
        var (lu, version) = await MiseAJour.VerifierAsync();
        if (version is not null) Viser(version);
        else if (lu)
        {
            // Un manifeste relu sans visée suppose qu'il n'y en a plus : une erreur de lecture
            // ne touche pas à l'état.
            Visee = null;
            Moteur.OublierAsync();
        }
        if (lu) PurgerAncien();
    }

    /// <summary>
    /// Vise la version publiée et lance son téléchargement. Refuse une empreinte inutilisable.
    /// </summary>
    public static bool Viser(MiseAJour.Publiee publiee)
    {
        if (!TelechargementFond.EmpreinteValide(publiee.Sha256)) return false;
        Visee = publiee;
        Moteur.Viser(publiee.Sha256, MiseAJour.Source());
        return true;
    }

    /// <summary>La copie qui sera posée, vérifiée ; le remplacement reste à part.</summary>
    public static Task<string> AttendreAsync(MiseAJour.Publiee publiee,
        IProgress<TelechargementFond.Etat>? avancement, CancellationToken jeton)
    {
        if (!Viser(publiee))
            throw new InvalidOperationException("empreinte illisible dans le manifeste du serveur");
        return Moteur.AttendreAsync(avancement, jeton);
    }

    /// <summary>
    /// Efface une seule fois les fichiers laissés dans <c>%TEMP%</c> par une version antérieure.
    /// </summary>
    private static int _ancienPurge;
    private static void PurgerAncien()
    {
        if (Interlocked.Exchange(ref _ancienPurge, 1) != 0) return;
        var ancien = Path.Combine(Path.GetTempPath(), "ElneRel-mise-a-jour");
        if (!Directory.Exists(ancien)) return;
        _ = Task.Run(() =>
        {
            foreach (var f in Directory.GetFiles(ancien))
                try { File.Delete(f); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        });
    }
}
