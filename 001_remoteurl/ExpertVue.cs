using ElneRel.Relais;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElneRel.Remote;

/// <summary>
/// Contenu et résultats du mode expert, <b>sans aucune interface</b>. Il existe trois visages du
/// serveur (console, Gtk, Avalonia) et le reste de l'application est déjà partagé : avant cela, le
/// mode expert ne l'était pas, car il était intégralement dans le code Gtk. Sans ce type, la
/// version Avalonia aurait refait toutes les règles (qu'est ce qui est livré, qu'est ce qui est
/// masqué) ou aurait continué de dépendre de Gtk.
/// <para>Ne contient aucun widget ni couleur : le <see cref="Genre"/> désigne la nature d'un
/// passage, et chaque façade choisit sa couleur et sa police, ce qui permet de les distinguer aussi
/// par autre chose que la teinte (un daltonien ne les voit pas).</para>
/// </summary>
public sealed class ExpertVue
{
    /// <summary>Nature d'un passage du résultat, indépendante de la forme de chaque façade.</summary>
    public enum Genre
    {
        Texte,
        Erreur,
        Avertissement,
        Discret
    }

    /// <summary>Titre du groupe des scripts personnels dans l'arbre.</summary>
    public const string TitrePersonnels = "Scripts personnalisés";

    private readonly IReadOnlyList<Commande> _defauts;
    private readonly Func<IEnumerable<Commande>, IEnumerable<Commande>> _avecIntegrees;

    /// <summary>Lignes des commandes de base, livrées avec l'application.</summary>
    private readonly IReadOnlyList<LigneCommande> _livrees;

    /// <summary>
    /// Session PAR PC. L'identifiant reste dans ce PC pendant le temps de la collaboration :
    /// il n'est jamais stocké, il est oublié dès le retour au mode projet. Chaque PC a la
    /// sienne, donc la même commande peut tourner simultanément sur plusieurs ordinateurs
    /// liés sans qu'ils se mélangent.
    /// </summary>
    private readonly Dictionary<string, string> _sessions = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Commandes de l'entreprise (reçues) ou vide hors-ligne.</summary>
    public List<Commande> Entreprise { get; set; } = new();

    /// <summary>Commandes personnelles du poste (locales ou lues du couple).</summary>
    public List<Commande> Personnelles { get; set; } = new();

    public ExpertVue(IReadOnlyList<Commande> defauts,
        Func<IEnumerable<Commande>, IEnumerable<Commande>> avecIntegrees)
    {
        _defauts = defauts;
        _avecIntegrees = avecIntegrees;
        _livrees = [.. defauts.Select(Ligne)];
    }

    public bool EntrepriseModifiable { get; set; }
    public bool EnLigne { get; set; }

    public IReadOnlyList<LigneCommande> Livrees => _livrees;

    /// <summary>Une commande côté partage comme côté façade donne la même chose à comparer.</summary>
    public static LigneCommande Ligne(Commande c) => new(c.Categorie, c.Nom, c.Script);

    /// <summary>Remplace les commandes reçues (mise à jour pendant l'édition).</summary>
    public void Recevoir(List<Commande> entreprise, List<Commande> personnelles, bool entrepriseModifiable)
    {
        Entreprise = entreprise ?? new();
        Personnelles = personnelles ?? new();
        EntrepriseModifiable = entrepriseModifiable;
        EnLigne = true;
    }

    /// <summary>Bascule hors-ligne : retour des personnelles locales.</summary>
    public void HorsLigne(List<Commande> locales)
    {
        EnLigne = false;
        Entreprise = new();
        Personnelles = locales;
    }

    /// <summary>Hors-ligne, les commandes de base sont éditables sur ce poste : les copier chez l'entreprise.</summary>
    public void EntrepriseDepuisDefauts()
    {
        if (Entreprise.Count == 0) Entreprise = _defauts.ToList();
    }

    // ---- Arbre ------------------------------------------------------------------------------

