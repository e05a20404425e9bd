/*
 * Holds the application's named colors as static Avalonia Color values built from packed integers,
 * plus two helpers: Pinceau wraps a color in a new fully opaque SolidColorBrush, and Texte turns a
 * color back into a hex string. Toutes maps each field's name to its value, keyed with nameof so a
 * renamed field keeps its key in step, which lets code look a color up by name at run time. A
 * color added as a field but not to Toutes can only be reached directly.
 */
using Avalonia.Media;

namespace ElneRel.Remote;

// Les couleurs de la charte, une seule source pour toute l'application.
public static class Palette
{
    // Une brosse neuve a opacite pleine.
    public static SolidColorBrush Pinceau(Color couleur) => new(couleur, 1);

    /// <summary>
    /// Formats the packed value as # followed by eight uppercase hex digits, alpha first; for
    /// example Blanc25 gives #40FFFFFF and Surface gives #FFFFFFFF, so the string always carries
    /// the alpha, even when it is fully opaque.
    /// </summary>
    public static string Texte(Color couleur) => $"#{couleur.ToUInt32():X8}";

    /// <summary>
    /// Color.FromUInt32 reads each literal as 0xAARRGGBB: the top byte is alpha, so every value
    /// here starting with FF is fully opaque, and the other six digits are red, green and blue.
    /// </summary>
    public static readonly Color Terracotta = Color.FromUInt32(0xFF8DB935);
    public static readonly Color TerracottaFonce = Color.FromUInt32(0xFF4A7612);
    public static readonly Color TerracottaSombre = Color.FromUInt32(0xFF7FA82E);
    public static readonly Color TerracottaAppuye = Color.FromUInt32(0xFF73992A);
    public static readonly Color TerracottaPale = Color.FromUInt32(0xFFEEF6E0);
    public static readonly Color TerracottaSelection = Color.FromUInt32(0xFFE6F1D2);

    /// <summary>
    /// Each shade is a literal of its own; none is computed from another color, so changing one
    /// leaves the others untouched.
    /// </summary>
    public static readonly Color AccentFonce2 = Color.FromUInt32(0xFF6E9228);
    public static readonly Color AccentFonce3 = Color.FromUInt32(0xFF5C7A21);

    public static readonly Color AccentClair1 = Color.FromUInt32(0xFFA3C75E);
    public static readonly Color AccentClair2 = Color.FromUInt32(0xFFBBD787);
    public static readonly Color AccentClair3 = Color.FromUInt32(0xFFDDEBC0);
    /// <summary>
    /// Ordinateur uses Vert for its online dot, so changing it changes that indicator too.
    /// </summary>
    public static readonly Color Vert = Color.FromUInt32(0xFF2E7D4F);
    public static readonly Color VertPale = Color.FromUInt32(0xFFE3F1E8);
    public static readonly Color VertActif = Color.FromUInt32(0xFF2EB86A);
    public static readonly Color EncreLogo = Color.FromUInt32(0xFF231F20);

    // Encre & neutres
    public static readonly Color Encre = Color.FromUInt32(0xFF2B2A27);
    public static readonly Color EncreBarre = Color.FromUInt32(0xFF3D3929);
    public static readonly Color GrisFonce = Color.FromUInt32(0xFF57554F);
    public static readonly Color GrisTexte = Color.FromUInt32(0xFF5E5B54);
    public static readonly Color GrisTitre = Color.FromUInt32(0xFF6B6860);
    public static readonly Color Gris = Color.FromUInt32(0xFF8A877E);
    public static readonly Color GrisSurSombre = Color.FromUInt32(0xFF9C998F);
    /// <summary>
    /// Ordinateur uses GrisClair for its offline dot.
    /// </summary>
    public static readonly Color GrisClair = Color.FromUInt32(0xFFC9C5B9);
    public static readonly Color Fond = Color.FromUInt32(0xFFF5F4EE);
    public static readonly Color Rail = Color.FromUInt32(0xFFEFEDE5);
    public static readonly Color Surface = Color.FromUInt32(0xFFFFFFFF);
    public static readonly Color SurfaceDouce = Color.FromUInt32(0xFFF7F6F1);
    public static readonly Color FondBloc = Color.FromUInt32(0xFFFAF9F5);
    public static readonly Color FondNeutre = Color.FromUInt32(0xFFF0EEE6);
    public static readonly Color FondSelection = Color.FromUInt32(0xFFEDEBE4);
    public static readonly Color Trait = Color.FromUInt32(0xFFE5E2D8);
    public static readonly Color TexteSurSombre = Color.FromUInt32(0xFFF2F0EA);

    public static readonly Color FondEcran = Color.FromUInt32(0xFF1F1F1E);

    // Rouges
    public static readonly Color Rouge = Color.FromUInt32(0xFFB3261E);
    public static readonly Color RougeFonce = Color.FromUInt32(0xFF8F1E18);
    public static readonly Color RougeErreur = Color.FromUInt32(0xFFC42B1C);
    public static readonly Color RougeVif = Color.FromUInt32(0xFFC0392B);
    public static readonly Color RougeEnregistrement = Color.FromUInt32(0xFFD13438);
    public static readonly Color RougePale = Color.FromUInt32(0xFFFDECEA);
    public static readonly Color RougeTrait = Color.FromUInt32(0xFFF3C9C4);
    public static readonly Color Avertissement = Color.FromUInt32(0xFFB07A10);

