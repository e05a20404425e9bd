using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

public partial class FenetreControle : Window
{
    // — affichage local (plein écran, taille réelle, sélection d'écran) —
    private async void Affichage_Click(object sender, RoutedEventArgs e)
    {
        // Les résolutions se demandent au client : on ne montre le menu qu'avec sa réponse
        // — une erreur côté client doit s'afficher à la place et non masquer les autres actions.
        List<string>? resolutions = null;
        string? refus = null;
        try
        {
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(_fin.Token);
            delai.CancelAfter(TimeSpan.FromSeconds(3));
            var liaison = await OuvrirLiaisonAsync(delai.Token, essais: 2);
            try
            {
                var reponse = await liaison.EchangerAsync(
                    new Requete { Op = "affichage", Action = "resolutions", Ecran = _ecran },
                    delai.Token);
                if (reponse.Ok)
                {
                    resolutions = (reponse.SortieStandard ?? "")
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                else refus = "le client a une version trop ancienne pour changer la résolution";
            }
            finally { await liaison.DisposeAsync(); }
        }
        catch (Exception) { refus = "le client ne répond pas"; }

        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };

        MenuItem Sous(string titre)
        {
            var sousMenu = new MenuItem { Header = titre };
            menu.Items.Add(sousMenu);
            return sousMenu;
        }

        var item = new MenuItem { Header = "Capture d'écran (PNG)" };
        item.Click += async (_, _) => await DemanderEcranAsync();
        menu.Items.Add(item);
        menu.Items.Add(new Separator());

        // Mode d'affichage
        var sous = Sous("Mode d'affichage");
        AjouterOption(sous.Items, "Ajuster à la fenêtre", () => ChoisirTailleReelle(false), !_tailleReelle);
        AjouterOption(sous.Items, "Taille réelle (1:1), se déplacer en allant au bord",
            () => ChoisirTailleReelle(true), _tailleReelle);
        sous.Items.Add(new Separator());
        AjouterOption(sous.Items, "Barres de défilement en taille réelle",
            () => ChoisirBarresVue(!_barresVue), _barresVue, _tailleReelle, choix: false);

        // Codec du flux
        MenuCodec(Sous("Codec"), (parent, titre, action, coche, actif) =>
            AjouterOption(parent, titre, action, coche, actif));

        // Qualité de l'image
        var qualite = Sous("Qualité");
        foreach (var (titre, indice) in new[] { ("Rapide", 0), ("Normal", 1), ("Net", 2) })
            AjouterOption(qualite.Items, titre, () =>
            {
                _qualite = indice;
                Alerter("qualité : " + titre.ToLowerInvariant());
            }, _qualite == indice);

        menu.Items.Add(new Separator());
        AjouterOption(menu.Items, "Montrer le fond d'écran",
            () => _avecFond = !_avecFond, _avecFond, choix: false);
        AjouterOption(menu.Items, "Afficher la ligne d'état",
            () => CadreEtat.IsVisible = !CadreEtat.IsVisible, CadreEtat.IsVisible, choix: false);

        if (_moniteurs > 1)
        {
            var ecrans = Sous("Sélectionner l'écran");
            for (var indice = 0; indice <= _moniteurs; indice++)
            {
                var valeur = indice;
                var titre = indice == 0 ? "Tous les écrans"
                    : indice == 1 ? "Écran 1 (principal)" : $"Écran {indice}";
                AjouterOption(ecrans.Items, titre, () => { _ecran = valeur; _resolution = null; },
                    _ecran == indice);
            }
        }

        var resolution = Sous("Changer la résolution");
        if (resolutions is not null && resolutions.Count >= 1)
        {
            var (reelle, finPos) = (resolutions[0], resolutions.Slice(1, resolutions.Count - 1));
            AjouterOption(resolution.Items,
                "D'origine",
                () => _resolution = null, _resolution is null);
            foreach (var taille in finPos)
                AjouterOption(resolution.Items, taille.Replace("x", " × "),
                    () => _resolution = taille, taille == (_resolution ?? reelle));
        }
        else AjouterOption(resolution.Items, refus ?? "indisponible", () => { }, false, actif: false);

        menu.ShowAt(BoutonAffichage);
    }

