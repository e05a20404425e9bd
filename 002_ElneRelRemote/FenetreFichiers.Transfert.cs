using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Channels;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElneRel.Protocole;
using ElneRel.Relais;
using ElneRel.Remote.Modeles;

namespace ElneRel.Remote;

/// <summary>
/// Gestionnaire de fichiers : votre PC et le PC client côte à côte, copie de fichiers et
/// de dossiers entiers dans les deux sens.
/// </summary>
public sealed partial class FenetreFichiers : Window
{
    // ---------------------------------------------------------------------- unité locale

    /// <summary>Ce que l'on sait d'un élément d'un dossier — même forme des deux côtés.</summary>
    private sealed record Element(string Nom, bool Dossier, long Taille, DateTime? Modifie)
    {
        /// <summary>Rang dans la lecture d'origine, pour revenir à l'ordre initial.</summary>
        public int Rang { get; set; }

        public override string ToString() => Nom;
    }

    // ----------------------------------------------------------------------------- décors

    // La charte (ElneRel.Remote.Modeles.Palette).
    private static readonly IBrush Fond = Pinceau(Palette.Fond);
    private static readonly IBrush Rail = Pinceau(Palette.Rail);
    private static readonly IBrush Surface = Brushes.White;
    private static readonly IBrush Trait = Pinceau(Palette.Trait);
    private static readonly IBrush Encre = Pinceau(Palette.Encre);
    private static readonly IBrush Gris = Pinceau(Palette.Gris);
    private static readonly IBrush Terracotta = Pinceau(Palette.Terracotta);
    private static readonly IBrush Rouge = Pinceau(Palette.Rouge);
    private static readonly IBrush EncreLogo = Pinceau(Palette.EncreLogo);
    private static readonly IBrush GrisClair = Pinceau(Palette.GrisClair);
    private static readonly IBrush FondSelection = Pinceau(Palette.FondSelection);
    private static readonly IBrush Alterne = Pinceau(Palette.Alterne);

    // ---------------------------------------------------------- reconnexion après coupure

    /// <summary>Toutes les fenêtres de fichiers ouvertes, pour les prévenir d'une reconnexion.</summary>
    private static readonly List<FenetreFichiers> Ouvertes = new();

    /// <summary>Le temps pendant lequel un transfert terminé reste marqué sur ses dossiers.</summary>
    private static readonly TimeSpan MarqueTerminee = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Reprend un transfert interrompu : aussitôt si vous êtes connecté, sinon il attend
    /// votre reconnexion, que l'on demande à la fenêtre principale.
    /// </summary>
    private void Reconnecter(Transfert t)
    {
        if (ConnexionTechnicien.Technicien != null)
        {
            Reprendre(t);
            return;
        }
        t.AttendreConnexion();
        ReconnexionDemandee?.Invoke(t.Compte, _parId ? _client : null, _parId ? AssistancePonctuelle.CodePour(_client) : null);
    }

    /// <summary>
    /// Appelé à la reconnexion : reprend les transferts de CETTE fenêtre qui attendaient votre
    /// retour.
    /// </summary>
    private void ReprendreApresConnexion()
    {
        foreach (var t in _transferts.Where(t => t.AttenteConnexion).ToList())
        {
            // Un transfert dont le compte est inconnu ne reprend pas tout seul : il pourrait
            // repartir sur le mauvais compte.
            if (t.Compte is null)
                t.Fini("Reconnecté : cliquez sur Reprendre pour continuer", reconnecter: false);
            else if (!RegleReprise.MemeCompte(t.Compte, ConnexionTechnicien.Compte))
                t.Fini($"Connecté avec un autre compte : ce transfert de {t.Compte} ne reprend pas");
            else
            {
                if (_parId && AssistancePonctuelle.CodePour(_client) == null)
                    AssistancePonctuelle.MarquerReconnexion(_client);
                Reprendre(t);
            }
        }
    }

    private void SurSessionOuverte()
    {
        Dispatcher.UIThread.Post(ReprendreApresConnexion);
    }

    // ----------------------------------------------------------------------- mémoire locale

    /// <summary>Un favori : un dossier que l'on a épinglé.</summary>
    private sealed record Favori(string Nom, string Chemin);

