using System.Globalization;

namespace ElneRel.Relais;

/// <summary>
/// Les textes que l'agent, le relais et l'application écrivent de la même façon :
/// chiffres lisibles, heure, nom du technicien, destinataire d'une demande d'aide, lien TOTP.
/// </summary>
public static class TextesCommuns
{
    /// <summary>« 693148392318511 » en « 693 148 392 318 511 » : des groupes de trois.</summary>
    public static string Lisible(string chiffres)
        => string.Join(' ', chiffres.Chunk(3).Select(g => new string(g)));

    /// <summary>L'heure telle qu'on la lit : « 9 h 05 ».</summary>
    public static string Heure(DateTime t) => t.ToString("H' h 'mm", CultureInfo.InvariantCulture);

    /// <summary>Le nom affiché d'un technicien ; « Un technicien » quand il n'en a pas.</summary>
    public static string NomTechnicien(string? nom) => string.IsNullOrWhiteSpace(nom) ? "Un technicien" : nom.Trim();

    /// <summary>
    /// À qui part une demande d'aide, lu dans l'appartenance du PC que le relais annonce :
    /// « de Entreprise » quand ses techniciens autorisés y sont nommés, « ElneRel » sinon.
    /// </summary>
    public static string DestinataireAide(string? appartenance)
    {
        const string marque = "techniciens autorisés de ";
        var i = appartenance?.IndexOf(marque, StringComparison.Ordinal) ?? -1;
        if (i < 0) return "ElneRel";
        var entreprise = appartenance![(i + marque.Length)..].Trim().TrimEnd('.');
        return entreprise.Length > 0 ? "de " + entreprise : "ElneRel";
    }

    /// <summary>Le lien otpauth:// que lit une application d'authentification (code QR).</summary>
    public static string LienTotp(string login, string secret)
        => $"otpauth://totp/ElneRel:{Uri.EscapeDataString(login)}?secret={Uri.EscapeDataString(secret)}&issuer=ElneRel";
}