    // — autres actions —
    private void Plus_Click(object? sender, RoutedEventArgs e)
    {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };

        MenuItem Sous(string titre, string icone)
        {
            var sousMenu = new MenuItem { Header = titre, Icon = Icone(icone) };
            menu.Items.Add(sousMenu);
            return sousMenu;
        }

        var controle = Controle;

        AjouterAction(menu.Items, "Ctrl+Alt+Suppr", () => CtrlAltSuppr_Click(null, e),
            "M3 4 H21 V15 H3 Z M8 20 H16 M12 15 V20 M10 9 H14 V12 H10 Z M10.8 9 V8 A1.2 1.2 0 0 1 13.2 8 V9",
            controle, null);

        // Sous-menu Clavier
        var clavier = Sous("Clavier", "M3 7 H21 V18 H3 Z M7 11 H7.01 M11 11 H11.01 M15 11 H15.01 M8 15 H16");
        AjouterAction(clavier.Items, "Envoyer les raccourcis Windows au PC distant", BasculerRaccourcis,
            null, true, _raccourcisDistants);
        AjouterAction(clavier.Items, "Menu Démarrer", MenuDemarrer,
            "M4 4 H11 V11 H4 Z M13 4 H20 V11 H13 Z M4 13 H11 V20 H4 Z M13 13 H20 V20 H13 Z", controle, null);
        AjouterAction(clavier.Items, "Taper le texte du presse-papiers", () => _ = CollerAsync(),
            "M9 4 H15 V7 H9 Z M7 5 H5 V21 H19 V5 H17 M8 12 H16 M8 16 H13", controle, null);
        clavier.Items.Add(new Separator());
        AjouterAction(clavier.Items, "Touches par position (comme sur votre clavier)",
            () => ModeClavier(false), null, _scancodes, ParPosition);
        AjouterAction(clavier.Items, "Touches par caractère (le texte tel quel)",
            () => ModeClavier(true), null, _scancodes, !ParPosition);

        // Sous-menu Outils
        var outils = Sous("Outils de Windows", "M14 6 A4 4 0 0 0 9 11 L4 16 L8 20 L13 15 A4 4 0 0 0 18 10 L15 13 L11 9 Z");
        AjouterAction(outils.Items, "Connexions réseau (cartes réseau)",
            () => _ = LancerChezClientAsync("control.exe", "ncpa.cpl"),
            "M12 3 V9 M5 21 V15 H19 V21 M12 9 V15 M9 3 H15 V9 H9 Z M2 21 H8 M16 21 H22", !_voirSeulement, null);
        AjouterAction(outils.Items, "Gestionnaire de périphériques",
            () => _ = LancerChezClientAsync("mmc.exe", "devmgmt.msc"),
            "M7 7 H17 V17 H7 Z M10 3 V7 M14 3 V7 M10 17 V21 M14 17 V21 M3 10 H7 M3 14 H7 M17 10 H21 M17 14 H21", !_voirSeulement, null);
        AjouterAction(outils.Items, "Pare-feu Windows (paramètres avancés)",
            () => _ = LancerChezClientAsync("mmc.exe", "wf.msc"),
            "M12 3 L19 6 V11 C19 15.5 16 19 12 21 C8 19 5 15.5 5 11 V6 Z M5 11 H19 M12 6 V20", !_voirSeulement, null);
        AjouterAction(outils.Items, "Pare-feu (simple)",
            () => _ = LancerChezClientAsync("control.exe", "firewall.cpl"),
            "M12 3 L19 6 V11 C19 15.5 16 19 12 21 C8 19 5 15.5 5 11 V6 Z", !_voirSeulement, null);
        var administrateur = new MenuItem { Header = "En administrateur (mot de passe dans la fenêtre de Windows)",
            IsEnabled = !_voirSeulement, Icon = Icone("M12 3 L19 6 V11 C19 15.5 16 19 12 21 C8 19 5 15.5 5 11 V6 Z M9 12 L11 14 L15 10") };
        foreach (var (titre, programme, arguments) in new[]
        {
            ("Connexions réseau", "control.exe", "ncpa.cpl"), ("Gestionnaire de périphériques", "mmc.exe",
                "devmgmt.msc"), ("Pare-feu Windows (paramètres avancés)", "mmc.exe", "wf.msc"),
                ("Pare-feu (simple)", "control.exe", "firewall.cpl")
        })
        {
            var outil = new MenuItem { Header = titre + " en administrateur" };
            outil.Click += (_, _) => _ = LancerChezClientAsync(programme, arguments, administrateur: true);
            administrateur.Items.Add(outil);
        }
        outils.Items.Add(administrateur);

