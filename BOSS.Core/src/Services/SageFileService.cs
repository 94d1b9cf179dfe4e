using System.Text;
using BOSS.Core.Data;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Services;

/// <summary>
/// Génération des fichiers de liaison Sage (.mae, .gcm, .imo, .mdp) d'une base.
/// </summary>
public sealed class SageFileService
{
    private readonly SqlExecutor _sql;

    public SageFileService(SqlExecutor sql) => _sql = sql;

    /// <summary>
    /// Génère les fichiers de liaison Sage pour une base, d'après ses enregistrements dans cbSystable.
    /// CIAL → .gcm (Commercial), CPTA → .mae (Comptabilité), IMMO → .imo (Immobilisations), TRES → .mdp (Trésorerie).
    /// </summary>
    public async Task<IReadOnlyList<string>> GenerateAsync(string dbName, string folder, string serverName, CancellationToken ct = default)
    {
        // One row per module the base holds; each becomes one link file named after the database.
        var rows = await _sql.QueryAsync(dbName, "SELECT CB_Creator, CB_Type FROM cbSystable", ct: ct).ConfigureAwait(false);
        var created = new List<string>();
        // false means no byte-order mark at the start of the file.
        var utf8NoBom = new UTF8Encoding(false); // Sage veut un fichier texte ASCII/UTF-8, pas d'UTF-16
        foreach (System.Data.DataRow r in rows.Rows)
        {
            var type = r["CB_Type"]?.ToString()?.Trim() ?? "";
            var extension = ExtensionFor(type);
            if (extension.Length == 0) continue; // autre type de CB_Type : on saute
            // Lines end in CRLF; the file carries the server, the CB_Creator value and the module
            // type.
            var content = $"[CBASE]\r\nServeurSQL={serverName}\r\nCreateur={r["CB_Creator"]}\r\nType={type}\r\n";
            var fileName = dbName + extension;
            // Writing overwrites any existing link file of the same name.
            await File.WriteAllTextAsync(Path.Combine(folder, fileName), content, utf8NoBom, ct).ConfigureAwait(false);
            created.Add(fileName);
        }
        return created;
    }

    /// <summary>Extension de liaison Sage d'après le type CB_Type : CIAL → .gcm, CPTA → .mae, IMMO → .imo, TRES → .mdp.</summary>
    public static string ExtensionFor(string cbType) => cbType switch
    {
        "CIAL" => ".gcm",
        "CPTA" => ".mae",
        "IMMO" => ".imo",
        "TRES" => ".mdp",
        _ => ""
    };
}
