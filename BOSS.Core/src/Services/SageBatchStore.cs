using System.IO;
using System.Text.Json;
using BOSS.Core.Models;

namespace BOSS.Core.Services;

/// <summary>
/// Fiches d'exécution (<see cref="SageBatch"/>) persistées dans un fichier JSON à côté de
/// l'application. Le fichier est créé au premier enregistrement.
/// </summary>
public static class SageBatchStore
{
    /// <summary>
    /// Next to the executable, so the file location depends on where the application is installed.
    /// </summary>
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "sagebatchs.json");

    public static List<SageBatch> Load(string? path = null)
    {
        try
        {
            string file = path ?? DefaultPath;
            if (File.Exists(file))
            {
                // A file containing "null" also yields an empty list.
                return JsonSerializer.Deserialize<List<SageBatch>>(File.ReadAllText(file)) ?? [];
            }
        }
        catch
        {
            // fichier illisible ou corrompu → liste vide
        }
        // Missing, unreadable and corrupt files all give an empty list; callers cannot tell them
        // apart.
        return [];
    }

    /// <summary>
    /// Indented output keeps the file hand-editable.
    /// </summary>
    public static string Serialize(List<SageBatch> batches) =>
        JsonSerializer.Serialize(batches, new JsonSerializerOptions { WriteIndented = true });

    // Enregistre le JSON tel quel.
    public static void SaveRaw(string json, string? path = null) =>
        File.WriteAllText(path ?? DefaultPath, json);

    /// <summary>
    /// Reloads the file on every call; the first name match wins, ignoring case.
    /// </summary>
    public static SageBatch? Find(string name, string? path = null) =>
        Load(path).FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
}
