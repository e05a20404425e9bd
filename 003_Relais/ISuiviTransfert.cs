namespace ElneRel.Relais;

/// <summary>
/// Le suivi d'un transfert tel que <see cref="MoteurTransferts"/> le tient : octets et fichiers,
/// politique de conflits, pause, annulation et reprises. La fenêtre des fichiers l'affiche.
/// </summary>
public interface ISuiviTransfert
{
    /// <summary>Octets à transférer.</summary>
    long Total { get; set; }
    /// <summary>Fichiers à transférer.</summary>
    int Fichiers { get; set; }
    /// <summary>Octets déjà comptés.</summary>
    long Fait { get; }
    /// <summary>Vrai pour un envoi vers le PC distant.</summary>
    bool Envoi { get; }
    /// <summary>Le dossier choisi pour recevoir : rien ne s'écrit hors de lui.</summary>
    string DossierDestination { get; }
    /// <summary>Ce qui se passe maintenant, en clair.</summary>
    string Courant { get; set; }
    RegleConflits.Bilan Bilan { get; }
    /// <summary>Les fichiers déjà traités, pour la reprise.</summary>
    RegleConflits.Faits Termines { get; }
    RegleConflits.Politique? PolitiqueImposee { get; set; }
    RegleConflits.Politique? PolitiqueRetenue { get; set; }
    /// <summary>Pourquoi le transfert attend une reprise.</summary>
    RegleReprise.Cause CauseReprise { get; }
    bool Annule { get; set; }
    bool Pause { get; }
    CancellationTokenSource? Jeton { get; set; }

    /// <summary>Le transfert attend son tour.</summary>
    void Attendre();
    /// <summary>Le transfert part, ou repart après une coupure.</summary>
    void Debut(bool reprise = false);
    /// <summary>La reprise numéro <paramref name="essai"/> après une coupure de cette cause.</summary>
    void Reconnexion(int essai, RegleReprise.Cause cause);
    /// <summary><paramref name="n"/> octets de plus ; <paramref name="saute"/> : comptés sans passer sur le câble.</summary>
    void Avance(long n, bool saute = false);
    /// <summary>Retire <paramref name="n"/> octets comptés par un essai manqué.</summary>
    void Reculer(long n);
    /// <summary>Le fichier source est déjà fait : compté sans être recopié.</summary>
    bool Deja(string source);
    /// <summary>Le fichier qui part maintenant.</summary>
    void Fichier(int numero, string relatif, string mode);
    /// <summary>Le fichier source est traité.</summary>
    void Termine(string source, RegleConflits.Action action, long taille);
    void MettreEnPause();
    /// <summary>Fin du transfert : <paramref name="erreur"/> nulle s'il a réussi.</summary>
    void Fini(string? erreur, bool reconnecter = false);
}
