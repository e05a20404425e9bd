using System.Runtime.InteropServices;

namespace ElneRel.Relais;

/// Saisie X11 par l'extension XTest (libXtst) : souris, molette, touches et texte du technicien
/// rejoués sur l'affichage que la capture montre.
internal sealed partial class EcranX11
{
    private const string Xtst = "libXtst.so.6";

    /// Joue une requête « entree » ; null si elle est passée, la raison sinon.
    public string? Saisir(Requete r)
    {
        if (!Essayer(() => XTestQueryExtension(_affichage, out _, out _, out _, out _) != 0))
            return "saisie impossible : extension XTest absente (libXtst)";
        if (r.LectureSeule && r.Action is not ("deplace" or "touche-bas" or "touche-haut"))
            return "lecture seule : seuls le pointeur et Echap passent";
        var (x, y) = VersBureau(r.Ecran, r.X, r.Y);
        lock (_verrou)
        {
            var erreur = r.Action switch
            {
                "deplace" => Deplacer(x, y),
                "bas" or "haut" => Deplacer(x, y) ?? Bouton(BoutonX(r.Bouton), r.Action == "bas"),
                "molette" => Deplacer(x, y) ?? Crans(r.Delta > 0 ? 4u : 5u, Math.Max(1, Math.Abs(r.Delta) / 120)),
                "molette-h" => Deplacer(x, y) ?? Crans(r.Delta > 0 ? 7u : 6u, Math.Max(1, Math.Abs(r.Delta) / 120)),
                "defiler" => Deplacer(x, y) ?? Defiler(r),
                "touche-bas" or "touche-haut" => SymboleDeTouche(r.Touche) is { } symbole
                    ? Touche(symbole, r.Action == "touche-bas")
                    : $"saisie : touche {r.Touche} inconnue sous X11",
                "texte" => Taper(r.Texte ?? ""),
                "ctrl-alt-suppr" => "saisie : Ctrl+Alt+Suppr n'a pas d'equivalent sous X11",
                _ => $"saisie : action inconnue {r.Action}",
            };
            XFlush(_affichage);
            return erreur;
        }
    }

    private string? Deplacer(int x, int y)
        => XTestFakeMotionEvent(_affichage, -1, x, y, 0) != 0 ? null : "saisie : deplacement refuse";

    private string? Bouton(uint bouton, bool bas)
        => XTestFakeButtonEvent(_affichage, bouton, bas ? 1 : 0, 0) != 0 ? null : "saisie : bouton refuse";

    private string? Crans(uint bouton, int nombre)
    {
        for (var i = 0; i < nombre; i++)
            if ((Bouton(bouton, true) ?? Bouton(bouton, false)) is { } erreur)
                return erreur;
        return null;
    }

    /// defiler : Delta lignes (ou pages avec Bouton = page), positif vers le bas ou la droite.
    private string? Defiler(Requete r)
    {
        var horizontal = r.Texte == "h";
        if (r.Bouton == "page" && !horizontal)
        {
            var symbole = r.Delta > 0 ? 0xFF56ul : 0xFF55ul;   // Next, Prior
            for (var i = 0; i < Math.Abs(r.Delta); i++)
                if ((Touche(symbole, true) ?? Touche(symbole, false)) is { } erreur)
                    return erreur;
            return null;
        }
        var bouton = horizontal ? (r.Delta > 0 ? 7u : 6u) : (r.Delta > 0 ? 5u : 4u);
        return Crans(bouton, Math.Abs(r.Delta) * (r.Bouton == "page" ? 10 : 1));
    }

    private string? Touche(ulong symbole, bool bas)
    {
        var code = XKeysymToKeycode(_affichage, (nuint)symbole);
        if (code == 0)
            return $"saisie : aucune touche du clavier X11 pour le symbole 0x{symbole:X}";
        return XTestFakeKeyEvent(_affichage, code, bas ? 1 : 0, 0) != 0 ? null : "saisie : touche refusee";
    }

