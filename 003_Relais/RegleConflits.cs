namespace ElneRel.Relais;

/// <summary>
/// Sur le poste distant, un transfert par glisser-déposer écrit sous le dossier ouvert. Comment réagir
/// quand un fichier du même nom existe déjà ? La réponse par défaut, celle d'un
/// explorateur, interrompt tout le transfert pour demander — sur un lot de trente fichiers, cela fait
/// trente boîtes de dialogue.
///
/// Ici la politique est décidée une fois, pour tout un dépôt. Elle ne touche qu'un cas précis : un
/// fichier occupe déjà le chemin exact que le dépôt allait écrire. Ailleurs — dossier absent, nom
/// libre — le fichier est créé comme avant.
/// </summary>
public static class RegleConflits
{
    public enum Action
    {
        /// <summary>Rien n'existe là : on écrit, comme avant.</summary>
        Copier,
        /// <summary>Le fichier présent est supprimé avant l'écriture.</summary>
        Remplacer,
        /// <summary>Le fichier présent est déjà le bon : on passe sans rien réécrire.</summary>
        IgnorerIdentique,
        /// <summary>Le fichier présent occupe la place : le dépôt est compté comme ignoré.</summary>
        IgnorerExistant,
        /// <summary>Le fichier déposé est écrit sous un autre nom, l'existant reste en place.</summary>
        Renommer,
    }

    public enum Politique
    {
        IgnorerIdentiques,
        RemplacerSiPlusRecent,
        ToutRemplacer,
        GarderLesDeux,
        IgnorerExistants,
    }

    /// <summary>Ce que l'on sait d'un fichier présent sur le poste qui reçoit.</summary>
    public sealed record Fichier(long Taille, DateTime? ModifieUtc);

    /// <summary>
    /// Écart d'horodatage toléré. Certains systèmes de fichiers restituent des millisecondes pour
    /// l'une des deux copies seulement ; deux secondes plutôt que comparer au tick.
    /// </summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

    public static Politique Lire(string? memoire) =>
        Enum.TryParse(memoire, out Politique p) && Enum.IsDefined(p) ? p : Politique.IgnorerIdentiques;

    public static bool Identiques(Fichier a, Fichier b) =>
        a.Taille == b.Taille &&
        (a.ModifieUtc is not null && b.ModifieUtc is not null
            ? (a.ModifieUtc.Value - b.ModifieUtc.Value).Duration() <= Tolerance
            : true);

    public static Action Decider(Politique politique, Fichier source, Fichier? destination)
    {
        if (destination is null) return Action.Copier;
        return politique switch
        {
            Politique.IgnorerIdentiques => Identiques(source, destination) ? Action.IgnorerIdentique : Action.Remplacer,
            Politique.RemplacerSiPlusRecent when Identiques(source, destination) => Action.IgnorerIdentique,
            Politique.RemplacerSiPlusRecent when source.ModifieUtc is { } s && destination.ModifieUtc is { } d =>
                s > d + Tolerance ? Action.Remplacer : Action.IgnorerExistant,
            // Date absente d'un côté : dans le doute, l'existant reste.
            Politique.RemplacerSiPlusRecent => Action.IgnorerExistant,
            Politique.ToutRemplacer => Action.Remplacer,
            Politique.GarderLesDeux => Action.Renommer,
            Politique.IgnorerExistants => Action.IgnorerExistant,
            _ => Action.IgnorerExistant,
        };
    }

    /// <summary><c>doc.pdf</c> → <c>doc (2).pdf</c>, puis <c>(3)</c>, jusqu'à trouver place libre.</summary>
    public static string NomLibre(string nom, Func<string, bool> existe)
    {
        var ext = Path.GetExtension(nom);
        var racine = nom[..^ext.Length];
        for (var n = 2; ; n++)
        {
            var essai = $"{racine} ({n}){ext}";
            if (!existe(essai)) return essai;
        }
    }

    /// <summary>
    /// Les fichiers déposés, un par un, dans l'ordre du dépôt. Chaque fichier est compté à part :
    /// un lot de trente qui en casse neuf est un résultat, pas un abandon.
    /// </summary>
    public static async Task ChacunAsync<T>(IEnumerable<T> elements, Func<T, string> nom,
        Func<T, Task> action, Bilan bilan, CancellationToken jeton, Func<Exception, bool>? arrete = null)
    {
        foreach (var element in elements)
        {
            jeton.ThrowIfCancellationRequested();
            try { await action(element).ConfigureAwait(false); }
            catch (OperationCanceledException) when (jeton.IsCancellationRequested) { throw; }
            catch (Exception ex) when (arrete?.Invoke(ex) == true) { throw; }
            catch (Exception ex) { bilan.Erreur(nom(element), ex.Message); }
        }
    }

    /// <summary>
    /// Ce qui a déjà été fait pour chaque fichier source. Sans cet ensemble, un second passage
    /// traiterait les mêmes fichiers une seconde fois.
    /// </summary>
    public sealed class Faits
    {
        private readonly Dictionary<string, (Action, long)> _faits = new(StringComparer.OrdinalIgnoreCase);
        private readonly Lock _verrou = new();

        public int Nombre { get { using var _ = _verrou.EnterScope(); return _faits.Count; } }