    /// <summary>
    /// La mémoire complète du fichier : votre PC, et un bloc par PC client rencontré.
    /// </summary>
    private sealed class Memoire
    {
        public List<Favori> FavorisIci { get; set; } = new();
        public List<string> RecentsIci { get; set; } = new();
        public Dictionary<string, List<Favori>> FavorisPc { get; set; } = new();
        public Dictionary<string, List<string>> RecentsPc { get; set; } = new();
    }

    // ------------------------------------------------------------------------- un transfert

    /// <summary>
    /// L'état d'un transfert affiché sur un dossier : une marque par dossier, qui prévient
    /// les liaisons quand elle change.
    /// </summary>
    private sealed class MarqueTransfert : System.ComponentModel.INotifyPropertyChanged
    {
        public string? Infobulle { get; private set; }
        public bool Visible { get; private set; }

        public void Poser((string Texte, string BulleExplicative)? etat)
        {
            var texte = etat.HasValue ? etat.Value.Texte : "";
            var bulle = etat?.BulleExplicative;
            var visible = etat is not null;
            if (texte == Texte && bulle == Infobulle && visible == Visible) return;

            Texte = texte;
            Infobulle = bulle;
            Visible = visible;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public string Texte { get; private set; } = "";
    }

    private sealed class Transfert : System.ComponentModel.INotifyPropertyChanged, ElneRel.Relais.ISuiviTransfert
    {
        public Transfert(string nom, bool envoi, string source, string destination,
                         string depuis, string vers, string dossierDestination,
                         Func<Transfert, CancellationToken, Task> travail)
        {
            Nom = nom; Envoi = envoi; Source = source; Destination = destination;
            // Le dossier de destination : un transfert doit dire OÙ il atterrit, pas seulement
            // d'où il part.
            DossierDestination = dossierDestination;
            Trajet = RegleTransferts.Trajet(depuis, vers);
            Bilan = new RegleConflits.Bilan();
            Termines = new RegleConflits.Faits();
            Travail = travail;
        }

        // Les contours du transfert que le modèle atteint par l'INTERFACE plutôt que par une
        // propriété publique.
        long ElneRel.Relais.ISuiviTransfert.Total { get => Total; set => Total = value; }
        int ElneRel.Relais.ISuiviTransfert.Fichiers { get => Fichiers; set => Fichiers = value; }
        long ElneRel.Relais.ISuiviTransfert.Fait => Interlocked.Read(ref Fait);
        RegleConflits.Bilan ElneRel.Relais.ISuiviTransfert.Bilan => Bilan;
        RegleConflits.Politique? ElneRel.Relais.ISuiviTransfert.PolitiqueImposee { get => PolitiqueImposee; set => PolitiqueImposee = value; }
        RegleConflits.Politique? ElneRel.Relais.ISuiviTransfert.PolitiqueRetenue { get => PolitiqueRetenue; set => PolitiqueRetenue = value; }
        RegleReprise.Cause ElneRel.Relais.ISuiviTransfert.CauseReprise => CauseReprise;
        bool ElneRel.Relais.ISuiviTransfert.Annule { get => Annule; set => Annule = value; }
        bool ElneRel.Relais.ISuiviTransfert.Pause => Pause;
        CancellationTokenSource? ElneRel.Relais.ISuiviTransfert.Jeton { get => Jeton; set => Jeton = value; }
        /// <summary>Les chemins déjà copiés, pour la reprise.</summary>
        public RegleConflits.Faits Termines { get; }
        public int Fichiers;

        public RegleConflits.Bilan Bilan;

        public RegleConflits.Politique? PolitiqueImposee;

        public RegleConflits.Politique? PolitiqueRetenue;

        /// <summary>Sur quel compte passe le transfert — pour reprendre sur le même.</summary>
        public string? Compte;

        /// <summary>
        /// Pourquoi le transfert est interrompu tant qu'il ne reprend pas seul : votre
        /// connexion, ou le PC de la personne assistée.
        /// </summary>
        public RegleReprise.Cause CauseReprise;

        public bool Pause;

        public string Nom { get; }
        public bool Envoi { get; }
        public string Source { get; }
        public string Destination { get; }

        public string DossierDestination { get; }
        public string Trajet { get; }