    /// Le texte caractère par caractère, tel quel quels que soient les modificateurs que le technicien
    /// tient (relâchés le temps du texte, puis remis) : la touche du symbole, avec Maj quand il est au
    /// second niveau ; sans touche qui l'écrive ainsi, une touche libre liée au symbole le temps de la frappe.
    private string? Taper(string texte)
    {
        const ulong Maj = 0xFFE1;
        var tenus = ModificateursTenus();
        foreach (var tenu in tenus)
            XTestFakeKeyEvent(_affichage, tenu, 0, 0);
        string? erreur = null;
        foreach (var rune in texte.EnumerateRunes())
        {
            var symbole = SymboleDeCaractere(rune.Value);
            var code = XKeysymToKeycode(_affichage, (nuint)symbole);
            var avecMaj = (ulong)XkbKeycodeToKeysym(_affichage, code, 0, 0) != symbole
                          && (ulong)XkbKeycodeToKeysym(_affichage, code, 0, 1) == symbole;
            var lier = code == 0 || !avecMaj && (ulong)XkbKeycodeToKeysym(_affichage, code, 0, 0) != symbole;
            if (lier && (code = ToucheLibre()) == 0)
            {
                erreur = $"saisie : caractere {rune} absent du clavier X11 (aucune touche libre)";
                break;
            }
            if (lier)
                XChangeKeyboardMapping(_affichage, code, 1, (nuint)symbole, 1);
            if (avecMaj && Touche(Maj, true) is { } erreurMaj)
            {
                erreur = erreurMaj;
                break;
            }
            erreur = XTestFakeKeyEvent(_affichage, code, 1, 0) != 0 && XTestFakeKeyEvent(_affichage, code, 0, 0) != 0
                ? null : "saisie : touche refusee";
            if (avecMaj)
                Touche(Maj, false);
            if (lier)
            {
                // Les applications relisent la table des touches à la frappe : elle reste liée le temps qu'elles la lisent.
                XSync(_affichage, 0);
                Thread.Sleep(50);
                XChangeKeyboardMapping(_affichage, code, 1, 0, 1);
            }
            if (erreur is not null)
                break;
        }
        foreach (var tenu in tenus)
            XTestFakeKeyEvent(_affichage, tenu, 1, 0);
        return erreur;
    }

    /// Les touches de modificateur enfoncées (Maj, Ctrl, Alt, AltGr…), hors verrouillages.
    private unsafe List<byte> ModificateursTenus()
    {
        var enfoncees = new byte[32];
        XQueryKeymap(_affichage, enfoncees);
        var table = XGetModifierMapping(_affichage);
        var parModificateur = *(int*)table;
        var codes = new ReadOnlySpan<byte>(*(byte**)(table + 8), 8 * parModificateur);
        var tenus = new List<byte>();
        for (var i = 0; i < codes.Length; i++)
            if (i / parModificateur != 1 && codes[i] != 0 && (enfoncees[codes[i] / 8] & (1 << (codes[i] % 8))) != 0)
                tenus.Add(codes[i]);
        XFreeModifiermap(table);
        return tenus;
    }

    /// Une touche sans aucun symbole dans la table du clavier (la plus haute), 0 s'il n'y en a pas.
    private unsafe byte ToucheLibre()
    {
        XDisplayKeycodes(_affichage, out var premiere, out var derniere);
        var table = (nuint*)XGetKeyboardMapping(_affichage, (byte)premiere, derniere - premiere + 1, out var parTouche);
        var libre = 0;
        for (var code = derniere; code >= premiere && libre == 0; code--)
            if (new ReadOnlySpan<nuint>(table + (code - premiere) * parTouche, parTouche).IndexOfAnyExcept((nuint)0) < 0)
                libre = code;
        XFree((nint)table);
        return (byte)libre;
    }

    /// Le symbole X11 d'un caractère : Latin-1 tel quel, le reste en Unicode (0x01000000 + point de code).
    internal static ulong SymboleDeCaractere(int caractere) => caractere switch
    {
        '\n' or '\r' => 0xFF0D,
        '\t' => 0xFF09,
        '\b' => 0xFF08,
        >= 0x20 and <= 0x7E or >= 0xA0 and <= 0xFF => (ulong)caractere,
        _ => 0x01000000ul + (ulong)caractere,
    };

