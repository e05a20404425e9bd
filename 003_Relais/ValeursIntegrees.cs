using System.Text.RegularExpressions;

namespace ElneRel.Relais;

/// <summary>
/// Valeurs gravees DANS l'executable par build.sh depuis infos.txt. Un build normal (dev) a tout
/// a "" et rien n'est injecte. Les options passees au programme priment toujours sur une valeur
/// integree.
/// </summary>
public static class ValeursIntegrees
{
    // Convention de l'A-INSTALAR : ElneRel-Client-<site>.exe. Le site est donc dans le nom de fichier,
    // pas dans un octet a sed.
    private const string Prefixe = "ElneRel-Client-";

    public const string Vers = "serveur.example:7010";
    public const string VersIp = "203.0.113.10";
    public const string Empreinte = "A4510FCDD1EBE57D8F5B588CC60D86A63872426CCEFD4312C3668C9F705A5B62";
    public const string Cle = "";
    public const string Site = "";

    /// <summary>Compte et cle SSH du support, poses par build.sh ; vides si le support n'est pas
    /// arme.</summary>
    public const string SupportSsh = "";
    public const string SupportCleSsh = "";

    public static bool Presentes => Vers.Length > 0;

    /// <summary>Complete la ligne de commande avec les valeurs integrees. Sans argument, a cote
    /// de reglages du support, le programme presente l'etat.</summary>
    public static string[] Completer(string[] args)
    {
        if (args.Length == 0 && ModeSupport.ReglagesAcoteDeLExecutable() != null)
            return ["etat"];  // binaire lance depuis un poste technicien : fiche, pas une aide
        string site = SiteDuNomDeFichier(Environment.ProcessPath) ?? Site;
        // Réglage du poste (et des essais) : ELNEREL_VERS (hôte:port) et ELNEREL_EMPREINTE remplacent le
        // serveur intégré ; l'adresse de secours devient alors cet hôte.
        var (vers, empreinte, _) = Serveur();
        string versIp = vers == Vers ? VersIp : Contexte.SeparerHotePort(vers, 7010).Hote;
        string[] args2 = Completer(args, vers, empreinte, Cle, site, versIp);
        if (args2.Length == 0 && Site.Length > 0)
            return ["etat"];  // rien passe en argument : plutot que d'afficher l'aide, il se presente
        return args2;
    }

    /// <summary>Le serveur que vise l'agent de ce PC : ELNEREL_VERS / ELNEREL_EMPREINTE, sinon les valeurs integrees.</summary>
    public static ModeSupport.ReglagesSupport Serveur() => new(
        Environment.GetEnvironmentVariable("ELNEREL_VERS") is { Length: > 0 } autre ? autre : Vers,
        Environment.GetEnvironmentVariable("ELNEREL_EMPREINTE") is { Length: > 0 } cle ? cle : Empreinte);

    /// <summary>Ajoute a une commande appel les options integrees absentes de la ligne, puis --tls
    /// si une empreinte est donnee et --console sauf --sans-console. Aide et version restent
    /// telles quelles.</summary>
    public static string[] Completer(string[] args, string vers, string empreinte, string cle, string site, string versIp = "")
    {
        if (vers.Length == 0)
            return args;  // build dev : aucune valeur integree
        var ligne = new List<string>(args);
        if (ligne.Count == 0 || (ligne[0].StartsWith("--", StringComparison.Ordinal) && ligne[0] is not ("--version" or "--aide" or "--help")))
            ligne.Insert(0, "appel");
        if (ligne[0] != "appel")
            return args;  // aide/version : la ligne reste utilisable telle quelle
        foreach (var (option, valeur) in
            new[] { ("--vers", vers), ("--vers-ip", versIp), ("--empreinte", empreinte), ("--cle", cle), ("--site", site) })
            if (valeur.Length > 0 && !Contient(option))
            {
                ligne.Add(option);
                ligne.Add(valeur);
            }
        if (empreinte.Length > 0 && !Contient("--tls"))
            ligne.Add("--tls");
        // La console est affichee par defaut, --sans-console la masque.
        if (!Contient("--console")
            && !Contient("--sans-console"))
            ligne.Add("--console");
        return ligne.ToArray();

        bool Contient(string option) =>
            ligne.Exists(element => element.Equals(option, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>null si le nom ne porte pas le prefixe : "(1)" des renommages Windows retire,
    /// le reste doit avoir la forme d'un nom de lien (lettres, chiffres, -, _). </summary>
    public static string? SiteDuNomDeFichier(string chemin)
    {
        if (string.IsNullOrEmpty(chemin)) return null;
        string nom = Path.GetFileNameWithoutExtension(chemin);
        if (!nom.StartsWith(Prefixe, StringComparison.OrdinalIgnoreCase)) return null;
        nom = Regex.Replace(nom[Prefixe.Length..], @"\s*\(\d+\)$", "");
        return nom.Length > 0 && nom.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? nom : null;
    }
}
