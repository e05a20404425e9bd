/*
 * Manages the relay's account registry and its company list, and provides the command-line entry
 * point that administers both. Account changes run inside VerrouillerComptes: the whole dictionary
 * is read with Lire, changed, then written back with Ecrire. Company changes run under
 * _verrouEntreprises, and SupprimerEntreprise takes the company lock first and then the accounts
 * lock. Invitations keep only a SHA-256 hash of a random token, which the invitee later redeems
 * with a password and a TOTP secret to activate the account. Sessions opened without a TOTP code
 * live in _sessions and are saved to sessions.json; Limitee revalidates them, and Elever grants
 * per-PC admin rights after a fresh code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ElneRel.Protocole;
using Microsoft.EntityFrameworkCore;
using QRCoder;

namespace ElneRel.Relais;

/// <summary>
/// Le registre des comptes qui peuvent se connecter au relais.
/// L’<b>identifiant</b> du compte est une adresse e-mail.
/// </summary>
public sealed partial class Comptes
{
    /// <summary>
    /// Turns a pending account request into an account and drops the request, returning an error
    /// text or null on success. Admins get a null Acces list, which Ligne shows as access to
    /// everything, while other users start with an empty list.
    /// </summary>
    private string Accepter(DemandeCompte demande, string entreprise, bool admin)
    {
        using (VerrouComptes verrou = VerrouillerComptes())
        {
            Dictionary<string, Compte> comptes = Lire();
            // An existing account, with its password hash and TOTP secret, is never overwritten by
            // a request for the same email.
            if (comptes.ContainsKey(demande.Email))
            {
                return "un compte existe deja pour " + demande.Email;
            }
            comptes[demande.Email] = new Compte(demande.Email, demande.Nom, demande.Sel, demande.Condense, demande.SecretTotp,
                true, admin, entreprise, false, admin ? null : new List<Acces>(), null, null, null, null, null, null, 0L);
            Ecrire(comptes);
            // Runs after Ecrire, so the request is removed only once the new account has been
            // written.
            RetirerDemande(demande.Email);
            return null;
        }
    }

    /// <summary>
    /// The requests file is rewritten only when the email was actually present, so an unknown email
    /// causes no write.
    /// </summary>
    private void RetirerDemande(string email)
    {
        Dictionary<string, DemandeCompte> demandes = Demandes();
        if (demandes.Remove(email))
        {
            EcrireDemandes(demandes);
        }
    }

    /// <summary>
    /// entreprises.json sits in the same directory as the accounts file; GetFullPath comes first so
    /// that a bare relative file name still yields a directory.
    /// </summary>
    private string FichierEntreprises =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_fichier)), "entreprises.json");

    public Dictionary<string, Entreprise> Entreprises()
    {
        Dictionary<string, Entreprise> liste = Stockage.Courant.LireDictionnaire<Entreprise>("entreprises", FichierEntreprises);
        // TryAdd inserts a default Maison entry only when storage lacks one, and does not write it
        // back, so Maison exists even in an empty store. Until some write saves it, that entry's
        // creation time is the time of each read.
        liste.TryAdd(Maison, new Entreprise(Maison, "VALTAVIO", true, DateTime.UtcNow, false, false, false, null, null, null));
        return liste;
    }

    private void EcrireEntreprises(Dictionary<string, Entreprise> liste)
    {
        Stockage.Courant.EcrireDictionnaire<Entreprise>("entreprises", FichierEntreprises, liste);
    }

    public string AjouterEntreprise(string code, string nom)
    {
        // Normalisation, validation, the uniqueness check and the write all happen under
        // _verrouEntreprises, so two concurrent additions cannot both pass ContainsKey and
        // overwrite each other.
        lock (_verrouEntreprises)
        {
            code = code.Trim().ToLowerInvariant();
            // Example: " Acme-2 " becomes "acme-2" and passes, while "a" (too short) and "acme_2"
            // (underscore) fail. Non-ASCII letters such as "é" also fail, because only ASCII
            // lowercase letters are accepted.
            if (code.Length < 2 || code.Length > 30
                || !code.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-'))
            {
                return "code d'entreprise : 2 a 30 lettres minuscules, chiffres ou tirets";
            }
            Dictionary<string, Entreprise> liste = Entreprises();
            if (liste.ContainsKey(code))
            {
                return "l'entreprise " + code + " existe deja";
            }
            // A blank name falls back to the code. A new company starts active, stamped with the
            // current time, with its three boolean flags false and its last three fields null.
            liste[code] = new Entreprise(code, string.IsNullOrWhiteSpace(nom) ? code : nom.Trim(), true, DateTime.UtcNow,
                false, false, false, null, null, null);
            EcrireEntreprises(liste);
            return null;
        }
    }

    public bool ValideLesExternes(string entreprise)
    {
        // An unknown company, or a null result, gives false.
        return Entreprises().GetValueOrDefault(entreprise)?.ValiderExternes ?? false;
    }

    public string ActiverEntreprise(string code, bool active)
    {
        lock (_verrouEntreprises)
        {
            Dictionary<string, Entreprise> liste = Entreprises();
            // The lookup trims the code but does not lowercase it, so callers must pass the stored
            // lowercase form.
            if (!liste.TryGetValue(code.Trim(), out Entreprise entreprise))
            {
                return "entreprise inconnue : " + code;
            }
            // Maison may be reactivated but never deactivated.
            if (!active && entreprise.Code == Maison)
            {
                return "l'entreprise VALTAVIO ne se desactive pas";
            }
            // The record copy changes only Active and is stored under the stored key
            // entreprise.Code, not under the raw argument.
            liste[entreprise.Code] = entreprise with { Active = active };
            EcrireEntreprises(liste);
            return null;
        }
    }

    public string RenommerEntreprise(string code, string nom)
    {
        lock (_verrouEntreprises)
        {
            Dictionary<string, Entreprise> liste = Entreprises();
            if (!liste.TryGetValue(code.Trim(), out Entreprise entreprise))
            {
                return "entreprise inconnue : " + code;
            }
            // The name must be non-blank and at most 64 characters once trimmed. For example, "
            // Acme  " is stored as "Acme".
            if (string.IsNullOrWhiteSpace(nom) || nom.Trim().Length > 64)
            {
                return "nom de l'entreprise : 64 caracteres au plus";
            }
            liste[entreprise.Code] = entreprise with { Nom = nom.Trim() };
            EcrireEntreprises(liste);
            return null;
        }
    }

    /// <summary>
    /// pcs is the number of computers the caller reports for this company. Deletion is refused
    /// while pcs is above zero or any account has this company as its home.
    /// </summary>
    public string SupprimerEntreprise(string code, int pcs)
    {
        lock (_verrouEntreprises)
        {
            Dictionary<string, Entreprise> liste = Entreprises();
            if (!liste.TryGetValue(code.Trim(), out Entreprise entreprise))
            {
                return "entreprise inconnue : " + code;
            }
            if (entreprise.Code == Maison)
            {
                return "l'entreprise VALTAVIO ne se supprime pas";
            }
            using (VerrouComptes verrou = VerrouillerComptes())
            {
                Dictionary<string, Compte> comptes = Lire();
                // Counts accounts whose home company matches by Meme, inside the accounts lock so
                // no account can be added between the count and the removal.
                int restants = comptes.Values.Count(c => Meme(c.Entreprise, entreprise.Code));
                if (restants > 0 || pcs > 0)
                {
                    return $"l'entreprise {entreprise.Nom} a encore {restants} compte(s) et {pcs} ordinateur(s) : les supprimer ou les deplacer d'abord (ou la suspendre)";
                }
                liste.Remove(entreprise.Code);
                EcrireEntreprises(liste);
                // After the company goes, its access grants are stripped from accounts homed
                // elsewhere. ToList snapshots the matches first, because the loop assigns into
                // comptes and would otherwise change the collection it is enumerating.
                foreach (Compte compte in comptes.Values
                    .Where(c => c.Acces != null && c.Acces.Any(a => Meme(a.Entreprise, entreprise.Code)))
                    .ToList())
                {
                    comptes[compte.Login] = compte with
                    {
                        Acces = compte.Acces.Where(a => !Meme(a.Entreprise, entreprise.Code)).ToList()
                    };
                }
                // The accounts file is rewritten even when no account held a grant for the removed
                // company.
                Ecrire(comptes);
                return null;
            }
        }
    }

    /// <summary>
    /// Command-line dispatcher: args[0] picks the command and options are found by name with
    /// Option. It returns 0 on success and 2 on a usage or business error. args must hold at least
    /// one element, because args[0] is read unchecked. Any command not listed, including a
    /// misspelled one, falls to the default branch, which creates an account.
    /// </summary>
    public static int Gerer(string[] args)
    {
        // --comptes moves the accounts file, and with it entreprises.json and sessions.json, which
        // are resolved in the same directory.
        var comptes = new Comptes(Option(args, "--comptes") ?? "/data/comptes.json");
        switch (args[0])
        {
            case "comptes":
                foreach (Compte compte in comptes.Lire().Values)
                {
                    Console.WriteLine(Ligne(compte));
                }
                return 0;
            case "entreprises":
                foreach (Entreprise entreprise in comptes.Entreprises().Values.OrderBy(e => e.Code))
                {
                    Console.WriteLine($"{entreprise.Code,-16} {entreprise.Nom,-32} {(entreprise.Active ? "active" : "desactivee")}");
                }
                return 0;
            case "entreprise-ajouter":
            {
                string erreur = comptes.AjouterEntreprise(Option(args, "--code") ?? "", Option(args, "--nom") ?? "");
                // On success the message echoes the raw --code argument, not the trimmed and
                // lowercased code actually stored.
                Console.WriteLine(erreur ?? "entreprise " + Option(args, "--code") + " creee");
                return erreur == null ? 0 : 2;
            }
            case "entreprise-activer":
            case "entreprise-desactiver":
            {
                bool activer = args[0] == "entreprise-activer";
                string erreur = comptes.ActiverEntreprise(Option(args, "--code") ?? "", activer);
                Console.WriteLine(erreur ?? "entreprise " + Option(args, "--code") + " " + (activer ? "activee" : "desactivee"));
                return erreur == null ? 0 : 2;
            }
            case "compte-supprimer":
            {
                string login = Option(args, "--login");
                if (login == null)
                {
                    Console.Error.WriteLine("compte-supprimer --login NOM");
                    return 2;
                }
                // Exit code 0 is returned whether or not the account existed; only a missing
                // --login counts as a usage error.
                Console.WriteLine(comptes.Supprimer(login) ? "compte " + login + " supprime" : "compte " + login + " inconnu");
                return 0;
            }
            case "acces-donner":
            case "acces-retirer":
            {
                // When Email yields null for --email, the raw --login value is used as is, without
                // going through Email.
                string email = Email(Option(args, "--email")) ?? Option(args, "--login");
                // Because && binds tighter than ||, this rejects a missing email, or --dossier and
                // --pc given together.
                if (email == null || Option(args, "--dossier") != null && Option(args, "--pc") != null)
                {
                    Console.Error.WriteLine(args[0] + " --email ADRESSE --entreprise CODE [--dossier DOSSIER | --pc PC] [--voir]");
                    return 2;
                }
                // The company defaults to Maison and is lowercased. --voir is a bare flag detected
                // with Contains, so it takes no value.
                var acces = new Acces((Option(args, "--entreprise") ?? Maison).ToLowerInvariant(), Option(args, "--dossier"),
                    Option(args, "--pc"), args.Contains("--voir"));
                bool donner = args[0] == "acces-donner";
                string erreur = comptes.ChangerAcces(email, acces, donner);
                Console.WriteLine(erreur ?? $"{email} : acces {acces} {(donner ? "donne" : "retire")}");
                return erreur == null ? 0 : 2;
            }
            case "compte-nom":
            {
                string email = Email(Option(args, "--email")) ?? Option(args, "--login");
                string nom = Option(args, "--nom");
                // Both the email and --nom are required; otherwise the usage text is reported as
                // the error and the exit code is 2.
                string erreur = email != null && nom != null
                    ? comptes.Renommer(email, nom)
                    : "compte-nom --email ADRESSE --nom \"Nom affiche\"";
                Console.WriteLine(erreur ?? email + " : nom " + Option(args, "--nom"));
                return erreur == null ? 0 : 2;
            }
            case "compte-deconnecter":
            {
                string email = Email(Option(args, "--email")) ?? Option(args, "--login");
                string erreur = email == null ? "compte-deconnecter --email ADRESSE" : comptes.Deconnecter(email);
                Console.WriteLine(erreur ?? email + " : machines de confiance oubliees ; sessions ouvertes : refaire compte-deconnecter depuis un poste de technicien");
                return erreur == null ? 0 : 2;
            }
            case "compte-appareils":
            {
                string email = Email(Option(args, "--email")) ?? Option(args, "--login");
                (string erreur, string liste) = email != null
                    ? comptes.Appareils(email, args.Contains("--retirer"))
                    : ("compte-appareils --email ADRESSE [--retirer]", "");
                // Prints either the error or the device list returned by Appareils; --retirer is
                // passed through as a bare flag.
                Console.WriteLine(erreur ?? liste);
                return erreur == null ? 0 : 2;
            }
            case "compte-email":
            {
                string login = Option(args, "--login");
                // Only the new address is checked with Email; the existing login is used raw.
                string email = login == null ? null : Email(Option(args, "--email"));
                if (login == null || email == null)
                {
                    Console.Error.WriteLine("compte-email --login IDENTIFIANT --email ADRESSE");
                    return 2;
                }
                string erreur = comptes.ChangerEmail(login, email);
                Console.WriteLine(erreur ?? "compte " + login + " : identifiant " + email);
                return erreur == null ? 0 : 2;
            }
            default:
            {
                // Unlike the other commands, a value given through --login here must also pass
                // Email.
                string email = Email(Option(args, "--email") ?? Option(args, "--login"));
                if (email == null)
                {
                    Console.Error.WriteLine("compte-ajouter --email ADRESSE [--nom \"Nom affiche\"] [--entreprise CODE] [--admin | --super]");
                    return 2;
                }
                string entreprise = (Option(args, "--entreprise") ?? Maison).ToLowerInvariant();
                // Only existence is checked, not whether the company is active. Maison always
                // passes because Entreprises() always contains it.
                if (!comptes.Entreprises().ContainsKey(entreprise))
                {
                    Console.Error.WriteLine($"entreprise inconnue : {entreprise} (entreprise-ajouter --code {entreprise} --nom ...)");
                    return 2;
                }
                string motDePasse = NouveauMotDePasse();
                if (motDePasse == null)
                {
                    // NouveauMotDePasse has already printed the reason on the error stream.
                    return 2;
                }
                // The value Ajouter returns is shown by AfficherCode as the TOTP secret. --admin
                // and --super are read as independent flags.
                AfficherCode(email, comptes.Ajouter(email, NomAffiche(args, email), motDePasse, args.Contains("--admin"),
                    entreprise, args.Contains("--super")));
                return 0;
            }
        }
    }

    /// <summary>Une ligne de la liste des comptes : identifiant, nom, entreprise, rôle, état et accès (jamais le mot de passe).</summary>
    public static string Ligne(Compte c)
    {
        // Precedence is agent, then super, then admin. For example, an account flagged both Super
        // and Admin shows "super-administrateur".
        string role = c.Agent != null ? "agent IA" : c.Super ? "super-administrateur" : c.Admin ? "administrateur" : "utilisateur";
        // Suspension outranks a pending invitation, so a suspended invited account shows
        // "suspendu".
        string etat = !c.Actif ? "suspendu" : c.Invitation != null ? "invite" : "actif";
        // Admins, supers and a null Acces list show "tout"; an empty list shows "aucun"; otherwise
        // each Acces is printed through its string form.
        string acces = c.Admin || c.Super || c.Acces == null ? "tout" : c.Acces.Count == 0 ? "aucun" : string.Join(", ", c.Acces);
        // Columns are left-aligned to fixed widths. Longer values are not cut, so the following
        // columns shift right.
        return $"{c.Login,-32} {c.Nom,-24} {c.Entreprise,-16} {role,-20} {etat,-9} acces : {acces}";
    }

    /// <summary>
    /// A non-empty --nom wins. Otherwise the user is prompted, and empty input or end of input
    /// (ReadLine returning null) falls back to the login.
    /// </summary>
    public static string NomAffiche(string[] args, string login)
    {
        string nom = Option(args, "--nom");
        if (!string.IsNullOrEmpty(nom))
        {
            return nom;
        }
        Console.Write("nom affiche, accents permis (Entree : " + login + ") : ");
        string saisi = Console.ReadLine()?.Trim();
        return string.IsNullOrEmpty(saisi) ? login : saisi;
    }

    public static string NouveauMotDePasse()
    {
        string motDePasse = MotDePasse("mot de passe : ");
        // Because || short-circuits, a first entry under 10 characters fails without asking for
        // confirmation; null then tells the caller to stop.
        if (motDePasse.Length < 10 || MotDePasse("encore une fois : ") != motDePasse)
        {
            Console.Error.WriteLine("mots de passe differents, ou moins de 10 caracteres");
            return null;
        }
        return motDePasse;
    }

    public static string LienTotp(string login, string secret) => TextesCommuns.LienTotp(login, secret);

    /// <summary>
    /// Prints the link from LienTotp as a text QR code with medium error correction, quiet zones
    /// and "\n" line ends, then prints the secret in clear for manual entry.
    /// </summary>
    public static void AfficherCode(string login, string secret)
    {
        string lien = LienTotp(login, secret);
        Console.WriteLine();
        Console.WriteLine("compte " + login + " cree. Dans Microsoft ou Google Authenticator : \"+\" > lire un code QR :");
        Console.WriteLine();
        using (QRCodeData donnees = new QRCodeGenerator().CreateQrCode(lien, QRCodeGenerator.ECCLevel.M))
        {
            Console.WriteLine(new AsciiQRCode(donnees).GetGraphicSmall(true, false, "\n"));
        }
        Console.WriteLine();
        Console.WriteLine($"sans appareil photo : ajouter un compte > saisir une cle : ElneRel {login}, cle {secret}, basee sur l'heure");
        Console.WriteLine("Ne copier cette cle nulle part ailleurs.");
    }

    /// <summary>
    /// Returns the argument right after the first occurrence of nom, or null when nom is absent or
    /// is the last argument. Example: in ["acces-donner","--email","a@b","--voir"], "--email" gives
    /// "a@b" and "--voir" gives null. The value is not checked, so "--nom --admin" yields
    /// "--admin".
    /// </summary>
    public static string Option(string[] args, string nom)
    {
        int position = Array.IndexOf(args, nom);
        if (position < 0 || position + 1 >= args.Length)
        {
            return null;
        }
        return args[position + 1];
    }

    /// <summary>
    /// With redirected input a whole line is read, and end of input gives "". Otherwise keys are
    /// read without echo until Enter: Backspace removes the last character, and any other key
    /// appends whatever KeyChar it reports.
    /// </summary>
    public static string MotDePasse(string invite)
    {
        Console.Write(invite);
        if (Console.IsInputRedirected)
        {
            return Console.ReadLine() ?? "";
        }
        var saisie = new StringBuilder();
        while (true)
        {
            ConsoleKeyInfo touche = Console.ReadKey(true);
            if (touche.Key == ConsoleKey.Enter)
            {
                Console.WriteLine();
                return saisie.ToString();
            }
            if (touche.Key == ConsoleKey.Backspace)
            {
                if (saisie.Length > 0)
                {
                    saisie.Length--;
                }
            }
            else
            {
                saisie.Append(touche.KeyChar);
            }
        }
    }

    /// <summary>
    /// Creates an account in invitation state, or renews the invitation of one still pending, for
    /// the address in r.Texte. cible is the company used only for a new account. The clear token
    /// leaves only in the JSON InvitationVue placed on standard output.
    /// </summary>
    private Reponse Inviter(Requete r, Identite qui, string cible)
    {
        string email = Email(r.Texte);
        if (email == null)
        {
            return Reponse.Echec("adresse e-mail invalide");
        }
        using (VerrouComptes verrou = VerrouillerComptes())
        {
            Dictionary<string, Compte> comptes = Lire();
            comptes.TryGetValue(email, out Compte existant);
            // A non-super inviter cannot touch an existing account that belongs to another
            // company.
            if (existant != null && !qui.Super && !Meme(existant.Entreprise, qui.Entreprise))
            {
                return Reponse.Echec("l'identifiant " + email + " est deja pris");
            }
            // Only accounts still carrying an Invitation can be re-invited. Renewing replaces the
            // stored hash, so any earlier token stops matching.
            if (existant != null && existant.Invitation == null)
            {
                return Reponse.Echec("le compte " + email + " est deja actif : rien a inviter");
            }
            // An existing account keeps its own company. Either way, the company must exist and be
            // active.
            string code = existant?.Entreprise ?? cible;
            if (!Entreprises().TryGetValue(code, out Entreprise entreprise) || !entreprise.Active)
            {
                return Reponse.Echec("entreprise inconnue ou desactivee : " + code);
            }
            // Existing accounts keep their roles. For a new account, super needs both a super
            // inviter and the "super" action, and super implies admin. Example: a non-super
            // inviter sending "super" creates a plain user, since super is false and the action is
            // not "admin".
            bool super = existant?.Super ?? (qui.Super && r.Action == "super");
            bool admin = existant?.Admin ?? (r.Action == "admin" || super);
            // The length limit also applies to the name of an existing account being re-invited.
            string nom = existant?.Nom ?? (string.IsNullOrWhiteSpace(r.Commande) ? email : r.Commande.Trim());
            if (nom.Length > 64)
            {
                return Reponse.Echec("nom de 64 caracteres au plus");
            }
            // 32 random bytes in base64url without padding give a 43-character token that fits in
            // a URL.
            string jeton = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');
            // Only the SHA-256 hex of the token is stored; the invitation expires DureeInvitation
            // after now.
            var invitation = new Invitation(Condense(jeton), DateTime.UtcNow + DureeInvitation, DateTime.UtcNow, qui.Nom, qui.Entreprise);
            // A new account gets empty salt, hash and TOTP secret until AccepterInvitation fills
            // them in.
            comptes[email] = existant == null
                ? new Compte(email, nom, "", "", "", true, admin, entreprise.Code, super, admin ? null : new List<Acces>(),
                    null, null, invitation, null, null, null, 0L)
                : existant with { Invitation = invitation };
            Ecrire(comptes);
            return new Reponse
            {
                Ok = true,
                SortieStandard = Json(new InvitationVue(email, nom, entreprise.Code, entreprise.Nom, invitation.Expire, qui.Nom, jeton, qui.Entreprise))
            };
        }
    }

    /// <summary>
    /// Scans every account for an unexpired invitation whose stored hash equals the hash of the
    /// trimmed token. FixedTimeEquals compares the bytes in constant time, and unequal lengths
    /// simply fail. A blank token returns null.
    /// </summary>
    private Compte CompteInvite(string jeton)
    {
        if (string.IsNullOrWhiteSpace(jeton))
        {
            return null;
        }
        byte[] condense = Encoding.ASCII.GetBytes(Condense(jeton.Trim()));
        return Lire().Values.FirstOrDefault(c =>
            c.Invitation != null
            && c.Invitation.Expire > DateTime.UtcNow
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(c.Invitation.Condense), condense));
    }

    public InvitationVue LireInvitation(string jeton)
    {
        Compte compte = CompteInvite(jeton);
        if (compte == null)
        {
            return null;
        }
        Entreprise entreprise = Entreprises().GetValueOrDefault(compte.Entreprise);
        // The token field is left null, so this view never exposes a token. A company missing from
        // the list falls back to showing its code as its name.
        return new InvitationVue(compte.Login, compte.Nom, compte.Entreprise, entreprise?.Nom ?? compte.Entreprise,
            compte.Invitation.Expire, compte.Invitation.Par, null, compte.Invitation.ParEntreprise);
    }

    public (string, Compte) AccepterInvitation(string jeton, string motDePasse, string secret, string code)
    {
        // One message covers unknown, expired and already-used tokens, so these cases cannot be
        // told apart from outside.
        const string Inconnue = "invitation inconnue, expirée ou déjà utilisée : demandez-en une nouvelle à votre administrateur";
        Compte invite = CompteInvite(jeton);
        if (invite == null)
        {
            return (Inconnue, null);
        }
        // motDePasse, secret and code must be non-null, because Length and Trim are called on them
        // directly.
        if (motDePasse.Length < 10)
        {
            return ("mot de passe d'au moins 10 caractères", null);
        }
        // The secret must be at least 26 characters, all from Alphabet. CodeValide then requires a
        // code computed from that secret, so the authenticator app must already hold the key.
        if (secret.Length < 26 || !secret.All(Alphabet.Contains))
        {
            return ("clé de l'application d'authentification invalide", null);
        }
        if (!CodeValide(secret, code.Trim()))
        {
            return ("code de l'application d'authentification incorrect : ajoutez la clé, puis saisissez le code affiché", null);
        }
        // The salt and hash are computed before taking the accounts lock, keeping the locked
        // section short.
        byte[] sel = RandomNumberGenerator.GetBytes(16);
        string condense = Convert.ToBase64String(Condenser(motDePasse, sel));
        using (VerrouComptes verrou = VerrouillerComptes())
        {
            Dictionary<string, Compte> comptes = Lire();
            // The account is re-read under the lock and its invitation hash compared with the one
            // found earlier. A renewal or a concurrent acceptance in between makes them differ,
            // and since acceptance sets Invitation to null, each token activates the account at
            // most once.
            if (!comptes.TryGetValue(invite.Login, out Compte actuel) || actuel.Invitation?.Condense != invite.Invitation?.Condense)
            {
                return (Inconnue, null);
            }
            Compte active = actuel with
            {
                Sel = Convert.ToBase64String(sel),
                Condense = condense,
                SecretTotp = secret,
                Invitation = null
            };
            comptes[actuel.Login] = active;
            Ecrire(comptes);
            return (null, active);
        }
    }

    private static string FichierSessions(string fichier) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fichier)), "sessions.json");

    /// <summary>
    /// Expired sessions are dropped on load. IO or JSON errors give an empty set rather than
    /// stopping startup.
    /// </summary>
    private static ConcurrentDictionary<string, SessionOuverte> ChargerSessions(string fichier)
    {
        try
        {
            return new ConcurrentDictionary<string, SessionOuverte>(
                Stockage.Courant.LireDictionnaire<SessionOuverte>("sessions", FichierSessions(fichier))
                    .Where(s => s.Value.Expire > DateTime.UtcNow));
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return new ConcurrentDictionary<string, SessionOuverte>();
        }
    }

    /// <summary>
    /// Expired sessions stay in _sessions until something removes them, which is why the count
    /// filters on Expire.
    /// </summary>
    public int SessionsOuvertes => _sessions.Count(s => s.Value.Expire > DateTime.UtcNow);

    /// <summary>
    /// _sessionsEcrites is set before the attempt, even if it then fails. A copy of _sessions is
    /// written, and IO and database-update errors are swallowed, so a failed save does not fail the
    /// caller.
    /// </summary>
    private void EnregistrerSessions()
    {
        _sessionsEcrites = DateTime.UtcNow;
        try
        {
            Stockage.Courant.EcrireDictionnaire<SessionOuverte>("sessions", FichierSessions(_fichier),
                new Dictionary<string, SessionOuverte>(_sessions));
        }
        catch (Exception e) when (e is IOException or DbUpdateException)
        {
        }
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters; it serves as the
    /// stored form of both invitation tokens and session keys.
    /// </summary>
    private static string Condense(string jeton) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(jeton)));

    /// <summary>
    /// Password-only login returning (token, display name, error, fourth value); every path here
    /// leaves the fourth value null. A login must pass the global block and then the per-login
    /// limit, which Essayer allows 3 tries per SessionLimitee.Blocage, invoking its callback when
    /// the limit is hit.
    /// </summary>
    private (string, string, string, string) ConnecterSansCode(string login, string motDePasse, string cleMachine)
    {
        DateTime maintenant = Maintenant();
        if (_blocages.Bloque(login, DateTime.UtcNow)
            || !_blocagesSansCode.Essayer(login, 3, SessionLimitee.Blocage, maintenant, () =>
                Telegram.Soupcon("bloque-sans-code:" + login,
                    $"3 connexions sans code ratees pour \"{login}\" : connexions sans code bloquees 15 minutes (oubli, ou quelqu'un essaie des mots de passe)",
                    false)))
        {
            return (null, "", "trop d'essais : connexion sans code bloquee quelques minutes", null);
        }
        Lire().TryGetValue(login, out Compte compte);
        Entreprise entreprise = null;
        // Every failure gives the same message: unknown, suspended, agent, still invited, company
        // missing or inactive, or wrong password. Short-circuiting keeps compte from being
        // dereferenced when it is null.
        if (compte == null || !compte.Actif || compte.Agent != null || compte.Invitation != null
            || !Entreprises().TryGetValue(compte.Entreprise, out entreprise) || !entreprise.Active
            || !CryptographicOperations.FixedTimeEquals(Condenser(motDePasse, Convert.FromBase64String(compte.Sel)),
                Convert.FromBase64String(compte.Condense)))
        {
            return (null, "", "identifiant ou mot de passe incorrect", null);
        }
        // The failure counter resets once the password is right, before SansCodePermis, so a
        // correct password clears it even when password-only access is refused.
        _blocagesSansCode.Reussir(login);
        if (!SansCodePermis(compte, entreprise))
        {
            return (null, "", "le support sans code d'authentification est désactivé pour ce compte ou son entreprise", null);
        }
        // The caller gets the clear token while _sessions is keyed by its hash. The session lasts
        // SessionLimitee.Duree, and a blank cleMachine is stored as null.
        string jeton = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        _sessions[Condense(jeton)] = new SessionOuverte(compte.Login, maintenant + SessionLimitee.Duree, true,
            string.IsNullOrWhiteSpace(cleMachine) ? null : cleMachine, false, true);
        EnregistrerSessions();
        return (jeton, compte.Nom, null, null);
    }

    /// <summary>
    /// Finds the first limited session whose key maps to identifiant through
    /// SessionLimitee.Identifiant and revalidates it on every call. If it has expired, or its
    /// account or company is no longer usable, or password-only access is no longer allowed, the
    /// session and its admin rights are removed and saved, and null is returned.
    /// </summary>
    private (string, SessionOuverte)? Limitee(string identifiant)
    {
        foreach ((string cle, SessionOuverte session) in _sessions)
        {
            if (!session.Limite || SessionLimitee.Identifiant(cle) != identifiant)
            {
                continue;
            }
            if (session.Expire <= Maintenant()
                || !Lire().TryGetValue(session.Login, out Compte compte) || !compte.Actif
                || !Entreprises().TryGetValue(compte.Entreprise, out Entreprise entreprise) || !entreprise.Active
                || !SansCodePermis(compte, entreprise))
            {
                _sessions.TryRemove(cle, out _);
                RetirerAdminSession(identifiant);
                EnregistrerSessions();
                return null;
            }
            return (cle, session);
        }
        return null;
    }

    /// <summary>
    /// PeriodeTotp gives the time step the code matches, or null. Any step not above the last
    /// accepted one for this login is a replay. Example: with 1000 stored, a code for step 1000
    /// sets rejoue, while step 1001 is accepted and stored. The lock makes the check and the update
    /// atomic.
    /// </summary>
    private bool ConsommerTotp(string login, string secret, string code, out bool rejoue)
    {
        rejoue = false;
        long? periode = PeriodeTotp(secret, code);
        if (!periode.HasValue)
        {
            return false;
        }
        lock (_periodesTotp)
        {
            if (_periodesTotp.TryGetValue(login, out long derniere) && periode.Value <= derniere)
            {
                rejoue = true;
                return false;
            }
            _periodesTotp[login] = periode.Value;
            return true;
        }
    }

    /// <summary>
    /// Grants admin tools on one PC inside a limited session once a valid TOTP code is given. It
    /// returns (grant time, error, bool); the bool is true only for a wrong code.
    /// </summary>
    public (DateTime?, string, bool) Elever(Identite qui, string pc, string code)
    {
        string limite = qui.Limite;
        // A full session has no limited identifier and gets the "already permitted" message. A
        // limited session that Limitee no longer finds has ended.
        if (limite == null || !Limitee(limite).HasValue)
        {
            return (null, qui.Limite == null
                ? "session complète : les outils d'administration sont déjà permis"
                : "session limitée terminée (8 h sans activité) : se reconnecter", false);
        }
        // Normaliser returns null for an invalid PC ID.
        string poste = AssistancePonctuelle.Normaliser(pc ?? "");
        if (poste == null)
        {
            return (null, "ID de PC invalide", false);
        }
        DateTime maintenant = Maintenant();
        if (!Lire().TryGetValue(qui.Login, out Compte compte) || string.IsNullOrEmpty(compte.SecretTotp))
        {
            return (null, "Activez la double authentification pour utiliser les outils d'administration", false);
        }
        // The attempt is counted before the code is checked. compte1 is handed back to Rendre when
        // the code turns out to be a replay.
        if (!_echecsTotp.Essayer(qui.Login, 3, SessionLimitee.Blocage, maintenant, out bool compte1, () =>
                Telegram.Soupcon("bloque-totp:" + qui.Login,
                    $"3 codes d'authentification faux pour \"{qui.Login}\" (outils d'administration, session sans code) : bloques 15 minutes",
                    false)))
        {
            return (null, $"trop de codes faux : outils d'administration bloqués {SessionLimitee.Blocage.TotalMinutes:0} min", false);
        }
        if (!ConsommerTotp(qui.Login, compte.SecretTotp, (code ?? "").Trim().Replace(" ", "", StringComparison.Ordinal), out bool rejoue))
        {
            if (rejoue)
            {
                // A replayed valid code gives its attempt back, so it does not count toward the
                // three-failure block; a wrong code keeps its count.
                _echecsTotp.Rendre(qui.Login, compte1);
                return (null, "ce code a déjà servi : attendez le suivant", false);
            }
            return (null, "code de l'application d'authentification incorrect", true);
        }
        _echecsTotp.Reussir(qui.Login);
        // The key pairs the limited identifier with the normalised PC, so the right covers this
        // session on this PC only; both DroitAdmin times start now.
        _adminLimite[limite + "|" + poste] = new DroitAdmin(maintenant, maintenant);
        return (maintenant, null, false);
    }
}