    /// Le bouton X11 d'un bouton nommé par le technicien (gauche par défaut).
    internal static uint BoutonX(string? bouton) => bouton switch
    {
        "milieu" => 2,
        "droit" => 3,
        _ => 1,
    };

    /// Le symbole X11 d'une touche virtuelle Windows (ce que le technicien envoie), null si inconnue.
    internal static ulong? SymboleDeTouche(int vk) => vk switch
    {
        0x08 => 0xFF08, 0x09 => 0xFF09, 0x0D => 0xFF0D, 0x10 or 0xA0 => 0xFFE1, 0xA1 => 0xFFE2,
        0x11 or 0xA2 => 0xFFE3, 0xA3 => 0xFFE4, 0x12 or 0xA4 => 0xFFE9, 0xA5 => 0xFE03,
        0x13 => 0xFF13, 0x14 => 0xFFE5, 0x1B => 0xFF1B, 0x20 => 0x20,
        0x21 => 0xFF55, 0x22 => 0xFF56, 0x23 => 0xFF57, 0x24 => 0xFF50,
        0x25 => 0xFF51, 0x26 => 0xFF52, 0x27 => 0xFF53, 0x28 => 0xFF54,
        0x2C => 0xFF61, 0x2D => 0xFF63, 0x2E => 0xFFFF,
        >= 0x30 and <= 0x39 => (ulong)vk,
        >= 0x41 and <= 0x5A => (ulong)vk + 0x20,
        0x5B => 0xFFEB, 0x5C => 0xFFEC, 0x5D => 0xFF67,
        >= 0x60 and <= 0x69 => 0xFFB0ul + (ulong)(vk - 0x60),
        0x6A => 0xFFAA, 0x6B => 0xFFAB, 0x6D => 0xFFAD, 0x6E => 0xFFAE, 0x6F => 0xFFAF,
        >= 0x70 and <= 0x87 => 0xFFBEul + (ulong)(vk - 0x70),
        0x90 => 0xFF7F, 0x91 => 0xFF14,
        0xBA => 0x3B, 0xBB => 0x3D, 0xBC => 0x2C, 0xBD => 0x2D, 0xBE => 0x2E, 0xBF => 0x2F,
        0xC0 => 0x60, 0xDB => 0x5B, 0xDC => 0x5C, 0xDD => 0x5D, 0xDE => 0x27, 0xE2 => 0x3C,
        _ => null,
    };

    [LibraryImport(X11)]
    private static partial int XFlush(nint affichage);

    [LibraryImport(X11)]
    private static partial byte XKeysymToKeycode(nint affichage, nuint symbole);

    [LibraryImport(X11)]
    private static partial nuint XkbKeycodeToKeysym(nint affichage, byte code, int groupe, int niveau);

    [LibraryImport(X11)]
    private static partial int XQueryKeymap(nint affichage, [Out] byte[] touches);

    [LibraryImport(X11)]
    private static partial nint XGetModifierMapping(nint affichage);

    [LibraryImport(X11)]
    private static partial int XFreeModifiermap(nint table);

    [LibraryImport(X11)]
    private static partial int XDisplayKeycodes(nint affichage, out int premiere, out int derniere);

    [LibraryImport(X11)]
    private static partial nint XGetKeyboardMapping(nint affichage, byte premiere, int nombre, out int parTouche);

    [LibraryImport(X11)]
    private static partial int XChangeKeyboardMapping(nint affichage, int premiere, int parTouche, in nuint symboles, int nombre);

    [LibraryImport(Xtst)]
    private static partial int XTestQueryExtension(nint affichage, out int evenement, out int erreur, out int majeure, out int mineure);

    [LibraryImport(Xtst)]
    private static partial int XTestFakeMotionEvent(nint affichage, int ecran, int x, int y, nuint delai);

    [LibraryImport(Xtst)]
    private static partial int XTestFakeButtonEvent(nint affichage, uint bouton, int bas, nuint delai);

    [LibraryImport(Xtst)]
    private static partial int XTestFakeKeyEvent(nint affichage, uint code, int bas, nuint delai);
}
