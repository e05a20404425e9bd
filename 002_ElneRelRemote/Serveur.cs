using System.IO;
using System.Text.Json;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Point d'accueil de cette installation : adresse du relais et empreinte de sa clé publique.
/// </summary>
public static class Serveur
{
    /// <summary>Point d'accueil de cette installation : façade du
    /// multiplexeur `elnerel-relais` (port 7010).
    /// Changer de serveur impose de réinstaller tous
    /// les agents : l'identité est indépendante, mais ils ne chercheraient plus au bon endroit.</summary>
    public const string Adresse = "relais.example:7010";

    /// <summary>Empreinte publique du responsable de cet accueil reprise par les
    /// installeurs. Le serveur reste aveugle ; cette empreinte permet aux agents de refuser
    /// un service de relais comparable mais piloté par une autre identité.</summary>
    public const string Empreinte = "A4510FCDD1EBE57D8F5B588CC60D86A63872426CCEFD4312C3668C9F705A5B62";

    /// <summary>Port du relais, tel que donné par la connexion du technicien.</summary>
    public static int Port => ConnexionTechnicien.Port;

    /// <summary>
    /// Dépose dans le dossier de données la configuration d'accueil par défaut (adresse et
    /// empreinte), sauf si une connexion est déjà configurée ou si le fichier existe déjà.
    /// Idempotent.
    /// </summary>
    public static void Assurer()
    {
        if (ConnexionTechnicien.Configuree) return;
        var bascule = Path.Combine(ModeSupport.DossierDonnees, "support.json");
        if (File.Exists(bascule)) return;
        Directory.CreateDirectory(ModeSupport.DossierDonnees);
        File.WriteAllText(bascule, JsonSerializer.Serialize(new
        {
            adresse = Adresse,
            cle = Empreinte
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
