using System.Text.Json;

namespace ElneRel.Relais;

/// <summary>
/// Un fichier JSON écrit d'un seul tenant : le contenu part dans un fichier temporaire voisin, puis
/// le remplace ; une écriture interrompue laisse l'ancien fichier entier.
/// </summary>
public static class FichierAtomique
{
    /// <summary>Le contenu du fichier, ou la valeur par défaut s'il n'existe pas ou s'il est vide (ce qui est noté).</summary>
    public static T? LireJson<T>(string fichier, JsonSerializerOptions? options = null, Action<string>? noter = null)
    {
        if (!File.Exists(fichier)) return default;
        using var flux = File.OpenRead(fichier);
        if (flux.Length == 0)
        {
            noter?.Invoke($"{fichier} : fichier vide, ignore");
            return default;
        }
        return JsonSerializer.Deserialize<T>(flux, options);
    }

    /// <summary>Écrit la valeur en JSON à la place du fichier (dossier créé au besoin).</summary>
    public static void EcrireJson<T>(string fichier, T valeur, JsonSerializerOptions? options = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fichier))!);
        // Un nom temporaire par écriture : deux écritures simultanées ne se mêlent pas.
        var temporaire = fichier + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var flux = new FileStream(temporaire, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(flux, valeur, options);
                flux.Flush(true);
            }
            File.Move(temporaire, fichier, true);
        }
        finally
        {
            File.Delete(temporaire);
        }
    }
}
