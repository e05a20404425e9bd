namespace ElneRel.Relais;

/// <summary>
/// Suit les touches interceptées pendant qu'on accompagne une session et décide lesquelles partent
/// vers le poste distant. Ctrl+Alt+Origine rend les raccourcis ; <see cref="Perimer"/> relâche les
/// touches restées enfoncées quand le hook n'a rien vu depuis trente secondes.
/// </summary>
public sealed class DetournementTouches
{
    public const int VkTab = 0x09;
    public const int VkEchap = 0x1B;
    /// <summary>La touche Origine : avec Ctrl+Alt, elle rend les raccourcis.</summary>
    public const int VkOrigine = 0x24;
    /// <summary>Impr écran : toujours détournée.</summary>
    public const int VkImpr = 0x2C;
    public const int VkF4 = 0x73;

    /// <summary>Délai sans aucun passage par le hook qui rend des touches encore enfoncées.</summary>
    public const long DelaiPerime = 30_000;

    private readonly Dictionary<int, (int Scan, bool Etendue)> _appuyees = new();
    private readonly HashSet<int> _detournees = new();
    private readonly HashSet<int> _accompagnes = new();
    private long _dernier;

    public const int VkWinG = 0x5B, VkWinD = 0x5C;
    public const int VkMajG = 0xA0, VkMajD = 0xA1;
    public const int VkCtrlG = 0xA2, VkCtrlD = 0xA3;
    public const int VkAltG = 0xA4, VkAltD = 0xA5;

    public DecisionTouche Touche(int vk, bool haut, EtatRaccourcis etat, long maintenant,
        int scan = 0, bool etendue = false)
    {
        _dernier = maintenant;

        if (haut)
        {
            _appuyees.Remove(vk);
            if (_detournees.Remove(vk)) return DecisionTouche.Envoyer;
            return _accompagnes.Remove(vk) ? DecisionTouche.LaisserEtRelacher : DecisionTouche.Laisser;
        }

        var dejaAppuyee = _appuyees.ContainsKey(vk);
        _appuyees[vk] = (scan, etendue);
        bool controle = Appuyee(VkCtrlG, VkCtrlD);
        bool alt = Appuyee(VkAltG, VkAltD);

        if (etat == EtatRaccourcis.Inactif) return DecisionTouche.Laisser;

        if (vk == VkOrigine && controle && alt)
            return DecisionTouche.Rendre;

        if (etat != EtatRaccourcis.Detourner) return DecisionTouche.Laisser;

        // Répétition d'une touche déjà détournée : elle continue vers le distant.
        if (_detournees.Contains(vk)) return DecisionTouche.Envoyer;

        bool systeme = vk == VkImpr || vk is VkWinG or VkWinD;
        bool windowsDejaDetournee = _detournees.Contains(VkWinG) || _detournees.Contains(VkWinD);
        bool altSysteme = alt && (vk is VkTab or VkEchap or VkF4);
        if (!(systeme || windowsDejaDetournee || altSysteme || (controle && vk == VkEchap)))
            return DecisionTouche.Laisser;
        if (dejaAppuyee) return DecisionTouche.Avaler;
        _detournees.Add(vk);
        return DecisionTouche.Envoyer;
    }

    /// <summary>
    /// Modificateurs tenus et non détournés, à rejoindre au raccourci ; le Ctrl gauche d'un AltGr
    /// tenu reste de côté. Chacun est noté pour que son relâchement soit aussi rendu.
    /// </summary>
    public (int Vk, int Scan, bool Etendue)[] Modificateurs()
    {
        bool altGr = _appuyees.ContainsKey(VkAltD);
        var requis = _appuyees
            .Where(a => EstModificateur(a.Key) && !_detournees.Contains(a.Key)
                    && !(altGr && a.Key == VkCtrlG))
            .Select(a => (a.Key, a.Value.Scan, a.Value.Etendue))
            .ToArray();
        foreach (var (vk, _, _) in requis) _accompagnes.Add(vk);
        return requis;
    }

    /// <summary>Les touches détournées encore enfoncées, à relâcher sur le distant.</summary>
    public int[] Lacher()
    {
        var vks = _detournees.ToArray();
        _detournees.Clear();
        return vks;
    }

    /// <summary>
    /// Relâchements demandés quand des touches sont encore enfoncées et que le hook n'a rien vu
    /// depuis <see cref="DelaiPerime"/> millisecondes.
    /// </summary>
    public int[] Perimer(long maintenant)
    {
        if ((_appuyees.Count == 0 && _detournees.Count == 0) || maintenant - _dernier < DelaiPerime)
            return Array.Empty<int>();
        _appuyees.Clear();
        _accompagnes.Clear();
        return Lacher();
    }

    private static bool EstModificateur(int vk) => vk is VkWinG or VkWinD or >= VkMajG and <= VkAltD;
    private bool Appuyee(int gauche, int droite) => _appuyees.ContainsKey(gauche) || _appuyees.ContainsKey(droite);
}
