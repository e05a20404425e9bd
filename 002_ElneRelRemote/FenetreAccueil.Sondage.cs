using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using ElneRel.Relais;

namespace ElneRel.Remote;

public partial class FenetreAccueil : Window
{
    async Task RafraichirAsync()
    {
        if (_sondageEnCours || ConnexionTechnicien.Technicien == null || ConnexionTechnicien.SessionLimiteeActive)
            return;

        // on écarte le sondage qui traîne : le message attend les quinze secondes du serveur
        _sondageEnCours = true;
        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            var fiches = await LiaisonConsole.AnnuaireAsync(Hote, Serveur.Port, delai.Token);
            // le compte a été monté : on ne s'obstine plus
            _injoignableDepuis = null;

            _recentsParId = fiches
                .Where(f => !CePc.Est(f) && f.IdParCode() != null)
                .ToList();

            // seul l'annuaire avec dossier correspond aux lignes de l'accueil
            var annuaire = fiches
                .Where(f => !CePc.Est(f) && f.IdParCode() == null)
                .ToList();

            // l'id fait foi : le contact qui le porte ne vise plus
            foreach (var contact in ContactsId.Lire().Where(c => annuaire.Any(f => f.Id == c.Id)))
                ContactsId.Ecrire(contact.Id, null);

            _panneauAide.MontrerAjoutCarnet(!fiches.Any(CePc.Est));

            foreach (var fiche in annuaire)
            {
                var s = _ordinateurs.FirstOrDefault(s =>
                    string.Equals(s.Client, fiche.Pc, StringComparison.OrdinalIgnoreCase));
                if (s == null)
                {
                    s = new Ordinateur(fiche.Pc);
                    _ordinateurs.Add(s);
                }

                s.Nom = fiche.Nom;
                s.Dossier = fiche.Dossier;
                s.Personnel = fiche.Personnel;
                s.NomEntreprise = fiche.NomEntreprise;
                s.DossierEntreprise = fiche.DossierEntreprise;
                s.Notes = fiche.Notes;
                s.Machine = fiche.Machine ?? s.Machine;
                s.Id = fiche.Id;
                s.IdChange = fiche is { AncienId: { } ancien, IdChange: { } change }
                    ? MigrationCle.Texte(ancien, change)
                    : null;
                s.Connecte = fiche.Connecte;
                s.Occupe = fiche.Occupe;
                s.Accord = fiche.Accord;
                Prevenir(fiche.Pc, s.Titre, fiche.Occupe, fiche.Libere);
                if (fiche.Id is { } mid) Prevenir(mid, s.Titre, fiche.Occupe, fiche.Libere);

                // le serveur dit s'il l'a déjà vue
                if (!fiche.Connecte)
                    s.VuLe = AccueilVue.VuLe(fiche.Vu, DateTime.Today);
            }

            // retiré de l'annuaire
            _ordinateurs.RemoveAll(s => !annuaire.Any(f =>
                string.Equals(f.Pc, s.Client, StringComparison.OrdinalIgnoreCase)
                && (f.Id == null || f.Id == s.Id)));

            SuivreContactsId();

            SousTitreOrdinateurs.Text = AccueilVue.SousTitre(_ordinateurs);
            TexteEtat.Text = "";

            if (_choix != null)
            {
                // la connexion suit le verdict de l'annuaire : un poste indisponible ne se rappelle pas
                BoutonConnecterChoix.IsEnabled = _choix.Connecte;
                AfficherDetail(_choix);
            }
        }
        catch (Exception ex) when (ConnexionTechnicien.Technicien == null)
        {
            // expirée ou rappelée en plein sondage : on invite à revenir au lieu de crier dans le vide
            AfficherQui();
            ErreurCompte.Text = ex.Message;
        }
        catch (Exception ex)
        {
            // premier échec garde son instant : il sert au « depuis combien de temps »
            var depuis = _injoignableDepuis ??= DateTime.Now;

            foreach (var s in _ordinateurs.Where(o => !o.ParId && o.Connecte))
            {
                s.Connecte = false;
                s.VuLe = null;
            }

            // le rappel ne dépend pas de l'annuaire : une machine du carnet se rappelle sans lui
            BoutonConnecterChoix.IsEnabled = _choix?.ParId ?? false;
            TexteEtat.Text = AccueilVue.TexteInjoignable(_injoignableDepuis.Value, ex);
        }
        finally
        {
            _sondageEnCours = false;
        }
    }
}
