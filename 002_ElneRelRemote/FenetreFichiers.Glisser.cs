using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

public sealed partial class FenetreFichiers : Window
{
    /// <summary>Un panneau : un côté de l'explorateur.</summary>
    private sealed partial class Panneau
    {
        /// <summary>Oublie la largeur mémorisée du rail et lui rend sa largeur par défaut.</summary>
        private void RetablirRail(string cleRail, Grid corps)
        {
            Preferences.Taille(cleRail, null);
            corps.ColumnDefinitions[0].Width = new GridLength(RailParDefaut, GridUnitType.Pixel);
        }

        /// <summary>Va au dossier indiqué ; sans dossier, demande le chemin à saisir.</summary>
        private void AllerOuSaisir(string? vers)
        {
            if(vers == null) { Saisir(); return; }
            _ = AllerAsync(vers);
        }

        /// <summary>Demande un nouveau nom pour un favori, puis redessine le volet latéral.</summary>
        private async void RenommerFavoriParChoix(string chemin, string nom)
        {
            var nouveau = await Dialogue.TexteAsync(_f, "Renommer le favori", "Nom", nom);
            if(!string.IsNullOrEmpty(nouveau))
            {
                _f.RenommerFavori(Local, chemin, nouveau);
                RemplirLateral();
            }
        }

        /// <summary>Retire un favori, puis redessine le volet latéral et le fil.</summary>
        private void RetirerFavoriParChoix(string chemin)
        {
            _f.RetirerFavori(Local, chemin);
            RemplirLateral();
            Fil();
        }
    }

    /// <summary>Bouton gauche pressé dans la liste d'un panneau : point de départ d'un glisser.</summary>
    private void GlisserPresse(Panneau p, PointerPressedEventArgs e)
    {
        if(!e.GetCurrentPoint(p.Liste).Properties.IsLeftButtonPressed) return;
        var depart = e.GetPosition(this);
        _presse = p;
        _glisse = null;
        _depart = depart;
    }

    /// <summary>Le glisser commence une fois la sélection déplacée de plus de 12 pixels.</summary>
    private void GlisserBouge(Panneau p, PointerEventArgs e)
    {
        if(_presse != p || _glisse != null) return;
        if(e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && p.Selection().Count > 0
           && Point.Distance(e.GetPosition(this), _depart) > 12)
        {
            _glisse = p;
            p.GlisserCommence();
            Cursor = new Cursor(StandardCursorType.DragCopy);
        }
    }

    /// <summary>Pendant le glisser, montre la cible sous le pointeur dans l'autre panneau.</summary>
    private void GlisserSurvol(PointerEventArgs e)
    {
        if(_glisse is not { } source) return;
        var cible = source == _ici ? _labas : _ici;
        cible.Cible(cible.Sous(e.GetPosition(cible.Liste)).Item1);
    }

    /// <summary>Lâché dans l'autre panneau : transfère la sélection vers le dossier visé.</summary>
    private async void GlisserLache(PointerReleasedEventArgs e)
    {
        _presse = null;
        if(_glisse is not { } source) return;
        _glisse = null;
        Cursor = Cursor.Default;
        var cible = source == _ici ? _labas : _ici;
        cible.Cible(null);
        var pos = e.GetPosition(cible.Racine);
        if(pos.X >= 0 && pos.Y >= 0 && pos.X <= cible.Racine.Bounds.Width && pos.Y <= cible.Racine.Bounds.Height)
            await TransfererSelectionAsync(source, cible.Sous(e.GetPosition(cible.Liste)).Item2);
    }

