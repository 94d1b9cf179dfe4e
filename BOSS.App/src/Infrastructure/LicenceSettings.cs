using System.IO;
using System.Text.Json;
using BOSS.Core.Security;

namespace BOSS.App.Infrastructure;

/// <summary>
/// Identifiants de connexion à la licence BOSS. Le mot de passe est stocké chiffré,
/// comme les mots de passe SQL des paramètres.
/// </summary>
public sealed class LicenceSettings
{
    public string Email { get; set; } = "";

    public string ProtectedPassword { get; set; } = "";

    /// <summary>Vrai si le mot de passe mémorisé est reproposé lors du déverrouillage.</summary>
    public bool EmpreinteActivee { get; set; }

    /// <summary>
    /// Vrai si la licence est verrouillée : au démarrage suivant, seule une
    /// reconnexion interactive la déverrouille.
    /// </summary>
    public bool Verrouille { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BOSS", "licence.json");

    /// <summary>
    /// Both fields are required; an email with no stored password counts as not set.
    /// </summary>
    public bool EstRenseigne => Email.Length > 0 && ProtectedPassword.Length > 0;

    public static LicenceSettings Load()
    {
        try
        {
            // A missing or corrupt file gives empty settings, so the gate treats the user as never
            // having logged in.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LicenceSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { /* fichier corrompu : valeurs par défaut */ }
        return new LicenceSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* non bloquant */ }
    }

    /// <summary>Efface les identifiants mémorisés (reconnexion manuelle à la prochaine ouverture).</summary>
    public static void Clear()
    {
        try
        {
            // Deletes the whole file, which also clears the lock and EmpreinteActivee flags.
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
        catch { /* non bloquant */ }
    }

    /// <summary>
    /// Decrypted on every read; the plain value is never stored in a field.
    /// </summary>
    public string MotDePasseEnClair => SecretProtector.Unprotect(ProtectedPassword);

    public void Definir(string email, string motDePasseEnClair)
    {
        Email = email;
        ProtectedPassword = SecretProtector.Protect(motDePasseEnClair);
    }
}
