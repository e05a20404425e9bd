namespace ElneRel.Relais;

/// <summary>
/// Réponse de la console du PC (ou du relais) à une <see cref="Requete"/>, en JSON dans une trame
/// <see cref="ConsoleProtocole.TypeJson"/>. <see cref="Ok"/> dit si l'opération a réussi, sinon
/// <see cref="Erreur"/> dit pourquoi ; les autres champs dépendent de l'opération.
/// </summary>
public sealed record Reponse
{
    /// <summary>L'opération a réussi.</summary>
    public bool Ok { get; init; }

    /// <summary>Motif de l'échec, quand <see cref="Ok"/> est faux.</summary>
    public string? Erreur { get; init; }

    /// <summary>Une réponse d'échec avec son motif.</summary>
    public static Reponse Echec(string erreur) => new Reponse { Ok = false, Erreur = erreur };

    // ------------------------------------------------------------ commandes

    /// <summary>Code de sortie d'une commande.</summary>
    public int Code { get; init; }

    /// <summary>Sortie standard d'une commande, ou résultat en texte (JSON, jeton…).</summary>
    public string? SortieStandard { get; init; }

    /// <summary>Sortie d'erreur d'une commande.</summary>
    public string? SortieErreur { get; init; }

    /// <summary>La sortie a été tronquée : trop volumineuse ou incomplète.</summary>
    public bool Tronque { get; init; }

    /// <summary>Processus lancé (<c>lancer</c>).</summary>
    public int Pid { get; init; }

    /// <summary>Contenu en base64, ou nature du contenu (presse-papiers : <c>texte</c>, <c>image</c>, <c>fichiers</c>).</summary>
    public string? Contenu { get; init; }

    /// <summary>Nom de l'exécutable, ou nom affiché du technicien connecté.</summary>
    public string? Executable { get; init; }

    /// <summary>Version de ElneRel sur le PC.</summary>
    public string? Version { get; init; }

    /// <summary>Mode de la session ouverte (<c>limite</c>).</summary>
    public string? Mode { get; init; }

    // ------------------------------------------------------------ fichiers et PC

    /// <summary>Taille du fichier, en octets.</summary>
    public long Taille { get; init; }

    /// <summary>Date de modification, lisible.</summary>
    public string? Modifie { get; init; }

    /// <summary>Empreinte SHA-256 du fichier, en hexadécimal.</summary>
    public string? Sha256 { get; init; }

    /// <summary>Le PC est prêt à recevoir le fichier (<c>put</c>).</summary>
    public bool Pret { get; init; }

    /// <summary>Contenu d'un dossier (<c>ls</c>).</summary>
    public IReadOnlyList<EntreeFichier>? Entrees { get; init; }

    /// <summary>Processus du PC (<c>ps</c>).</summary>
    public List<EntreeProcessus>? Processus { get; init; }

    /// <summary>Informations sur le PC (<c>info</c>).</summary>
    public InfoSysteme? Systeme { get; init; }

    /// <summary>Fiches des PC de l'annuaire.</summary>
    public List<FicheClient>? Fiches { get; init; }

    // ------------------------------------------------------------ écran

    /// <summary>Largeur de l'écran capturé, en pixels.</summary>
    public int Largeur { get; init; }

    /// <summary>Hauteur de l'écran capturé, en pixels.</summary>
    public int Hauteur { get; init; }

    /// <summary>Largeur de l'image rendue, en pixels.</summary>
    public int LargeurImage { get; init; }

    /// <summary>Hauteur de l'image rendue, en pixels.</summary>
    public int HauteurImage { get; init; }

    /// <summary>Partie de l'écran rendue ; nulle pour tout l'écran.</summary>
    public ZoneVue? Vue { get; init; }

    /// <summary>Zone de la fenêtre capturée sur l'écran : entiers séparés par des virgules.</summary>
    public string? Zone { get; init; }

    /// <summary>Nombre d'écrans du PC.</summary>
    public int Moniteurs { get; init; }

    /// <summary>Toutes les tuiles de l'image sont envoyées, pas seulement celles qui ont changé.</summary>
    public bool Complete { get; init; }

    /// <summary>Tuiles modifiées de l'image ; nulles quand il n'y a pas d'image.</summary>
    public List<Tuile>? Tuiles { get; init; }

    /// <summary>Index des tuiles couvertes par l'image vidéo.</summary>
    public List<int>? TuilesVideo { get; init; }

    /// <summary>Codec des données qui suivent (images, vidéo, son).</summary>
    public string Codec { get; init; } = "";

    /// <summary>L'image vidéo est une image clé.</summary>
    public bool Cle { get; init; }

    /// <summary>Vidéo en couleurs 4:4:4.</summary>
    public bool Couleurs444 { get; init; }

    /// <summary>Vidéo en plage de couleurs limitée (16-235).</summary>
    public bool PlageLimitee { get; init; }

    /// <summary>Mesures du codeur, séparées par des virgules.</summary>
    public string? Mesures { get; init; }

    /// <summary>Position horizontale du curseur, en fraction de l'écran ; négative s'il est caché.</summary>
    public double CurseurX { get; init; }

    /// <summary>Position verticale du curseur, en fraction de l'écran ; négative s'il est caché.</summary>
    public double CurseurY { get; init; }

    /// <summary>Forme du curseur (<c>fleche</c>, <c>texte</c>, <c>main</c>…).</summary>
    public string? FormeCurseur { get; init; }

    /// <summary>Identifiant de la forme du curseur envoyée à part ; 0 sans forme.</summary>
    public long FlecheId { get; init; }

    /// <summary>Image de la forme du curseur, PNG en base64, quand elle a changé.</summary>
    public string? FlecheImage { get; init; }

    /// <summary>Point actif de la forme du curseur, horizontalement, en pixels.</summary>
    public int FlechePointeX { get; init; }

    /// <summary>Point actif de la forme du curseur, verticalement, en pixels.</summary>
    public int FlechePointeY { get; init; }

    /// <summary>Réponse du PC à un <c>ecran-ping</c>, sans image : le flux d'images est vivant.</summary>
    public bool Pong { get; init; }

    /// <summary>Le PC répond aux <c>ecran-ping</c>.</summary>
    public bool Ping { get; init; }

    /// <summary>Le PC sait rejouer les touches par leur code de balayage.</summary>
    public bool Scancodes { get; init; }

    /// <summary>Le PC sait ne capturer qu'une partie de l'écran (<see cref="Requete.Vue"/>).</summary>
    public bool VueComprise { get; init; }

    /// <summary>Une fenêtre d'élévation (UAC) est ouverte sur le bureau sécurisé, invisible à la capture.</summary>
    public bool UacInvisible { get; init; }
}