    /// <summary>
    /// Arbre à afficher : scripts personnalisés, puis commandes de l'entreprise (ou de base), puis
    /// les autres scripts du dossier. N'y figurent pas :
    /// <list type="bullet">
    /// <item>une copie des commandes de base parmi les personnelles : elle répète la liste déjà affichée ;</item>
    /// <item>une commande masquée sur ce poste, sauf si l'on demande à voir les masquées.</item>
    /// </list>
    /// </summary>
    public IReadOnlyList<Noeud> Arbre(string recherche, IReadOnlyList<string> masques,
        bool voirMasques, IEnumerable<string> fichiers)
    {
        string filtre = recherche?.Trim() ?? "";
        bool Visible(string texte) => filtre.Length == 0 || texte.Contains(filtre, System.StringComparison.OrdinalIgnoreCase);
        Noeud? Groupes(string titre, IEnumerable<Commande> commandes, bool entreprise, bool ouverts = false)
        {
            var groupes = new List<Noeud>();
            foreach (var bloc in commandes.GroupBy(c => c.Categorie)
                         .OrderBy(g => g.Key, System.StringComparer.OrdinalIgnoreCase))
            {
                var lignes = bloc.Where(c => Visible(c.Nom) || Visible(c.Description)
                              || Visible(c.Script) || Visible(c.Categorie))
                    .Where(c => voirMasques || !RegleBibliotheque.EstMasquee(Ligne(c), _livrees, masques))
                    .Select(c =>
                    {
                        bool masquee = RegleBibliotheque.EstMasquee(Ligne(c), _livrees, masques);
                        return new Noeud(masquee ? c.Nom + " (masqué)" : c.Nom,
                            new Choix(c, entreprise), false, false, masquee,
                            c.Description.Length > 0 ? c.Description : null);
                    }).ToList();
                if (lignes.Count > 0) groupes.Add(new Noeud(bloc.Key, null, false, ouverts || filtre.Length > 0, false, null, lignes));
            }
            return groupes.Count == 0 ? null : new Noeud(titre, null, true, true, false, null, Enfants: groupes);
        }

        var noeuds = new List<Noeud>();
        var entreprise = _avecIntegrees(Entreprise.Count > 0 ? Entreprise : _defauts).ToList();
        var personnelles = Personnelles.Where(c => !RegleBibliotheque.EstCopieDeBase(Ligne(c), entreprise.Select(Ligne)));
        var perso = Groupes(TitrePersonnels, personnelles, false, true);
        if (perso is not null) noeuds.Add(perso);
        else if (filtre.Length == 0) noeuds.Add(new Noeud(TitrePersonnels, null, true, true, false,
            null, new[] { new Noeud("Aucun : utilisez « Créer une copie »", null, false, false, true) }));
        var commun = Groupes(Entreprise.Count > 0 ? "Entreprise" : "Commandes de base", entreprise, true);
        if (commun is not null) noeuds.Add(commun);

        var autres = fichiers.Where(f => Visible(Path.GetFileName(f)))
            .Select(f => new Noeud(Path.GetFileNameWithoutExtension(f), f, false, false, false)).ToList();
        if (autres.Count > 0) noeuds.Add(new Noeud("Fichiers .ps1 du dossier Scripts", null, true, filtre.Length > 0, false, null, autres));

        return noeuds;
    }

    /// <summary>Effet d'un retrait sur une ligne désignée dans l'arbre (valeur par défaut si ce n'est pas une commande).</summary>
    public RetraitCommande Retrait(Source? s, IReadOnlyList<string> masques)
    {
        var c = s?.Commande;
        return c is null ? default
            : RegleBibliotheque.Retrait(Ligne(c), _livrees, masques, !s!.Entreprise || EntrepriseModifiable);
    }

    /// <summary>
    /// Une commande n'est modifiable que si elle est personnelle (du couple ou livrée) ou chez l'entreprise
    /// avec le droit. Hors-ligne la soumise à consentement est refusée : l'éditeur s'ouvrirait sans
    /// pouvoir la sauver, ou modifierait une copie locale masquée par ce PC sans que l'entreprise le sache.
    /// </summary>
    public bool Modifiable(Source? s, System.Collections.Generic.IReadOnlyCollection<Commande> integrees)
    {
        if (s?.Commande is not Commande c || integrees.Contains(c)) return false;
        return s.Entreprise
            ? EnLigne && EntrepriseModifiable && Entreprise.Contains(c)
            : Personnelles.Contains(c);
    }

    /// <summary>Libellé du bouton d'retrait selon l'effet (suppression ou masquage).</summary>
    public static string LibelleRetrait(RetraitCommande retrait) => retrait switch
    {
        RetraitCommande.Masquer => "Masquer",
        RetraitCommande.Montrer => "Réafficher",
        _ => "Supprimer",
    };

    public static string InfobulleRetrait(RetraitCommande retrait) => retrait switch
    {
        RetraitCommande.Masquer => "Livrée avec l'application : elle se masque sur ce poste, elle ne se supprime pas",
        RetraitCommande.Montrer => "Montrer de nouveau cette commande",
        _ => "Supprimer la commande choisie",
    };

