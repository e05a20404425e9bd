namespace ElneRel.Relais;

/// <summary>
/// Requête de la console technicien (ou du relais) vers la console du PC, en JSON dans une trame
/// <see cref="ConsoleProtocole.TypeJson"/>. <see cref="Op"/> nomme l'opération ; les autres champs
/// ne servent qu'aux opérations qui les lisent, et restent à leur valeur par défaut sinon.
/// </summary>
public sealed record Requete
{
    /// <summary>Marque mise à la place d'un secret dans une copie masquée.</summary>
    public const string Masque = "***";

    /// <summary>L'opération : <c>exec</c>, <c>ls</c>, <c>put</c>, <c>ecran</c>, <c>entree</c>, <c>connexion</c>…</summary>
    public string Op { get; init; } = "";

    // ------------------------------------------------------------ champs communs

    /// <summary>Précision de l'opération (<c>entree</c> : bas, haut, deplace, texte… ; comptes : admin, oui, non…).</summary>
    public string? Action { get; init; }

    /// <summary>Texte libre : texte à taper, ID d'un PC, identifiant de connexion, jeton.</summary>
    public string? Texte { get; init; }

    /// <summary>Commande à exécuter ; pour une connexion, le code de l'application d'authentification.</summary>
    public string? Commande { get; init; }

    /// <summary>Arguments d'une commande ; pour une connexion, le mot de passe.</summary>
    public string? Arguments { get; init; }

    /// <summary>Chemin sur le PC (fichier ou dossier).</summary>
    public string? Chemin { get; init; }

    /// <summary>Destination d'un renommage ; nom du poste qui se connecte.</summary>
    public string? Vers { get; init; }

    /// <summary>Dossier de travail d'une commande ; dossier d'un carnet, entreprise, ou message joint.</summary>
    public string? Dossier { get; init; }

    /// <summary>Format de la réponse (<c>json</c>) ou des images.</summary>
    public string? Format { get; init; }

    /// <summary>Mode de l'opération (saisie : <c>translate</c>…).</summary>
    public string? Mode { get; init; }

    /// <summary>Session de commandes, ou jeton de l'appareil pour une connexion.</summary>
    public string? Session { get; init; }

    /// <summary>Interpréteur des commandes (<c>powershell</c>, <c>cmd</c>, <c>sh</c>) ; secret du portail pour ses opérations.</summary>
    public string? Shell { get; init; }

    /// <summary>Fenêtre visée (capture, onglets, contrôles, saisie).</summary>
    public string? Fenetre { get; init; }

    /// <summary>Processus visé (<c>kill</c>).</summary>
    public int Pid { get; init; }

    /// <summary>Délai de la commande, en millisecondes.</summary>
    public int DelaiMs { get; init; }

    // ------------------------------------------------------------ fichiers

    /// <summary>Taille annoncée d'un fichier envoyé (<c>put</c>), en octets.</summary>
    public long Taille { get; init; }

    /// <summary>Position de reprise d'un transfert, en octets.</summary>
    public long Decalage { get; init; }

    /// <summary>Un <c>put</c> qui peut reprendre un envoi interrompu.</summary>
    public bool Reprise { get; init; }

    /// <summary>Date de modification à poser sur le fichier reçu, ISO 8601 UTC.</summary>
    public string? ModifieUtc { get; init; }

    /// <summary>Suppression ou création avec le contenu des sous-dossiers.</summary>
    public bool Recursif { get; init; }

    // ------------------------------------------------------------ écran

    /// <summary>Écran capturé : 0 pour tous, 1 pour le principal.</summary>
    public int Ecran { get; init; }

    /// <summary>Qualité JPEG demandée, de 1 à 100 ; 0 laisse le PC choisir.</summary>
    public int Qualite { get; init; }

    /// <summary>Largeur maximale de l'image rendue, en pixels ; 0 pour la taille réelle.</summary>
    public int LargeurMax { get; init; }

    /// <summary>Largeur affichée chez le technicien, en pixels.</summary>
    public int Largeur { get; init; }

    /// <summary>Partie de l'écran demandée (zoom), en fractions de l'écran ; nulle pour tout l'écran.</summary>
    public ZoneVue? Vue { get; init; }

    /// <summary>Résolution à imposer à l'écran du PC (<c>1920x1080</c>) ; nulle pour celle d'origine.</summary>
    public string? Resolution { get; init; }

    /// <summary>Mode de capture des images (<c>tuiles-h264</c>…).</summary>
    public string? ModeImage { get; init; }

    /// <summary>Codecs vidéo que le technicien sait décoder, séparés par des virgules.</summary>
    public string? Codecs { get; init; }

    /// <summary>Le codec demandé est imposé : pas de repli sur un autre.</summary>
    public bool CodecImpose { get; init; }

    /// <summary>Vidéo en couleurs 4:4:4.</summary>
    public bool Couleurs444 { get; init; }

    /// <summary>Le 4:4:4 par plans séparés.</summary>
    public bool Virgule444 { get; init; }