        /// <summary>Le trajet tronqué au milieu, pour tenir dans la carte.</summary>
        public string TrajetCourt => RegleTransferts.TronquerMilieu(Trajet, 110);

        public bool Reconnectable
        {
            get => _reconnectable;
            private set => Changer(ref _reconnectable, value);
        }
        public bool AttenteConnexion
        {
            get => _attenteConnexion;
            private set => Changer(ref _attenteConnexion, value);
        }
        public bool EnPause
        {
            get => _enPause;
            private set => Changer(ref _enPause, value);
        }
        public bool Annulable => Actif || EnPause || AttenteConnexion;

        /// <summary>
        /// Le chemin source est-il déjà copié et inchangé ? Il est alors compté comme fait
        /// sans repasser sur le câble.
        /// </summary>
        public bool Deja(string source)
        {
            if (!Termines.Deja(source, Bilan, out var taille))
                return false;
            Avance(taille, saute: true);
            Compter();
            return true;
        }

        /// <summary>Noter un fichier comme traité : il ne repassera pas.</summary>
        public void Termine(string source, RegleConflits.Action action, long taille)
        {
            Termines.Noter(source, action, taille, Bilan);
            Compter();
        }

        /// <summary>Le libellé du bouton Reprendre : on ne « reprend » pas un transfert qui n'a rien signalé comme à reprendre.</summary>
        public string TexteReprendre
        {
            get => _texteReprendre;
            private set => Changer(ref _texteReprendre, value);
        }

        public string Erreurs
        {
            get => _erreurs;
            private set => Changer(ref _erreurs, value);
        }

        void Compter() => Detail = Bilan.Compteurs(Fichiers);

        /// <summary>Le fichier qui part maintenant, en chemin relatif.</summary>
        public void Fichier(int numero, string relatif, string mode)
        {
            Courant = relatif + " · " + mode;
            Compter();
        }

        /// <summary>Le temps restant au rythme moyen — null quand rien ne reste ou que le rythme est nul.</summary>
        public TimeSpan? Reste()
        {
            var fait = Interlocked.Read(ref Fait);
            var vitesse = (fait - Interlocked.Read(ref _saute)) / Math.Max(0.1, _chrono.Elapsed.TotalSeconds);
            return Total > fait && vitesse > 0
                ? TimeSpan.FromSeconds((Total - fait) / vitesse)
                : null;
        }

        /// <summary>Le travail à reproduire à l'identique pour une reprise — mêmes chemins, mêmes options.</summary>
        public Func<Transfert, CancellationToken, Task> Travail { get; }

        public string Etat { get => _etat; set => Changer(ref _etat, value); }
        public string Rythme { get => _rythme; set => Changer(ref _rythme, value); }

        public string Detail
        {
            get => _detail;
            set => Dispatcher.UIThread.Post(() => Changer(ref _detail, value));
        }

        public string Courant
        {
            get => _courant;
            set => Dispatcher.UIThread.Post(() => Changer(ref _courant, value));
        }
        public double Progression { get => _progression; private set => Changer(ref _progression, value); }
        public bool Actif
        {
            get => _actif;
            private set
            {
                Changer(ref _actif, value);
                Signaler(true);
            }
        }
        public bool Reprenable { get => _reprenable; private set => Changer(ref _reprenable, value); }

        /// <summary>Le sens, expliqué à côté de la flèche puisqu'il change de côté en côté.</summary>
        public string Sens => Envoi ? "→ envoi" : "← réception";

        /// <summary>Le temps passé sur le transfert.</summary>
        private TimeSpan Ecoule => _chrono.Elapsed;

        private bool _reconnectable, _attenteConnexion, _enPause;
        private string _texteReprendre = "Reprendre", _erreurs = "";
        public CancellationTokenSource? Jeton;
        /// <summary>A été demandé — distinct de l'envoi réellement cassé par le jeton.</summary>
        public bool Annule;
        public long Total;
        public long Fait;
        private Stopwatch _chrono = new();
        private string _etat = "", _rythme = "", _detail = "", _courant = "";
        private double _progression;
        private bool _actif, _reprenable;

        /// <summary>L'heure de fin d'un transfert réussi : null sinon.</summary>
        public DateTime? FiniA;