        public void Noter(string source, Action action, long taille, Bilan bilan)
        {
            using (_verrou.EnterScope()) _faits[source] = (action, taille);
            bilan.Noter(action, taille);
        }

        public bool Deja(string source, Bilan bilan, out long taille)
        {
            (Action, long) fait;
            using (_verrou.EnterScope())
                if (!_faits.TryGetValue(source, out fait)) { taille = 0; return false; }
            taille = fait.Item2;
            bilan.Noter(fait.Item1, fait.Item2);
            return true;
        }

        /// <summary>Sans portée sur les octets, uniquement sur ce qui a été fait ou refusé.</summary>
        public bool Contient(string source)
        {
            using var _ = _verrou.EnterScope();
            return _faits.ContainsKey(source);
        }
    }

    /// <summary>
    /// Tenu par le côté qui écrit, car là est la décision.
    /// </summary>
    public sealed class Bilan
    {
        private readonly Lock _verrou = new();
        public List<(string Fichier, string Erreur)> Erreurs { get; } = new();

        public int Copies, Remplaces, Identiques, Ignores, Renommes;
        public long OctetsEnvoyes, OctetsPresents;

        public int Traites { get { using var _ = _verrou.EnterScope(); return Copies + Remplaces + Identiques + Ignores + Renommes + Erreurs.Count; } }

        public void Noter(Action action, long octets = 0)
        {
            using var _ = _verrou.EnterScope();
            switch (action)
            {
                case Action.Copier: Copies++; break;
                case Action.Remplacer: Remplaces++; break;
                case Action.IgnorerIdentique: Identiques++; break;
                case Action.IgnorerExistant: Ignores++; break;
                case Action.Renommer: Renommes++; break;
            }
            if (action is Action.Copier or Action.Remplacer or Action.Renommer) OctetsEnvoyes += octets;
            else if (action == Action.IgnorerIdentique) OctetsPresents += octets;
        }

        /// <summary>Compteurs pour l'affichage : traités rapportés au nombre total de fichiers glissés.</summary>
        public string Compteurs(int total)
        {
            using var _ = _verrou.EnterScope();
            var traites = Copies + Remplaces + Identiques + Ignores + Renommes + Erreurs.Count;
            // Le relais ne connaît le total qu'au fil des en-têtes : il monte avec ce qui arrive.
            total = Math.Max(total, traites);
            var morceaux = new List<string> { $"{RegleTransferts.Nombre(traites)} / {RegleTransferts.Nombre(total)} fichier{(total > 1 ? "s" : "")}" };
            void Ajouter(int n, string seul, string plusieurs)
            {
                if (n > 0) morceaux.Add($"{RegleTransferts.Nombre(n)} {(n > 1 ? plusieurs : seul)}");
            }
            Ajouter(Copies, "copié", "copiés");
            Ajouter(Identiques, "identique ignoré", "identiques ignorés");
            Ajouter(Remplaces, "remplacé", "remplacés");
            Ajouter(Renommes, "renommé", "renommés");
            Ajouter(Ignores, "existant ignoré", "existants ignorés");
            morceaux.Add($"{RegleTransferts.Nombre(Erreurs.Count)} erreur{(Erreurs.Count > 1 ? "s" : "")}");
            return string.Join(" · ", morceaux);
        }

        public string Volume(bool envoi)
        {
            using var _ = _verrou.EnterScope();
            var morceaux = new List<string>();
            if (OctetsEnvoyes > 0) morceaux.Add($"{RegleTransferts.Lisible(OctetsEnvoyes)} {(envoi ? "envoyés" : "reçus")}");
            if (OctetsPresents > 0) morceaux.Add($"{RegleTransferts.Lisible(OctetsPresents)} déjà présents");
            return string.Join(" · ", morceaux);
        }

        public void Erreur(string fichier, string erreur)
        {
            using var _ = _verrou.EnterScope();
            Erreurs.Add((fichier, erreur));
        }

        public string Texte()
        {
            var morceaux = new List<string>();
            void Ajouter(int n, string seul, string plusieurs)
            {
                if (n > 0) morceaux.Add($"{RegleTransferts.Nombre(n)} {(n > 1 ? plusieurs : seul)}");
            }
            Ajouter(Copies, "copié", "copiés");
            Ajouter(Remplaces, "remplacé", "remplacés");
            Ajouter(Identiques, "ignoré (identique)", "ignorés (identiques)");
            Ajouter(Ignores, "ignoré (existant)", "ignorés (existants)");
            Ajouter(Renommes, "renommé", "renommés");
            Ajouter(Erreurs.Count, "erreur", "erreurs");
            return morceaux.Count > 0 ? string.Join(", ", morceaux) : "rien à transférer";
        }
    }

    /// <summary>Les choix proposés, dans l'ordre d'affichage.</summary>
    public static readonly IReadOnlyList<(Politique Valeur, string Libelle)> Choix =
    [
        (Politique.IgnorerIdentiques, "Ignorer les fichiers identiques"),
        (Politique.RemplacerSiPlusRecent, "Remplacer seulement si plus récent"),
        (Politique.ToutRemplacer, "Tout remplacer"),
        (Politique.GarderLesDeux, "Garder les deux"),
        (Politique.IgnorerExistants, "Ignorer tous les fichiers existants"),
    ];
}