        // Sous-menu Accès permanent
        var permanent = Sous("Accès permanent", "M12 3 L19 6 V11 C19 15.5 16 19 12 21 C8 19 5 15.5 5 11 V6 Z");
        AjouterAction(permanent.Items, "Installer le service (écran verrouillé, UAC)",
            () => _ = PermanentAsync("service"), null, !_voirSeulement, null);
        AjouterAction(permanent.Items, "Installer avec un mot de passe administrateur...",
            () => _ = InstallerAvecMotDePasseAsync(), null, !_voirSeulement, null);
        AjouterAction(permanent.Items, "État de l'accès permanent",
            () => _ = PermanentAsync("état"), null, true, null);
        AjouterAction(permanent.Items, "Retirer le service",
            () => _ = PermanentAsync("retrait"), null, !_voirSeulement, null);

        AjouterAction(menu.Items, "Écran noir chez le client",
            () => _ = ConfidentialiteAsync(!_confidentialite), null, !_voirSeulement, _confidentialite);
        AjouterAction(menu.Items, "Écouter le son du PC", BasculerSon, null, true, SonActif);
        AjouterAction(menu.Items, "Envoyer le texte copié au PC distant", BasculerTexteAuto,
            null, !_voirSeulement, _texteAuto);

        // Sous-menu Vidéo
        var video = Sous("Vidéo", "M3 6 H15 V18 H3 Z M15 10 L21 7 V17 L15 14");
        AjouterAction(video.Items, Enregistrement ? "Arrêter la vidéo" : "Enregistrer une vidéo (MP4)",
            () => _ = AlternerEnregistrementAsync(!Enregistrement),
            "M12 7 A5 5 0 1 1 11.99 7 Z M3 3 H21 V21 H3 Z", true, null);
        AjouterAction(video.Items, "Avec la voix (micro de ce PC)",
            () => _voix = !_voix, null, !Enregistrement, _voix);
        var hauteur = new MenuItem { Header = "Résolution de la vidéo", Icon = Icone("M4 9 V4 H9 M15 4 H20 V9 M20 15 V20 H15 M9 20 H4 V15"),
            IsEnabled = !Enregistrement };
        foreach (var (titre, h) in new[]
        {
            ("Réelle (celle de l'écran du client)", 0), ("1920 × 1080 (Full HD)", 1080),
            ("1280 × 720 (HD)", 720), ("854 × 480 (léger)", 480)
        })
        {
            var valeur = new MenuItem { Header = titre, ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = _hauteurVideo == h };
            valeur.Click += (_, _) => _hauteurVideo = h;
            hauteur.Items.Add(valeur);
        }
        video.Items.Add(hauteur);
        AjouterAction(video.Items, "Cercle jaune autour du curseur",
            () => _halo = !_halo, null, true, _halo);

        menu.Items.Add(new Separator());

        if (!_voirSeulement) AjouterAction(menu.Items, "Redémarrer le PC distant", () => _ = RedemarrerAsync(),
            "M20 12 A8 8 0 1 1 17.6 6.3 M20 3 V7 H16", true, null);
        if (_collage is { } collage)
            AjouterAction(menu.Items, "Annuler le collage en cours", collage.Cancel, null, true, null);
        AjouterAction(menu.Items, $"Copier les messages de la liaison ({_vue.Messages.Count})",
            CopierMessages, "M9 9 H19 V19 H9 Z M5 15 V5 H15", _vue.Messages.Count > 0, null);

