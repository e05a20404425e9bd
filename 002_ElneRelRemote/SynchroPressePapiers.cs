namespace ElneRel.Remote;

/// <summary>Ce qui décide qu'un texte copié ici part seul vers le PC distant : seulement un texte
/// nouveau (ni déjà partagé dans un sens ou l'autre, ni déjà décidé), pas trop long.</summary>
public sealed class SynchroPressePapiers
{
    /// <summary>Au-delà (en caractères), un texte copié ne part pas seul : Ctrl+V l'envoie.</summary>
    public const int LongueurMax = 256 * 1024;

    public enum Decision { Rien, Envoyer, TropLong }

    /// <summary>Le numéro du presse-papiers vu la dernière fois (Windows), null sans lui.</summary>
    private uint? _numero;

    /// <summary>Le presse-papiers est à relire au prochain passage.</summary>
    private bool _relire = true;

    /// <summary>Le dernier texte partagé ou jugé : il ne repart pas.</summary>
    private string? _dernier;

    /// <summary>Le texte décidé à envoyer, en attente de son bilan.</summary>
    private string? _propose;

    /// <summary>La fenêtre redevient active : le presse-papiers est relu aussitôt.</summary>
    public void Activation() => _relire = true;

    /// <summary>Oublie tout : le texte copié pourra repartir (nouvelle liaison).</summary>
    public void Oublier()
    {
        _numero = null;
        _dernier = null;
        _propose = null;
        _relire = true;
    }

    /// <summary>Vrai quand le presse-papiers a pu changer depuis le passage précédent :
    /// sans numéro (hors Windows), toujours.</summary>
    public bool AChange(uint? numero)
    {
        var change = _relire || numero is null || numero != _numero;
        _numero = numero;
        _relire = false;
        return change;
    }

    /// <summary>Le sort du texte lu : rien (vide, déjà partagé ou déjà jugé), trop long (annoncé une
    /// fois) ou à envoyer.</summary>
    public Decision Decider(string? texte)
    {
        if (string.IsNullOrEmpty(texte) || texte == _dernier || texte == _propose) return Decision.Rien;
        if (texte.Length > LongueurMax)
        {
            _dernier = texte;
            return Decision.TropLong;
        }
        _propose = texte;
        return Decision.Envoyer;
    }

    /// <summary>Ce texte est le même des deux côtés (envoyé ou reçu) : il ne repart pas.</summary>
    public void NoterPartage(string texte)
    {
        _dernier = texte;
        _propose = null;
    }

    /// <summary>Le PC distant a refusé le texte proposé : il ne repart pas seul, le refus est annoncé.</summary>
    public void NoterRefus()
    {
        _dernier = _propose;
        _propose = null;
    }

    /// <summary>L'envoi a échoué (liaison coupée, délai) : le texte repartira au prochain passage.</summary>
    public void NoterEchec()
    {
        _propose = null;
        _relire = true;
    }
}
