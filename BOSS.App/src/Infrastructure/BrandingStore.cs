using System.Text.Json;

namespace BOSS.App.Infrastructure;

/// <summary>Marque paramétrée par le consultant : dénomination et icône (chemin du fichier image).</summary>
public sealed class AppBranding
{
    public string? CompanyName { get; set; }
    public string? IconPath { get; set; }
}

/// <summary>Persistance de la marque dans branding.json, à côté des paramètres de l'utilisateur.</summary>
public static class BrandingStore
{
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BOSS", "branding.json");

    public static AppBranding Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppBranding>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { /* fichier corrompu : marque par défaut */ }
        return new AppBranding();
    }

    public static void Save(AppBranding branding)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(branding, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Chemin de l'icône paramétrée, s'il en existe une et que le fichier est présent.</summary>
    public static string? IconPath(AppBranding branding) =>
        !string.IsNullOrWhiteSpace(branding.IconPath) && File.Exists(branding.IconPath) ? branding.IconPath : null;
}
