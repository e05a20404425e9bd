/*
 * Builds a two-column Avalonia window for requesting an account and enrolling an authenticator
 * app, with the form state kept in a DemandeCompteVue. Each text box copies its text into the view
 * model whenever it changes. The window listens to the view model's PropertyChanged to redraw the
 * QR code, show the error text, write the code back and enable or disable the button. The TOTP
 * secret is either passed in or made by ConnexionTechnicien.NouveauSecret. The view model sends
 * through a delegate that forwards every field plus that secret to
 * ConnexionTechnicien.DemanderCompteAsync, and a non-null reply leads to an info dialog and then
 * closes the window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElneRel.Interface;
using ElneRel.Modeles;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Demande de compte : e-mail, nom, entreprise, puis enrôlement de l'authentificateur. Le client tient son
/// propre secret TOTP pendant cette demande.
/// </summary>
public sealed class FenetreDemandeCompte : Window
{
    private readonly DemandeCompteVue _vue;
    private readonly TextBox _email = new(), _nom = new() { MaxLength = 64 }, _entreprise = new() { MaxLength = 64 };
    private readonly TextBox _message = new() { MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56 };
    private readonly TextBox _motDePasse = new() { PasswordChar = '•' }, _confirmation = new() { PasswordChar = '•' };
    private readonly Image _qr = new() { Width = 180, Height = 180 };
    private readonly SelectableTextBlock _cle = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12), FontFamily = new FontFamily("monospace") };
    private readonly TextBox _code = new() { MaxLength = 6 };
    private readonly TextBlock _erreur = new() { Classes = { "Erreur" } };
    private readonly Button _bouton = new() { Content = "Envoyer la demande", Classes = { "Principal" }, IsDefault = true, Margin = new Thickness(0, 10, 0, 0) };

    public FenetreDemandeCompte(string email, string? secret = null)
    {
        // The delegate is the view model's only route to the server: it unpacks the request object
        // d into separate arguments and passes the second argument c through unchanged.
        _vue = new DemandeCompteVue(email, secret ?? ConnexionTechnicien.NouveauSecret(), (d, c) => ConnexionTechnicien.DemanderCompteAsync(d.Email, d.Nom, d.Entreprise, d.MotDePasse, d.Code, d.Message, d.Secret, c));
        Title = _vue.TitreFenetre;
        Width = 880; Height = 620; MinWidth = 780; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var gauche = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        var pile = gauche;
        void AjouterChamp(string titre, Control champ)
        {
            pile.Children.Add(new TextBlock { Text = titre, TextWrapping = TextWrapping.Wrap });
            pile.Children.Add(champ);
        }

        gauche.Children.Add(new TextBlock { Text = "Demander un compte", FontSize = 20, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        gauche.Children.Add(new TextBlock { Text = "Un administrateur examine la demande. Une fois acceptée, vous vous connectez avec cet e-mail, ce mot de passe et le code de votre application d'authentification.", Classes = { "Aide" }, Margin = new Thickness(0, 0, 0, 16) });
        AjouterChamp("E-mail", _email);
        AjouterChamp("Nom et prénom (vu par les clients)", _nom);
        AjouterChamp("Entreprise : le code donné par votre administrateur, ou le nom de votre société", _entreprise);
        AjouterChamp("Message pour l'administrateur (facultatif)", _message);
        AjouterChamp("Mot de passe (10 caractères au moins)", _motDePasse);
        AjouterChamp("Mot de passe, encore une fois", _confirmation);

        var droite = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
        // AjouterChamp captures the variable pile, not its value, so after this reassignment the
        // code field added below goes into the right column.
        pile = droite;
        droite.Children.Add(new TextBlock { Text = "Application d'authentification", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 4) });
        droite.Children.Add(new TextBlock { Text = "Dans Microsoft ou Google Authenticator : « + », puis lire ce code QR (ou saisir la clé). Ensuite, le code à 6 chiffres qu'elle affiche.", Classes = { "Aide" } });
        droite.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(8), Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Child = _qr });
        droite.Children.Add(_cle);
        AjouterChamp("Code de l'application (6 chiffres)", _code);
        droite.Children.Add(_bouton);
        droite.Children.Add(_erreur);

        var grille = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(28, 18, 28, 20) };
        // Only the right column is placed explicitly, in column 1; the left panel stays in the
        // default column 0 of the two equal star columns.
        Grid.SetColumn(droite, 1);
        grille.Children.Add(gauche);
        grille.Children.Add(droite);
        Content = new ScrollViewer { Content = grille };

        // These initial values are set before the TextChanged and PropertyChanged handlers are
        // attached. The e-mail is therefore not sent back to the view model, which already
        // received it in its constructor, and the first QR image is drawn directly.
        _email.Text = email; _cle.Text = _vue.TexteCle; AfficherQr();
        _email.TextChanged += (_, _) => _vue.Email = _email.Text ?? "";
        _nom.TextChanged += (_, _) => _vue.Nom = _nom.Text ?? "";
        _entreprise.TextChanged += (_, _) => _vue.Entreprise = _entreprise.Text ?? "";
        _message.TextChanged += (_, _) => _vue.Message = _message.Text ?? "";
        _motDePasse.TextChanged += (_, _) => _vue.MotDePasse = _motDePasse.Text ?? "";
        _confirmation.TextChanged += (_, _) => _vue.Confirmation = _confirmation.Text ?? "";
        _code.TextChanged += (_, _) => _vue.Code = _code.Text ?? "";
        _vue.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(DemandeCompteVue.LienTotp): AfficherQr(); break;
                case nameof(DemandeCompteVue.Erreur): _erreur.Text = _vue.Erreur; break;
                // Writing _code.Text raises TextChanged, which sets _vue.Code again. The
                // inequality check stops this round trip from looping and leaves the box untouched
                // when it already matches.
                case nameof(DemandeCompteVue.Code): if (_code.Text != _vue.Code) _code.Text = _vue.Code; break;
                // The button stays disabled while Envoi is true, which blocks a second click
                // during a send.
                case nameof(DemandeCompteVue.Envoi): _bouton.IsEnabled = !_vue.Envoi; break;
            }
        };
        _bouton.Click += async (_, _) => await EnvoyerAsync();
        // Focus goes to the name box when the view model asks for it, otherwise to the e-mail box.
        Opened += (_, _) => (_vue.FocusNom ? (Control)_nom : _email).Focus();
    }

    private void AfficherQr()
    {
        // Error correction level M is used, and GetGraphic(8) renders 8 pixels per module. The
        // resulting PNG is then scaled to fit the 180 by 180 image.
        using var donnees = new QRCoder.QRCodeGenerator().CreateQrCode(_vue.LienTotp, QRCoder.QRCodeGenerator.ECCLevel.M);
        using var flux = new System.IO.MemoryStream(new QRCoder.PngByteQRCode(donnees).GetGraphic(8));
        // The old bitmap is disposed only after the new one is assigned, so the image never shows
        // a disposed bitmap. On the first call Source is null and nothing is disposed.
        var ancienne = _qr.Source as IDisposable;
        _qr.Source = new Avalonia.Media.Imaging.Bitmap(flux);
        ancienne?.Dispose();
    }

    private async System.Threading.Tasks.Task EnvoyerAsync()
    {
        var reponse = await _vue.EnvoyerAsync();
        // A null reply returns without closing, so the user can correct the form and send again.
        if (reponse is null) return;
        // Close runs only after the dialog has been dismissed, because the dialog is awaited
        // first.
        await Dialogue.MessageAsync(this, DemandeCompteVue.MessageReussite(reponse), Icone.Info);
        Close();
    }
}