    /// <summary>
    /// « Nom_GA Copie » puis « Nom_GA Copie_2 » (numéro sur les suivantes).</summary>
    public string NomDeCopie(string nom)
        => RegleBibliotheque.NomDeCopie(nom, Personnelles.Select(c => c.Nom).Append(nom));

    /// <summary>Ce qui est à lire d'une commande dans l'arbre : sa première ligne, pas le script entier.</summary>
    public static string Resume(string script)
    {
        // Comme ailleurs sur Windows (ToutesLignes, EstVide) : une commande enregistrée sous
        // Windows avec des « \r\n » doit se résumer à sa première ligne, pas afficher un « \r »
        // parasite en fin de ligne.
        string[] lignes = script.Trim().Split('\n');
        return lignes.Length == 1 ? lignes[0].Trim() : $"{lignes[0].Trim()}  (+{lignes.Length - 1} lignes)";
    }

    /// <summary>Bandeau d'un bloc de résultat, l'heure devant le titre.</summary>
    public static string EnteteBloc(System.DateTime heure, string titre, bool persistante)
        => $" {heure:HH:mm:ss}  {titre}{(persistante ? " [session]" : "")} ";

    /// <summary>
    /// Ce qu'une commande a produit, dans l'ordre où il arrive : la sortie, l'erreur, l'avertissement
    /// de troncature, et la ligne de code de sortie. Chaque passage se termine par un retour de ligne.
    /// </summary>
    public static IReadOnlyList<(string Texte, Genre Genre)> Resultat(Reponse r, System.TimeSpan duree)
    {
        var passages = new List<(string, Genre)>();
        if (!string.IsNullOrEmpty(r.SortieStandard))
            passages.Add((r.SortieStandard.EndsWith('\n') ? r.SortieStandard : r.SortieStandard + "\n", Genre.Texte));
        if (!string.IsNullOrEmpty(r.SortieErreur))
            passages.Add((r.SortieErreur.EndsWith('\n') ? r.SortieErreur : r.SortieErreur + "\n", Genre.Erreur));
        if (!r.Ok) passages.Add(("ERREUR : " + (r.Erreur ?? "échec") + "\n", Genre.Erreur));
        if (r.Tronque) passages.Add(("(sortie tronquée : trop volumineuse ou incomplète)\n", Genre.Avertissement));
        passages.Add(($"code {r.Code} · {duree.TotalSeconds:0.0} s\n\n",
            r.Code == 0 && r.Ok ? Genre.Discret : Genre.Avertissement));
        return passages;
    }

    /// <summary>Texte quand la liaison par ID saute pendant l'exécution ou la coupure.</summary>
    public static string ErreurParId(string message, bool codeRefuse)
        => codeRefuse
            ? $"ERREUR : le PC refuse la liaison ({message}). Rien n'est réessayé : il faut le nouveau code de la personne.\n\n"
            : $"ERREUR : liaison perdue avec ce PC par ID, la personne a peut-être terminé la session. Le script a pu s'exécuter en partie. ({message})\n\n";

    public static string Arrete(bool sessionPerdue)
        => sessionPerdue
            ? "(arrêté : la session par ID est terminée. Le script a pu s'exécuter en partie sur ce PC.)\n\n"
            : "(arrêté)\n\n";

    /// <summary>Session de ce PC, creee a la premiere connexion et oubliee en mode projet.</summary>
    public string Session(string client)
    {
        if (!_sessions.TryGetValue(client, out string? identifiant))
            _sessions[client] = identifiant = System.Guid.NewGuid().ToString("N");
        return identifiant;
    }

    public void Oublier(string client) => _sessions.Remove(client);
    public IReadOnlyDictionary<string, string> Sessions => _sessions;

    /// <summary>Ce que désigne une ligne de l'arbre, partagé par les façades.</summary>
    public sealed record Choix(Commande Commande, bool Entreprise);

    /// <summary>Une source vers l'éditeur : vaut pour une commande comme pour un script du dossier.</summary>
    public sealed record Source(string Categorie, string Nom, string Script, string Description, Commande? Commande, bool Entreprise);

    /// <param name="Gras">Titre de rangée (en-tête).</param>
    /// <param name="Discret">Partie masquée (affichée grisée, avec son bouton de réaffichage).</param>
    /// <summary>Une rangée de l'arbre. Partagée entre façades Gtk et Avalonia.</summary>
    public sealed record Noeud(string Titre, object? Tag, bool Gras, bool Ouvert, bool Discret,
        string? Infobulle = null, IReadOnlyList<Noeud>? Enfants = null);
}
