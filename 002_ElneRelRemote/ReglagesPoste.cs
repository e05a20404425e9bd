using System.IO;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>Réglages de ce poste quand on l'aide (Windows) : autorisation, presse-papiers, fichiers, confidentialité.</summary>
public static class ReglagesPoste
{
    private sealed record Valeurs(bool DemanderAutorisation = true, bool PressePapiers = true, bool Fichiers = true, bool Confidentialite = false);

    private static string Fichier => Path.Combine(ModeSupport.DossierDonnees, "reglages-poste.json");

    private static Valeurs Lire() => FichierAtomique.LireJson<Valeurs>(Fichier) ?? new Valeurs();

    private static void Changer(Func<Valeurs, Valeurs> changer) => FichierAtomique.EcrireJson(Fichier, changer(Lire()));

    /// <summary>Demander l'accord de la personne avant chaque connexion.</summary>
    public static bool DemanderAutorisation
    {
        get => Lire().DemanderAutorisation;
        set => Changer(v => v with { DemanderAutorisation = value });
    }

    /// <summary>Partager le presse-papiers avec le technicien.</summary>
    public static bool PressePapiers
    {
        get => Lire().PressePapiers;
        set => Changer(v => v with { PressePapiers = value });
    }

    /// <summary>Autoriser les transferts de fichiers.</summary>
    public static bool Fichiers
    {
        get => Lire().Fichiers;
        set => Changer(v => v with { Fichiers = value });
    }

    /// <summary>Masquer l'écran de ce poste pendant l'intervention.</summary>
    public static bool Confidentialite
    {
        get => Lire().Confidentialite;
        set => Changer(v => v with { Confidentialite = value });
    }
}