        /// <summary>
        /// Se préparer avant un premier départ ou une reprise : le transfert se montre aussitôt
        /// en attente.
        /// </summary>
        public void Attendre()
        {
            Annule = false;
            Pause = false;
            Actif = true;
            Reprenable = false;
            Reconnectable = false;
            AttenteConnexion = false;
            EnPause = false;
            Etat = "en attente…";
            Rythme = "";
        }

        public void Debut(bool reprise = false)
        {
            Fait = 0;
            Total = 0;
            _derniere = 0;
            _saute = 0;
            Bilan = new RegleConflits.Bilan();
            if (reprise) { if (!_chrono.IsRunning) _chrono.Start(); }
            else _chrono = Stopwatch.StartNew();
            Dispatcher.UIThread.Post(() => { Etat = reprise ? "reprise…" : "démarrage…"; Rythme = ""; });
            Courant = "";
        }

        /// <summary>Le libellé avant la prochaine tentative de reconnexion.</summary>
        public void Reconnexion(int essai, RegleReprise.Cause cause)
        {
            CauseReprise = cause;
            Dispatcher.UIThread.Post(() => { Etat = RegleReprise.EtatReconnexion(essai); Rythme = ""; });
        }

        /// <summary>Rend le contrôle à VOUS quand la reprise automatique ne peut pas continuer seule.</summary>
        public void AttendreConnexion()
        {
            Reprenable = false;
            Reconnectable = false;
            AttenteConnexion = true;
            Etat = "en attente de votre reconnexion";
            Rythme = "";
            Courant = "Reconnectez-vous dans la fenêtre principale : le transfert reprendra tout seul, là où il s'est arrêté.";
        }

        private long _derniere, _saute;

        /// <summary>
        /// La phrase sur ce qui ARRIVE, pas sur ce qui se fait : la quantité bouge dès
        /// l'entrée-sortie suivante. Rafraîchie au plus cinq fois par seconde, dernier chiffre
        /// toujours affiché.
        /// </summary>
        public void Avance(long n, bool saute = false)
        {
            var fait = Interlocked.Add(ref Fait, n);
            if (saute) Interlocked.Add(ref _saute, n);
            var maintenant = _chrono.ElapsedMilliseconds;
            if (maintenant - Interlocked.Read(ref _derniere) < 200 && fait < Total) return;
            Interlocked.Exchange(ref _derniere, maintenant);
            var (quantite, rythme) = RegleTransferts.Progression(fait, Total, fait - Interlocked.Read(ref _saute), _chrono.Elapsed, DateTime.Now);
            Dispatcher.UIThread.Post(() =>
            {
                Progression = Total > 0 ? Math.Min(1, (double)fait / Total) : 0;
                Etat = quantite;
                Rythme = rythme;
            });
            Signaler(false);
        }

        /// <summary>Les octets d'un fichier qui n'ira pas au bout : ils ne comptent pas dans le volume envoyé.</summary>
        public void Reculer(long n) => Interlocked.Add(ref Fait, -n);

        public void MettreEnPause()
        {
            Dispatcher.UIThread.Post(() =>
            {
                _chrono.Stop();
                Actif = false;
                AttenteConnexion = false;
                Reconnectable = false;
                EnPause = true;
                Reprenable = true;
                TexteReprendre = "Reprendre";
                Etat = Total > 0 ? $"En pause · {(int)Math.Min(100L, Fait * 100L / Total)} %" : "En pause";
                Rythme = Bilan.Volume(Envoi);
                Detail = Bilan.Compteurs(Fichiers);
                Courant = "Reprendre continue là où il s'est arrêté, sans recopier ce qui est déjà arrivé.";
            });
        }

