using System.Text.Json;
using ElneRel.Relais;

namespace ElneRel.Remote;

/// <summary>
/// Carnet d'adresses du Remote : id -> nom. Le technicien y ajoute un client
/// la première fois, puis retrouve la liste de ses postes sans rien ressaisir.
/// </summary>
public static class ContactsId
{
    public sealed record Contact(
        string Id,
        string Nom,
        string? Dossier = null,
        string? Notes = null,
        bool EnAttente = false);

    private static string Fichier => Path.Combine(ModeSupport.DossierDonnees, "contacts-id.json");

    public static List<Contact> Lire()
    {
        try
        {
            return FichierAtomique.LireJson<List<Contact>>(Fichier) ?? new List<Contact>();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return new List<Contact>();
        }
    }

    /// <summary>Remplace dans la liste le contact dont l'id est donné (<paramref name="contact"/> null supprime).</summary>
    public static void Ecrire(string id, Contact? contact)
    {
        var liste = (FichierAtomique.LireJson<List<Contact>>(Fichier) ?? new List<Contact>()).Where(c => c.Id != id).ToList();
        if (contact is not null)
            liste.Add(contact);
        FichierAtomique.EcrireJson(Fichier, liste, new JsonSerializerOptions { WriteIndented = true });
    }
}
