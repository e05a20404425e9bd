namespace ElneRel.Remote;

public partial class FenetreAccueil
{
    // Session limitée terminée : on réaffiche l'identité et on invite à se reconnecter.
    private void SurSessionLimiteeFinie()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_fermee) { return; }

            _limiteAvertie = false; // nouvelle session : l'avertissement se re-prépare
            AfficherQui();
            ErreurCompte.Text = (ElneRel.Relais.ConnexionTechnicien.FinSession
                == ElneRel.Relais.RegleReprise.FinSession.Expiree
                    ? "Session de support terminée (8 h sans activité) : "
                    : "Session fermée par le serveur : ")
                + "reconnectez-vous.";
        });
    }

    // Reconnexion demandée depuis la fenêtre des fichiers.
    private void SurReconnexionDemandee(string compte, string id, string code)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (!_fermee) { PreparerReconnexion(compte, id, code); } });
    }

    // Nettoyage symétrique : pas de lambda anonyme vers le statique.
    private void Desabonner(object? a, System.EventArgs b)
    {
        ElneRel.Relais.ConnexionTechnicien.SessionLimiteeFinie -= SurSessionLimiteeFinie;
        FenetreFichiers.ReconnexionDemandee -= SurReconnexionDemandee;
    }

    // Appelé à chaque changement d'état.
    private void SurEtatChange(object? a, System.EventArgs b)
    {
        SuivreLimite();
    }

    // Raccourci masqué Ctrl+Maj+K : fenêtre Expert, réservée au technicien
    // connecté et jamais pendant une session limitée.
    private void SurToucheExpert(object? a, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.K
            && e.KeyModifiers == (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Shift)
            && ElneRel.Relais.ConnexionTechnicien.Technicien != null
            && !ElneRel.Relais.ConnexionTechnicien.SessionLimiteeActive)
        {
            e.Handled = true;
            FenetreExpert.Ouvrir(this, () => _ordinateurs);
        }
    }

    // Fenêtre réduite → zone de notification, si la préférence est active.
    private void SurProprieteChangee(object? a, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Controls.Window.WindowStateProperty
            && WindowState == Avalonia.Controls.WindowState.Minimized
            && Preferences.ZoneNotification)
        {
            Hide();
        }
    }

    // Fermer ElneRel avec un transfert de fichier en cours : avertir.
    private async void SurFermeture(object? a, Avalonia.Controls.WindowClosingEventArgs e)
    {
        if (!_fermetureConfirmee
            && ElneRel.Relais.RegleTransferts.ConfirmationRequise(FenetreFichiers.TransfertsActifs))
        {
            e.Cancel = true;
            switch (await Dialogue.TransfertEnCoursAsync(this, FenetreFichiers.Resume(null), "Arrêter et fermer", true))
            {
                case Dialogue.ChoixTransfert.ArrierePlan:
                    WindowState = Avalonia.Controls.WindowState.Minimized;
                    break;
                case Dialogue.ChoixTransfert.Arreter:
                    FenetreFichiers.ArreterTout(null);
                    _fermetureConfirmee = true; // le Close() suivant n'est pas re-questionné
                    Close();
                    break;
            }
            return;
        }
        Fermeture();
    }

    // Nettoyage symétrique de SuivreTransferts.
    private void SurFermee(object? a, System.EventArgs b)
    {
        _fermee = true;
        FenetreFichiers.TransfertsChange -= SuivreTransferts;
    }

    private void SurToucheEntree(object? a, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter)
        {
            Controler_Click(this, new Avalonia.Interactivity.RoutedEventArgs());
        }
    }

    /// <summary>Identifiant saisi sans espaces superflus, ou null s'il est vide.</summary>
    internal static string? IdentifiantNormalise(string? t) => string.IsNullOrWhiteSpace(t) ? null : t.Trim();
}