        /// <summary>
        /// La fin du transfert : réussi quand l'erreur est null. Reconnecter n'est proposé
        /// qu'après une erreur et si l'appelant le demande ; un arrêt demandé propose Relancer.
        /// </summary>
        public void Fini(string? erreur, bool reconnecter = false)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _chrono.Stop();
                FiniA = erreur is null ? DateTime.UtcNow : null;
                void Rafraichir() => Signaler(true);
                DispatcherTimer.RunOnce(Rafraichir, MarqueTerminee + TimeSpan.FromMilliseconds(200));
                Actif = false;
                AttenteConnexion = false;
                EnPause = false;
                int n = Bilan.Erreurs.Count;
                bool arrete = erreur == "annulé";
                Reconnectable = erreur is not null && reconnecter;
                Reprenable = (erreur is not null || n > 0) && !Reconnectable;
                TexteReprendre = arrete ? "Relancer"
                    : erreur is null && n > 0 ? "Réessayer les erreurs"
                    : "Reprendre";
                Erreurs = string.Join("\n", Bilan.Erreurs.Select(e => e.Item1 + " : " + e.Item2));
                Progression = erreur is null ? 1 : Progression;
                var duree = RegleTransferts.DureeCourte(Ecoule);
                Etat = erreur is null
                    ? n > 0 ? "Terminé avec erreurs en " + duree : "Terminé en " + duree
                    : arrete ? "Annulé" : erreur;
                Rythme = Bilan.Volume(Envoi);
                Detail = erreur is null || Bilan.Traites > 0 ? Bilan.Compteurs(Fichiers) : "";
                Courant = n > 0
                    ? "Erreurs : " + string.Join(" · ", Bilan.Erreurs.Take(3).Select(e => e.Item1 + " (" + e.Item2 + ")")) + (n > 3 ? " …" : "")
                    : arrete && Bilan.Traites > 0
                        ? "Les fichiers déjà copiés restent ; Relancer ignore les fichiers identiques."
                        : "";
            });
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Changer<T>(ref T champ, T valeur, [System.Runtime.CompilerServices.CallerMemberName] string? nom = null)
        {
            if (EqualityComparer<T>.Default.Equals(champ, valeur)) return;
            champ = valeur;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nom));
            if (nom is "Actif" or "EnPause" or "AttenteConnexion")
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Annulable"));
        }
    }

    // --------------------------------------------------------------------------- un panneau

    private sealed partial class Panneau
    {
        private readonly FenetreFichiers _f;
        public readonly bool Local;
        /// <summary>Une marque de transfert par dossier affiché.</summary>
        private readonly Dictionary<string, MarqueTransfert> _marques = new();

        public string Chemin = "";

        private List<Element> _tout = new();

        private int _lecture;

        private readonly ObservableCollection<Element> _visibles = new();

        // ------------------------------------------------------- la liste et ses commandes

        public readonly ListBox Liste = new() { SelectionMode = SelectionMode.Multiple, Background = Brushes.Transparent };
        private readonly StackPanel _fil = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        private readonly ScrollViewer _defil = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        private readonly TextBox _saisie = new() { IsVisible = false, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center },
            _filtre = new() { PlaceholderText = "Filtrer ce dossier", MinWidth = 120 };
        private readonly StackPanel _favoris = new(), _recents = new(), _acces = new();
        private readonly TextBlock _etat = new() { Foreground = Gris, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly Button _etoile;
        private readonly TextBlock _texteTransfert = new() { TextTrimming = TextTrimming.CharacterEllipsis };

        private string _tri = "";
        private bool _descendant;
        private MarqueTransfert MarqueDe(string chemin)
        {
            var clef = chemin.TrimEnd('\\', '/');
            if (!_marques.TryGetValue(clef, out var marque))
            {
                _marques[clef] = marque = new MarqueTransfert();
                marque.Poser(_f.EtatTransfert(Local, clef));
            }
            return marque;
        }

        public void MettreAJourMarques()
        {
            foreach (var (chemin, marque) in _marques)
                marque.Poser(_f.EtatTransfert(Local, chemin));
        }

        public Control Racine { get; }
        public Button BoutonTransfert { get; private set; }

        private readonly Dictionary<string, (Button Bouton, string Libelle)> _entetes = new();

        public void MontrerDestination(string texte, string aide)
        {
            var direction = Local ? "→" : "←";
            _texteTransfert.Text = $"{direction}  {texte}";
            ToolTip.SetTip(_texteTransfert, aide);
            ToolTip.SetTip(BoutonTransfert, aide);
            // Le nom lu par les lecteurs d'écran : une infobulle ne le donne pas.
            Avalonia.Automation.AutomationProperties.SetName(BoutonTransfert, texte);
        }
        private ListBoxItem? _cible;

        private const string Colonnes = "28,*,52,70,112";
        private Element? _appuiEnAttente;
    }
}