    // Transparence
    public static readonly Color Transparent = Color.FromUInt32(0x00000000);
    /// <summary>
    /// Here the alpha byte drops below FF, and the number in each name is that byte as a share of
    /// 255: F2 is 242, and 242/255 is about 95%.
    /// </summary>
    public static readonly Color Blanc95 = Color.FromUInt32(0xF2FFFFFF);
    public static readonly Color Blanc25 = Color.FromUInt32(0x40FFFFFF);
    public static readonly Color Blanc20 = Color.FromUInt32(0x33FFFFFF);
    public static readonly Color Blanc15 = Color.FromUInt32(0x26FFFFFF);
    public static readonly Color Noir25 = Color.FromUInt32(0x40000000);
    public static readonly Color Noir20 = Color.FromUInt32(0x33000000);
    public static readonly Color Noir08 = Color.FromUInt32(0x14000000);
    /// <summary>
    /// Unlike the white, black and Encre entries, Voile45 has an RGB of its own; its alpha 0x73 is
    /// 115, about 45% of 255.
    /// </summary>
    public static readonly Color Voile45 = Color.FromUInt32(0x73201E1A);
    /// <summary>
    /// The Encre entries reuse Encre's RGB 2B2A27 and vary only the alpha: CC is 204, 80% of 255,
    /// and C0 is 192, about 75%.
    /// </summary>
    public static readonly Color Encre80 = Color.FromUInt32(0xCC2B2A27);
    public static readonly Color Encre75 = Color.FromUInt32(0xC02B2A27);
    /// <summary>
    /// Lower alphas follow the same rule: 0x26 is 38 (15%), 0x1F is 31 (12%), 0x14 is 20 (8%) and
    /// 0x0F is 15 (6%) of 255.
    /// </summary>
    public static readonly Color Encre15 = Color.FromUInt32(0x262B2A27);
    public static readonly Color Encre12 = Color.FromUInt32(0x1F2B2A27);
    public static readonly Color Encre08 = Color.FromUInt32(0x142B2A27);
    public static readonly Color Encre06 = Color.FromUInt32(0x0F2B2A27);
    /// <summary>
    /// Alterne's alpha 0x0A is 10, about 4% of 255. Static initializers run in textual order, so
    /// Toutes must stay declared after every color field, or it would capture colors not yet
    /// assigned.
    /// </summary>
    public static readonly Color Alterne = Color.FromUInt32(0x0A826905);

    // Toutes les couleurs de la charte, par nom.
    public static readonly IReadOnlyDictionary<string, Color> Toutes = new Dictionary<string, Color>
    {
        [nameof(Terracotta)] = Terracotta,
        [nameof(TerracottaFonce)] = TerracottaFonce,
        [nameof(TerracottaSombre)] = TerracottaSombre,
        [nameof(TerracottaAppuye)] = TerracottaAppuye,
        [nameof(TerracottaPale)] = TerracottaPale,
        [nameof(TerracottaSelection)] = TerracottaSelection,
        [nameof(AccentFonce2)] = AccentFonce2,
        [nameof(AccentFonce3)] = AccentFonce3,
        [nameof(AccentClair1)] = AccentClair1,
        [nameof(AccentClair2)] = AccentClair2,
        [nameof(AccentClair3)] = AccentClair3,
        [nameof(Vert)] = Vert,
        [nameof(VertPale)] = VertPale,
        [nameof(VertActif)] = VertActif,
        [nameof(EncreLogo)] = EncreLogo,
        [nameof(Encre)] = Encre,
        [nameof(EncreBarre)] = EncreBarre,
        [nameof(GrisFonce)] = GrisFonce,
        [nameof(GrisTexte)] = GrisTexte,
        [nameof(GrisTitre)] = GrisTitre,
        [nameof(Gris)] = Gris,
        [nameof(GrisSurSombre)] = GrisSurSombre,
        [nameof(GrisClair)] = GrisClair,
        [nameof(Fond)] = Fond,
        [nameof(Rail)] = Rail,
        [nameof(Surface)] = Surface,
        [nameof(SurfaceDouce)] = SurfaceDouce,
        [nameof(FondBloc)] = FondBloc,
        [nameof(FondNeutre)] = FondNeutre,
        [nameof(FondSelection)] = FondSelection,
        [nameof(Trait)] = Trait,
        [nameof(TexteSurSombre)] = TexteSurSombre,
        [nameof(FondEcran)] = FondEcran,
        [nameof(Rouge)] = Rouge,
        [nameof(RougeFonce)] = RougeFonce,
        [nameof(RougeErreur)] = RougeErreur,
        [nameof(RougeVif)] = RougeVif,
        [nameof(RougeEnregistrement)] = RougeEnregistrement,
        [nameof(RougePale)] = RougePale,
        [nameof(RougeTrait)] = RougeTrait,
        [nameof(Avertissement)] = Avertissement,
        [nameof(Transparent)] = Transparent,
        [nameof(Blanc95)] = Blanc95,
        [nameof(Blanc25)] = Blanc25,
        [nameof(Blanc20)] = Blanc20,
        [nameof(Blanc15)] = Blanc15,
        [nameof(Noir25)] = Noir25,
        [nameof(Noir20)] = Noir20,
        [nameof(Noir08)] = Noir08,
        [nameof(Voile45)] = Voile45,
        [nameof(Encre80)] = Encre80,
        [nameof(Encre75)] = Encre75,
        [nameof(Encre15)] = Encre15,
        [nameof(Encre12)] = Encre12,
        [nameof(Encre08)] = Encre08,
        [nameof(Encre06)] = Encre06,
        [nameof(Alterne)] = Alterne,
    };
}