    /// <summary>Les accès du PC distant : dossiers usuels et disques sous Windows, dossier
    /// personnel ailleurs, sinon la racine. Retient au passage le séparateur et le premier disque.</summary>
    private async Task<List<RegleTransferts.AccesDistant>> RacinesDistantesAsync()
    {
        InfoSysteme? info = null;
        try
        {
            var rep = await DemanderAsync(new Requete { Op = "info" }, null);
            info = rep.Ok ? rep.Systeme : null;
        }
        catch(Exception ex) when(ex is not OperationCanceledException) { }
        var windows = info == null || RegleTransferts.AccesDistants(info, null)?.Item1 == "\\";
        var acces = new List<RegleTransferts.AccesDistant>();
        if(windows)
        {
            try
            {
                var rep = await DemanderAsync(new Requete
                {
                    Op = "exec", Shell = "powershell",
                    Commande = "'Bureau|' + [Environment]::GetFolderPath('Desktop'); 'Documents|' + [Environment]::GetFolderPath('MyDocuments'); 'Téléchargements|' + (New-Object -ComObject Shell.Application).Namespace('shell:Downloads').Self.Path; Get-PSDrive -PSProvider FileSystem | Where-Object { $_.Used -ne $null } | ForEach-Object { 'disque|' + $_.Root + '|' + $_.Free + '|' + ($_.Used + $_.Free) }"
                }, null);
                var sortie = rep.Ok ? rep.SortieStandard ?? "" : "";
                foreach(var ligne in sortie.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var champs = ligne.Split('|');
                    if(champs is ["disque", var racine, var libre, var total]
                       && long.TryParse(libre, out var l) && long.TryParse(total, out var t) && t > 0)
                    {
                        acces.Add(RegleTransferts.Disque(racine, l, t));
                        continue;
                    }
                    if(champs is [var nom, var chemin] && chemin.Length > 0)
                        acces.Add(new RegleTransferts.AccesDistant(nom, chemin, null, null, null));
                }
            }
            catch(Exception ex) when(ex is not OperationCanceledException) { }
        }
        if(!windows || (info == null && acces.Count == 0))
        {
            try
            {
                var rep = await DemanderAsync(new Requete { Op = "exec", Shell = "sh", Commande = "echo $HOME" }, null);
                if(rep.Ok && rep.SortieStandard?.Trim() is { Length: > 1 } maison && maison.StartsWith('/'))
                    acces.Add(new RegleTransferts.AccesDistant("Dossier personnel", maison, null, null, null));
            }
            catch(Exception ex) when(ex is not OperationCanceledException) { }
        }
        var (separateur, racines) = RegleTransferts.AccesDistants(info, acces)
            ?? (acces.Any(d => d.Chemin.Length >= 2 && d.Chemin[1] == ':')
                ? ("\\", acces)
                : ("/", new List<RegleTransferts.AccesDistant>(acces) { new RegleTransferts.AccesDistant("Racine (/)", "/", null, null, null) }));
        _separateurLabas = separateur;
        _disqueLabas = racines.Select(a => a.Chemin).FirstOrDefault(c => c.Length == 3 && c[1] == ':' && c[2] == '\\');
        return racines;
    }

    /// <summary>La conduite à tenir envers les fichiers existants : imposée, mémorisée, ou
    /// demandée quand il y a des conflits ou que le transfert est gros. Refuser annule le transfert.</summary>
    private async Task<RegleConflits.Politique> DepartAsync(ISuiviTransfert suivi, long octets, int fichiers, int conflits)
    {
        var t = (Transfert)suivi;
        if(t.PolitiqueImposee is { } imposee) return imposee;
        var politique = RegleConflits.Lire(Preferences.PolitiqueConflits);
        var gros = RegleTransferts.Gros(octets, fichiers);
        if(!gros && conflits == 0) return politique;
        var dossier = t.Envoi ? t.Destination : t.DossierDestination;
        var question = gros
            ? RegleTransferts.QuestionGros(t.Envoi, t.Nom, octets, fichiers, dossier, t.Envoi ? Pc : "ce PC")
            : $"{RegleTransferts.Nombre(conflits)} fichier{(conflits > 1 ? "s existent" : " existe")} déjà dans {dossier}.";
        var choix = await Dispatcher.UIThread.InvokeAsync<RegleConflits.Politique?>(() => Dialogue.DepartTransfertAsync(this,
            gros ? t.Envoi ? "Gros envoi" : "Gros transfert" : "Fichiers existants",
            question, conflits, politique, t.Envoi ? "Envoyer" : "Recevoir"));
        if(choix is not { } retenue)
        {
            t.Annule = true;
            t.Jeton?.Cancel();
            throw new OperationCanceledException();
        }
        Preferences.PolitiqueConflits = retenue.ToString();
        return retenue;
    }
}
