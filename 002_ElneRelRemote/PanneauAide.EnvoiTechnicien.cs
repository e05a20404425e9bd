/*
 * Sends the user's message to a technician after a button click, along with a code and its expiry.
 * A dialog collects the message first, and cancelling it stops everything. The send runs off the
 * UI thread. The view model is told when the send starts, succeeds or fails, and when it ends.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ElneRel.Relais;

namespace ElneRel.Remote;

public partial class PanneauAide : UserControl
{
    private async void EnvoyerAuTechnicien_Clic(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Ignores repeat clicks while a send is already running.
        if (_vue.EnvoiEnCours) return;

        var fenetre = TopLevel.GetTopLevel(this) as Window;
        if (fenetre is null) return;

        string message = await Dialogue.EnvoiTechnicienAsync(fenetre,
            DestinataireAide(TexteAppartenance.Text));
        if (message is null) return;

        _vue.DebutEnvoi();
        BoutonEnvoyerTechnicien.IsEnabled = false;
        TexteEnvoyerTechnicien.Text = "Envoi en cours…";

        // The code comes from _etat when help goes through the service, otherwise from Aide. It is
        // captured before the await and passed to both the success and failure handlers.
        string code = Aide.ParLeService ? _etat?.Code : Aide.Code;
        DateTime expire = _vue.ProchainCode;
        try
        {
            // After 30 seconds the token cancels the send, which surfaces as
            // OperationCanceledException in the catch below.
            using var delai = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            // When help goes through the service, null is passed instead of the one-off assistance
            // code.
            var (destinataire, a, nouveauCode) = await System.Threading.Tasks.Task.Run(() =>
                ConnexionTechnicien.EnvoyerAuTechnicienAsync(message,
                    Aide.ParLeService ? null : AssistancePonctuelle.Code, expire, delai.Token));
            _vue.EnvoiReussi(destinataire, a, nouveauCode, code);
            Noter($"{DateTime.Now:HH:mm}  ID et code envoyés au technicien {destinataire} (Telegram)");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Net.Sockets.SocketException
            or OperationCanceledException or System.Security.Authentication.AuthenticationException
            or UnauthorizedAccessException)
        {
            _vue.EnvoiEchoue(ex, code);
        }
        finally
        {
            // Runs whatever the outcome, so the button is re-enabled even when an unlisted
            // exception escapes.
            _vue.FinEnvoi();
            BoutonEnvoyerTechnicien.IsEnabled = true;
        }
    }
}
