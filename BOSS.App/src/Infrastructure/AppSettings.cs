/*
 * Keeps the server, authentication choice, account, SPC options, last base, file root and colours
 * as indented JSON in the user's roaming application data folder. Reading and writing never throw:
 * a missing, corrupt or literal-null file yields defaults, and a failed write is ignored. The
 * password exists here only in protected form. ApplyConnection protects it and ToConnectionConfig
 * unprotects it, and the latter is what AppSession reads when it builds its services.
 */
using System.IO;
using System.Text.Json;
using BOSS.Core.Data;
using BOSS.Core.Security;

namespace BOSS.App.Infrastructure;

/// <summary>
/// Paramètres persistants de l'application. Le mot de passe est stocké chiffré
/// avec DPAPI (uniquement lisible sous le compte Windows courant).
/// </summary>
public sealed class AppSettings
{
    public string Server { get; set; } = "";
    public bool SqlAuthentication { get; set; }
    public string UserId { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";
    public bool Spc { get; set; }
    public string SpcDatabase { get; set; } = "";
    public string LastBase { get; set; } = "";
    public string SageFilesRoot { get; set; } = "";
    public string? PrimaryColor { get; set; }
    public string? AccentColor { get; set; }

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BOSS", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { /* paramètres corrompus → valeurs par défaut */ }
        return new AppSettings();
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

    /// <summary>
    /// The password is unprotected anew on every call, so the result always reflects the current
    /// ProtectedPassword.
    /// </summary>
    public ConnectionConfig ToConnectionConfig() => new()
    {
        ServerName = Server,
        Authentication = SqlAuthentication ? AuthenticationMode.SqlServer : AuthenticationMode.Windows,
        UserId = UserId,
        Password = SecretProtector.Unprotect(ProtectedPassword),
        Spc = Spc,
        SpcDatabase = SpcDatabase
    };

    /// <summary>
    /// Only changes the object in memory; Save must be called for the values to reach the file.
    /// </summary>
    public void ApplyConnection(string server, bool sqlAuth, string userId, string plainPassword, bool spc, string spcDatabase)
    {
        Server = server;
        SqlAuthentication = sqlAuth;
        UserId = userId;
        ProtectedPassword = SecretProtector.Protect(plainPassword);
        Spc = spc;
        SpcDatabase = spcDatabase;
    }
}
