using System.ComponentModel;
using System.Runtime.InteropServices;
using ElneRel.Relais;
namespace ElneRel.Remote;

/// <summary>
/// L'agent dans <b>votre</b> ouverture de session — ce que fait « appel --ponctuel », sans console.
/// L'ID et le code apparaissent ici ; le technicien vous demande, vous lisez, et quand la séance se termine un nouveau code s'affiche.
/// Si l'accès permanent est installé, il n'y a plus besoin de démarrer quoi que ce soit : le service a déjà le bon numéro.
/// </summary>
public static class Aide
{
    private static CancellationTokenSource? _agent;
    /// <summary>CAS : une seule surveillance démarre.</summary>
    private static int _surveille;

    /// <summary>Ici l'agent existe : Windows et Linux, contre le même serveur.</summary>
    public static bool Disponible => (OperatingSystem.IsWindows() || OperatingSystem.IsLinux()) && ValeursIntegrees.Presentes;

    private static volatile bool _parLeService = ServiceInstalle();

    /// <summary>Depuis que le service ElneRel occupe le numéro de ce poste, l'agent n'a plus rien à faire ici.</summary>
    public static bool ParLeService => _parLeService;

    private static bool ServiceInstalle()
        => OperatingSystem.IsWindows()
            && Environment.GetEnvironmentVariable("ELNEREL_AGENT_SYSTEME") != "1"
            && ValeursIntegrees.Presentes && ServiceClient.Installe();

    /// <summary>Se déclenche quand l'accès permanent est installé ou retiré pendant qu'on est ouvert, pour que la fenêtre se mette juste.</summary>
    public static event Action? ServiceChange;

    /// <summary>
    /// Toutes les cinq secondes, regarde si l'accès permanent a été installé ou retiré : une installation arrête l'agent lancé ici,
    /// un retrait vu deux fois de suite rend la main à l'agent.
    /// </summary>
    public static void Surveiller()
    {
        if (!OperatingSystem.IsWindows() || Interlocked.Exchange(ref _surveille, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            var manques = 0;

            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

                bool pret;
                try
                {
                    pret = ServiceInstalle();
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception)
                {
                    continue;
                }

                manques = pret ? 0 : manques + 1;

                if (pret && !_parLeService)
                {
                    _parLeService = true;
                    Arreter();
                    Poser("L'accès permanent est actif : le support se connecte à ce PC par le service ElneRel.", Etat.Pret);
                    ServiceChange?.Invoke();
                }
                else if (manques >= 2 && _parLeService)
                {
                    _parLeService = false;
                    Poser("Connexion au serveur...", Etat.Attente);
                    ServiceChange?.Invoke();
                }
            }
        });
    }

    public static string? Raison
        => OperatingSystem.IsWindows() || OperatingSystem.IsLinux()
            ? (ValeursIntegrees.Presentes ? null : "Cette version n'a pas les valeurs du serveur (compilation sans ELNEREL_VERS) : utilisez ElneRel-Client.")
            : "Recevoir de l'aide n'existe que sous Windows et Linux pour l'instant.";

    /// <summary>État lisible par la fenêtre.</summary>
    public static (string Texte, Etat État) Dernier { get; private set; } = _parLeService
        ? ("L'accès permanent est actif : le support se connecte à ce PC par le service ElneRel.", Etat.Pret)
        : ("Connexion au serveur...", Etat.Attente);

    public static event Action<string, Etat>? EtatChange;

    /// <summary>Ce qui se passe (« … est connecté à ce PC », « … regarde l'écran »…), copiable dans les Réglages.</summary>
    public static event Action<string>? Action;

    public static void Demarrer(string[]? ligne = null)
    {
        if (!Disponible || ParLeService || _agent is not null)
        {
            return;
        }

        _agent = new CancellationTokenSource();

        TechniciensConnectes.Change += () =>
        {
            if (TechniciensConnectes.Liste().Count == 0 && Dernier.Texte.EndsWith("est connecté à ce PC", StringComparison.Ordinal))
            {
                Poser("Prêt : donnez l'ID et le code au technicien.", Etat.Pret);
            }
        };

        var config = Configuration.Analyser(ValeursIntegrees.Completer(ligne ?? ["appel", "--ponctuel"]));
        var affichage = new Affichage();
        var jeton = _agent.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await new Modes(config, affichage).ExecuterAsync(jeton);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                affichage.Probleme(e.Message);
            }
        });
    }

    public static void Arreter()
    {
        _agent?.Cancel();
        _agent = null;
    }

    /// <summary>null tant que l'identité n'est pas lue.</summary>
    public static string? Id()
    {
        try
        {
            return AssistancePonctuelle.Lisible(ChiffrementBout.IdClient());
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string Code => AssistancePonctuelle.Code is { } code ? AssistancePonctuelle.Lisible(code) : "bloqué";

    public static void NouveauCode(bool revoquer = true) => AssistancePonctuelle.NouveauCode(revoquer);

    public static void Repondre(string texte) => AssistancePonctuelle.RepondreAuTechnicien(texte);

    /// <summary>
    /// Installer l'accès permanent : sous Windows, le service ElneRel avec demande d'élévation ; sous Linux, par la console du serveur.
    /// </summary>
    public static void AccesPermanent()
    {
        if (OperatingSystem.IsWindows())
        {
            ServiceClient.DemanderElevation("installer-client");
        }
        else if (OperatingSystem.IsLinux())
        {
            // la ligne repasse dans le journal
            Action?.Invoke($"{DateTime.Now:HH:mm}  {ConsoleServeur.PermanentLinux("activer")}");
        }
    }

    /// <summary>Ce que la console écrit ici arrive dans le journal.</summary>
    public static void Relayer(string texte) => Action?.Invoke(texte);

    private static void Poser(string texte, Etat état)
    {
        Dernier = (texte, état);
        EtatChange?.Invoke(texte, état);
    }

    public enum Etat
    {
        Attente,
        Pret,
        Probleme,
    }

    private sealed class Affichage : IAffichage
    {
        public void Demarrage(string titre, IReadOnlyList<string> explication, IReadOnlyList<(string Role, string Adresse, string Detail)> lignes, string consigne)
        {
            // Pas de message d'accueil ni d'étapes numérotées : l'ID et le code.
        }

        public void Pret(string message)
        {
            if (Dernier.État == Etat.Probleme)
            {
                Action?.Invoke($"{DateTime.Now:HH:mm}  Reconnecté au serveur");
            }

            Poser("Prêt : donnez l'ID et le code au technicien.", Etat.Pret);
        }

        public void Probleme(string message)
        {
            Action?.Invoke($"{DateTime.Now:HH:mm}  Liaison au serveur perdue : {message}");
            Poser("Reconnexion au serveur… (" + message + ")", Etat.Probleme);
        }

        public void Info(string message)
        {
            if (message.Contains("est connecte a ce PC", StringComparison.Ordinal))
            {
                Poser(message.Replace("est connecte a ce PC", "est connecté à ce PC", StringComparison.Ordinal), Etat.Pret);
            }

            Action?.Invoke($"{DateTime.Now:HH:mm}  {message}");
        }

        /// <summary>Le détail du technicien (noms de canaux…) ne va pas dans le bandeau simple.</summary>
        public void Detail(string message)
        {
        }
    }
}