        menu.ShowAt(BoutonPlus);
    }

    private void Garder(string message) => _vue.Garder(message);

    /// <summary>Une icône de 16 × 16 tracée d'après un chemin SVG.</summary>
    private static Avalonia.Controls.Shapes.Path Icone(string donnees) => new()
    {
        Data = Avalonia.Media.Geometry.Parse(donnees),
        Classes = { "Icone" },
        Width = 16, Height = 16
    };

    /// <summary>En-tête de section dans le menu des actions — sans action.</summary>
    private static MenuItem Titre(string texte) => new()
    {
        Header = new TextBlock
        {
            Text = texte.ToUpperInvariant(),
            FontSize = 10.5, FontWeight = FontWeight.SemiBold, LetterSpacing = 0.6,
            Foreground = Brushes.Gray
        },
        IsEnabled = false, Padding = new Thickness(10, 8, 10, 2), MinHeight = 0
    };

    /// <summary>Ctrl+Échap envoyé au client : ouvre son menu Démarrer.</summary>
    private void MenuDemarrer()
    {
        foreach (var (vk, haut) in new[] { (0x11, false), (0x1B, false), (0x1B, true), (0x11, true) })
            Envoyer(new Requete { Op = "entree", Action = haut ? "touche-haut" : "touche-bas", Touche = vk });
        CadreImage.Focus();
    }

    private async Task PermanentAsync(string action)
    {
        try
        {
            var liaison = await OuvrirLiaisonAsync(_fin.Token, 3);
            try
            {
                var reponse = await liaison.EchangerAsync(
                    new Requete { Op = "permanent", Action = action }, _fin.Token);
                Alerter(reponse.Ok ? reponse.SortieStandard ?? "fait" : "accès permanent : " + reponse.Erreur);
                var avecMotDePasse = action == "service" && !reponse.Ok && !_voirSeulement;
                if (avecMotDePasse)
                    avecMotDePasse = await Dialogue.ConfirmerAsync(this,
                        "Le service n'a pas pu s'installer (" + reponse.Erreur + "). Avec le mot de passe d'un administrateur de ce PC, il s'installe à distance, sans personne devant le PC.",
                        "Avec un mot de passe", "Fermer", ElneRel.Remote.Icone.Bouclier, "Accès permanent");
                if (avecMotDePasse)
                    await InstallerAvecMotDePasseAsync();
            }
            finally { await liaison.DisposeAsync(); }
        }
        catch (Exception ex) { Alerter("accès permanent : " + ex.Message); }
    }

    private async Task LancerChezClientAsync(string programme, string arguments, bool administrateur = false)
    {
        try
        {
            var liaison = await OuvrirLiaisonAsync(_fin.Token, 3);
            try
            {
                var reponse = await liaison.EchangerAsync(new Requete
                {
                    Op = "lancer", Chemin = programme, Arguments = arguments,
                    Action = administrateur ? "admin" : null
                }, _fin.Token);
                string message;
                if (!reponse.Ok) message = arguments + " : " + reponse.Erreur;
                else if (administrateur && reponse.SortieStandard is { Length: > 0 } sortie) message = sortie;
                else message = arguments + " ouvert chez le client";
                Alerter(message);
            }
            finally { await liaison.DisposeAsync(); }
        }
        catch (Exception ex) { Alerter(arguments + " : " + ex.Message); }
    }

    private async Task ConfidentialiteAsync(bool activer)
    {
        try
        {
            var liaison = await OuvrirLiaisonAsync(CancellationToken.None, 3);
            try
            {
                var reponse = await liaison.EchangerAsync(new Requete
                {
                    Op = "confidentialite", Action = activer ? "activer" : "retirer"
                }, CancellationToken.None);
                if (reponse.Ok) _confidentialite = activer;
                Dispatcher.UIThread.Post(() =>
                    Alerter(reponse.Ok ? reponse.SortieStandard ?? "" : reponse.Erreur ?? ""));
            }
            finally { await liaison.DisposeAsync(); }
        }
        catch (Exception ex) { Dispatcher.UIThread.Post(() => Alerter(ex.Message)); }
    }

    private void BasculerRaccourcis()
    {
        Preferences.RaccourcisDistants = _raccourcisDistants = !_raccourcisDistants;
        _raccourcisRendus = false;
        Suivre();
        Alerter(_raccourcisDistants ? "raccourcis Windows envoyés au PC distant (Ctrl+Alt+Origine pour les rendre ici)" : "raccourcis Windows gardés sur ce PC");
    }

    /// <summary>Lie le crochet clavier à la fenêtre : actif pendant qu'elle est devant,
    /// relâché dès qu'on la quitte pour le reste du Bureau.</summary>
    private void Raccourcis()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        PropertyChanged += (_, e) =>
        {
            if (e.Property != IsActiveProperty) return;
            if (IsActive) _raccourcisRendus = false;   // on est revenu : on repart de chez le client
            Suivre();
        };
        CaseControle.IsCheckedChanged += (_, _) => Suivre();
        AddHandler(InputElement.GotFocusEvent, (_, _) => Suivre(), RoutingStrategies.Bubble, handledEventsToo: true);
        AddHandler(InputElement.LostFocusEvent, (_, _) => Suivre(), RoutingStrategies.Bubble, handledEventsToo: true);
        Closed += (_, _) => { _crochet?.Dispose(); _crochet = null; };
    }

    /// <summary>Recalcule l'état du crochet clavier et le crée, l'ajuste ou le retire.</summary>
    private void Suivre()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        var etat = RegleRaccourcis.Etat(_raccourcisDistants, IsActive, _voirSeulement,
            _raccourcisRendus, Controle, FocusManager?.GetFocusedElement() is TextBox);
        if (etat == EtatRaccourcis.Libre)
        {
            _crochet?.Dispose();
            _crochet = null;
            return;
        }
        if (_crochet is null)
        {
            _crochet = new CrochetRaccourcis(etat, ToucheDetournee, ToucheALacher,
                ModificateurRemonte, RaccourcisRendus);
        }
        else _crochet.Etat = etat;
    }

    private void ToucheDetournee(CrochetRaccourcis.Envoi evenement)
    {
        if (!evenement.Haut)
        {
            LacherCtrlEnAttente();
            // les modificateurs pas encore envoyés partent avant la touche
            foreach (var (vk, scan, etendue) in evenement.Modificateurs)
            {
                if (_touchesEnvoyees.Add(vk))
                    Envoyer(RequeteTouche(vk, false, scan, etendue));
            }
        }
        Envoyer(RequeteTouche(evenement.Vk, evenement.Haut, evenement.Scan, evenement.Etendue));
    }

    private void ToucheALacher(int[] touches)
    {
        foreach (var vk in touches) Envoyer(RequeteTouche(vk, true, 0, false));
    }

    private void ModificateurRemonte(int vk)
    {
        if (_touchesEnvoyees.Remove(vk)) Envoyer(RequeteTouche(vk, true, 0, false));
    }

    private void RaccourcisRendus()
    {
        _raccourcisRendus = true;
        Suivre();
        Alerter(
            "raccourcis Windows rendus à ce PC (quittez puis revenez dans la fenêtre pour les renvoyer au client)");
    }

    private string? RaisonRedemarrage()
    {
        if (_redemarrage is not { } redemarrage || DateTime.UtcNow - redemarrage.Item1 >= DureeRedemarrage)
            return null;
        return Redemarrage.Attente(redemarrage.Item2);
    }

    private void SurAttenteAccord(string client, TimeSpan reste)
    {
        if (client != _ordinateur.Client) return;
        Dispatcher.UIThread.Post(() =>
        {
            _vue.Accord.Recevoir(reste, false);
            BandeauAccord.IsVisible = true;
            DetailAccord.IsVisible = true;
            BarreAccord.IsVisible = true;
            MontrerAccord();
            _minuterieAccord.Start();
        });
    }

    private void MontrerAccord()
    {
        TitreAccord.Text = _vue.TitreAccord;
        BarreAccord.Value = _vue.Accord.Barre;
    }

    private void SurFinAccord(string client, bool acceptee, string message)
    {
        if (client != _ordinateur.Client) return;
        Dispatcher.UIThread.Post(() =>
        {
            _minuterieAccord.Stop();
            _vue.Accord.Recevoir(TimeSpan.Zero, true);
            if (!acceptee)
            {
                BandeauAccord.IsVisible = false;
                return;
            }
            TitreAccord.Text = "Accepté par la personne";
            DetailAccord.IsVisible = false;
            BarreAccord.IsVisible = false;
            DispatcherTimer.RunOnce(() => BandeauAccord.IsVisible = false, TimeSpan.FromSeconds(2));
        });
    }
}