    /// <summary>Réglage de l'étalonnage de la qualité ; 0 pour celui par défaut.</summary>
    public int Etalonnage { get; init; }

    /// <summary>Le technicien affine les images après décodage.</summary>
    public bool Postdecodage { get; init; }

    /// <summary>Une image clé est demandée (vidéo reprise après une coupure).</summary>
    public bool ImageCle { get; init; }

    /// <summary>Tuiles reprises en PNG dès la première image.</summary>
    public bool TuilesNettes { get; init; }

    /// <summary>Images en retard chez le technicien, pour ralentir la cadence.</summary>
    public int Retard { get; init; }

    /// <summary>Le curseur n'est pas dessiné dans l'image.</summary>
    public bool SansCurseur { get; init; }

    /// <summary>La forme du curseur est envoyée à part de l'image.</summary>
    public bool FlecheAPart { get; init; }

    /// <summary>La position du curseur accompagne chaque image.</summary>
    public bool EnvoyerCurseur { get; init; }

    /// <summary>Le fond d'écran est masqué pendant la session.</summary>
    public bool SansFond { get; init; }

    /// <summary>Son compressé en Opus plutôt qu'en mu-law.</summary>
    public bool SonOpus { get; init; }

    /// <summary>Capture de la fenêtre au premier plan.</summary>
    public bool PremierPlan { get; init; }

    /// <summary>La fenêtre capturée est d'abord restaurée et mise devant.</summary>
    public bool Avant { get; init; }

    // ------------------------------------------------------------ saisie

    /// <summary>Position horizontale, en fraction de l'écran (0 à 1).</summary>
    public double X { get; init; }

    /// <summary>Position verticale, en fraction de l'écran (0 à 1).</summary>
    public double Y { get; init; }

    /// <summary>Bouton de la souris (<c>gauche</c>, <c>droit</c>, <c>milieu</c>).</summary>
    public string? Bouton { get; init; }

    /// <summary>Molette : 120 par cran ; défilement : nombre de pas.</summary>
    public int Delta { get; init; }

    /// <summary>Code de touche virtuelle.</summary>
    public int Touche { get; init; }

    /// <summary>Code de balayage de la touche.</summary>
    public int Scan { get; init; }

    /// <summary>Touche du pavé étendu.</summary>
    public bool Etendue { get; init; }

    /// <summary>État des verrous (majuscules, pavé numérique, défilement) ; nul pour ne pas les aligner.</summary>
    public int? Verrous { get; init; }

    /// <summary>Posé par le PC sur une saisie admise en session de lecture seule.</summary>
    public bool LectureSeule { get; init; }

    // ------------------------------------------------------------ liaison et comptes

    /// <summary>Relais UDP proposé pour une liaison directe (<c>p2p</c>).</summary>
    public string? Relais { get; init; }

    /// <summary>Compte Windows pour installer l'accès permanent.</summary>
    public string? Utilisateur { get; init; }

    /// <summary>Mot de passe de <see cref="Utilisateur"/>.</summary>
    public string? MotDePasse { get; init; }

    /// <summary>
    /// Copie pour la trace : le mot de passe, et pour les opérations d'identification le mot de
    /// passe, le code, le jeton et le secret du portail, remplacés par <see cref="Masque"/>.
    /// </summary>
    public Requete Masquee()
    {
        Requete copie = this with { MotDePasse = Cacher(MotDePasse) };
        return Op switch
        {
            // Connexion : mot de passe (Arguments), code (Commande), jeton de l'appareil (Session),
            // secret du portail (Shell).
            "connexion" => copie with
            {
                Arguments = Cacher(Arguments), Commande = Cacher(Commande),
                Session = Cacher(Session), Shell = Cacher(Shell),
            },
            // Invitation : jeton d'invitation (Texte), mot de passe, secret et code TOTP, secret du portail.
            "invitation-lire" or "invitation-accepter" => copie with
            {
                Texte = Cacher(Texte), Arguments = Cacher(Arguments), Commande = Cacher(Commande),
                Session = Cacher(Session), Shell = Cacher(Shell),
            },
            // Demande de compte : mot de passe, secret et code TOTP.
            "compte-demander" => copie with
            {
                Arguments = Cacher(Arguments), Session = Cacher(Session), Vers = Cacher(Vers),
            },
            // Reprise d'une session par son jeton.
            "jeton" => copie with { Texte = Cacher(Texte) },
            // Élévation : code de l'application d'authentification.
            "elever" => copie with { Commande = Cacher(Commande) },
            "pc-demandes-a-aviser" or "pc-demandes-avisees" => copie with { Shell = Cacher(Shell) },
            _ => copie,
        };
    }

    /// <summary>Le secret remplacé par <see cref="Masque"/> ; absent ou vide, il reste tel quel.</summary>
    private static string? Cacher(string? secret) => string.IsNullOrEmpty(secret) ? secret : Masque;
}
