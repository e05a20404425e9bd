namespace ElneRel.Relais;

/// <summary>Modèle de sélection de fichiers d'un explorateur : un appui sur un élément
/// qui fait déjà partie d'une sélection multiple ne vide pas encore la sélection — il
/// attend de voir s'il s'agit d'un simple appui (on réduit alors à cet élément) ou du
/// début d'un déplacement à plusieurs (on garde tout pour déplacer l'ensemble). Un
/// appui modifié (ctrl/maj) ou sur la barre laisse la sélection intacte, un appui hors
/// élément la vide.</summary>
public static class SelectionFichiers
{
    /// <summary>Ce que fait un appui : vider la sélection, la laisser intacte, ou
    /// l'attendre au relâchement pour voir s'il s'agit d'un glissement.</summary>
    public enum Appui { Laisser, Vider, Attendre }

    /// <summary>Décide quoi faire d'une sélection existante au moment d'un appui.</summary>
    public static Appui SurAppui(
        bool surElement, bool surBarre, bool elementSelectionne, int nombreSelectionnes, bool modificateur)
    {
        if (modificateur || surBarre)
            return Appui.Laisser;
        if (!surElement)
            return Appui.Vider;
        if (elementSelectionne && nombreSelectionnes > 1)
            return Appui.Attendre;
        return Appui.Laisser;
    }
}
