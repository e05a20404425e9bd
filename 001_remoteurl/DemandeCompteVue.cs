/*
 * Holds the values of an account request form and sends them through a delegate given at
 * construction, keeping a local error and a sending flag. Email, Code, Erreur and Envoi go through
 * Changer, and a changed email also announces LienTotp, which is rebuilt from the email and the
 * secret. EnvoyerAsync checks that both passwords match, then passes every field to the delegate
 * as one tuple. On failure the exception message becomes the error.
 */
using ElneRel.Relais;

namespace ElneRel.Remote;

// Formulaire Demander un compte : les valeurs, l'envoi et l'erreur locale. Pur : l'envoi est un délégué.
public sealed class DemandeCompteVue : Observable {
    public const string MessageDifferents = "les deux mots de passe sont différents";

    public string TitreFenetre => "Demander un compte - ElneRel Remote";

    public string Secret { get; }
    public string TexteCle => "Clé : " + Secret;

    private string _email;

    private string _erreur;
    private string _code;
    private bool _envoi;

    private readonly string _emailInitial;
    private readonly Func<(string Email, string Nom, string Entreprise, string Message, string MotDePasse, string Secret, string Code), CancellationToken, Task<string>> _envoyer;

    public DemandeCompteVue(
        string email,
        string secret,
        Func<(string Email, string Nom, string Entreprise, string Message, string MotDePasse, string Secret, string Code), CancellationToken, Task<string>> envoyer) {
        _emailInitial = email;
        _envoyer = envoyer;
        _email = _emailInitial;
        _erreur = "";
        _code = "";
        Secret = secret;
        Nom = "";
        Entreprise = "";
        Message = "";
        MotDePasse = "";
        Confirmation = "";
    }

    public string Email {
        get => _email;
        set { if (Changer(ref _email, value ?? "")) { Dire(nameof(LienTotp)); } }
    }
    public string Nom { get; set; }
    public string Entreprise { get; set; }
    public string Message { get; set; }
    public string MotDePasse { get; set; }
    public string Confirmation { get; set; }

    // Code de l'application d'authentification, envoyé avec la demande.
    public string Code {
        get => _code;
        set => Changer(ref _code, value ?? "");
    }
    public string LienTotp => TextesCommuns.LienTotp(_email, Secret);
    /// <summary>
    /// True only when a non-empty email was given at construction; an empty one gives false.
    /// </summary>
    public bool FocusNom => _emailInitial.Length > 0;
    public string Erreur { get => _erreur; private set => Changer(ref _erreur, value); }
    public bool Envoi { get => _envoi; private set => Changer(ref _envoi, value); }

    // Envoie après avoir vérifié que les deux mots de passe sont identiques.
    // Null, erreur affichée : la fenêtre reste pour corriger.
    public async Task<string?> EnvoyerAsync(CancellationToken jeton = default) {
        // Cleared first, so an earlier error never stays shown after a new attempt.
        Erreur = "";
        if (MotDePasse != Confirmation) {
            Erreur = MessageDifferents;
            return null;
        }
        // Envoi is set back to false only in the failure path; a successful send leaves it true.
        Envoi = true;
        try {
            return await _envoyer((_email, Nom, Entreprise, Message, MotDePasse, Secret, Code), jeton);
        } catch (Exception ex) {
            Erreur = ex.Message;
            // The code is emptied after a failure, so the next attempt needs a newly typed code.
            Code = "";
            Envoi = false;
            return null;
        }
    }

    /// <summary>
    /// A reply "Demande reçue" becomes that text followed by a period, a blank line and the
    /// acceptance notice.
    /// </summary>
    public static string MessageReussite(string reponse) => reponse + ".\n\nVous pourrez vous connecter dès qu'elle sera acceptée.";
}
