using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ElneRel.Relais;

/// <summary>
/// Le crochet clavier bas niveau de Windows posé pendant qu'on pilote un poste : chaque touche
/// passe par <see cref="DetournementTouches"/>, qui dit si elle part vers le distant, reste ici ou
/// rend les raccourcis. À poser depuis un fil qui a une boucle de messages (celui de la fenêtre).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CrochetRaccourcis : IDisposable
{
    /// <summary>Une touche détournée, avec les modificateurs tenus à envoyer avant elle.</summary>
    public sealed record Envoi(int Vk, int Scan, bool Etendue, bool Haut, (int Vk, int Scan, bool Etendue)[] Modificateurs);

    private const int ClavierBasNiveau = 13, ToucheBas = 0x100, ToucheHaut = 0x101, SysBas = 0x104, SysHaut = 0x105;
    private const int DrapeauEtendue = 0x01, DrapeauInjectee = 0x10;

    private readonly DetournementTouches _touches = new();
    private readonly Action<Envoi> _detournee;
    private readonly Action<int[]> _aLacher;
    private readonly Action<int> _modificateurRemonte;
    private readonly Action _rendus;
    private readonly RappelClavier _rappel;
    private readonly Timer _peremption;
    private nint _crochet;

    /// <summary>L'état suivi : la fenêtre le change au fil du focus et du contrôle.</summary>
    public EtatRaccourcis Etat { get; set; }

    public CrochetRaccourcis(EtatRaccourcis etat, Action<Envoi> detournee, Action<int[]> aLacher,
        Action<int> modificateurRemonte, Action rendus)
    {
        Etat = etat;
        (_detournee, _aLacher, _modificateurRemonte, _rendus) = (detournee, aLacher, modificateurRemonte, rendus);
        _rappel = Rappel;
        _crochet = SetWindowsHookExW(ClavierBasNiveau, _rappel, GetModuleHandleW(null), 0);
        if (_crochet == 0)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "crochet clavier refuse");
        // Des touches restées enfoncées sans plus rien voir passer : on les relâche chez le distant.
        _peremption = new Timer(_ =>
        {
            int[] lacher;
            lock (_touches) lacher = _touches.Perimer(Environment.TickCount64);
            if (lacher.Length > 0) _aLacher(lacher);
        }, null, DetournementTouches.DelaiPerime, 5_000);
    }

    private nint Rappel(int code, nint message, nint donnees)
    {
        if (code < 0)
            return CallNextHookEx(_crochet, code, message, donnees);
        var info = Marshal.PtrToStructure<InfoTouche>(donnees);
        if ((info.Drapeaux & DrapeauInjectee) != 0 || (int)message is not (ToucheBas or ToucheHaut or SysBas or SysHaut))
            return CallNextHookEx(_crochet, code, message, donnees);
        var haut = (int)message is ToucheHaut or SysHaut;
        var etendue = (info.Drapeaux & DrapeauEtendue) != 0;
        Envoi? envoi = null;
        int[]? lacher = null;
        DecisionTouche decision;
        lock (_touches)
        {
            decision = _touches.Touche(info.Vk, haut, Etat, Environment.TickCount64, info.Scan, etendue);
            if (decision == DecisionTouche.Envoyer)
                envoi = new Envoi(info.Vk, info.Scan, etendue, haut, haut ? [] : _touches.Modificateurs());
            else if (decision == DecisionTouche.Rendre)
                lacher = _touches.Lacher();
        }
        switch (decision)
        {
            case DecisionTouche.Envoyer:
                _detournee(envoi!);
                return 1;
            case DecisionTouche.Avaler:
                return 1;
            case DecisionTouche.Rendre:
                if (lacher!.Length > 0) _aLacher(lacher);
                _rendus();
                return 1;
            case DecisionTouche.LaisserEtRelacher:
                _modificateurRemonte(info.Vk);
                break;
        }
        return CallNextHookEx(_crochet, code, message, donnees);
    }

    public void Dispose()
    {
        _peremption.Dispose();
        if (_crochet == 0) return;
        UnhookWindowsHookEx(_crochet);
        _crochet = 0;
        int[] lacher;
        lock (_touches) lacher = _touches.Lacher();
        if (lacher.Length > 0) _aLacher(lacher);
    }

    private delegate nint RappelClavier(int code, nint message, nint donnees);

    [StructLayout(LayoutKind.Sequential)]
    private struct InfoTouche
    {
        public int Vk;
        public int Scan;
        public int Drapeaux;
        public int Heure;
        public nint Extra;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int type, RappelClavier rappel, nint module, int fil);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint crochet);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint crochet, int code, nint message, nint donnees);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? nom);
}
