using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using BOSS.Core.Data;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Services;

/// <summary>Options d'une sauvegarde (écran Sauvegardes et plans de maintenance).</summary>
public sealed class BackupOptions
{
    /// <summary>Dossier de destination, vu par le serveur SQL qui écrit le .bak.</summary>
    public required string Folder { get; init; }

    /// <summary>Archive le .bak en .7z (avec 7za.exe de <see cref="ToolsDirectory"/>).</summary>
    public bool SevenZip { get; init; }

    /// <summary>Compression native de SQL Server (hors édition Express).</summary>
    public bool NativeCompression { get; init; }

    /// <summary>Les sauvegardes de la base plus anciennes sont supprimées ; 0 les garde toutes.</summary>
    public int RetentionDays { get; init; }

    /// <summary>Dossier de 7za.exe.</summary>
    public string ToolsDirectory { get; init; } = AppContext.BaseDirectory;

    public bool ReduceLog { get; init; }
    public bool ReduceDatabase { get; init; }
    public bool Detach { get; init; }

    public bool FixAutoClose { get; init; }
    public bool FixLogicalNames { get; init; }
    public bool OwnerToSa { get; init; }
}

/// <summary>Propriétés d'une base lues dans le catalogue du serveur.</summary>
public sealed record DatabaseInfo(
    string AutoClose, string Owner, string LogicalDataName, string LogicalLogName, string? RecoveryModel);

/// <summary>
/// Sauvegarde des bases : BACKUP DATABASE dans un fichier daté, préparation et réduction avant,
/// détachement après, archive 7z et rétention.
/// </summary>
public sealed partial class BackupService
{
    private const string SevenZipExe = "7za.exe";

    private readonly SqlExecutor _sql;
    private readonly MaintenanceService _maintenance;

    public BackupService(SqlExecutor sql, MaintenanceService maintenance)
    {
        _sql = sql;
        _maintenance = maintenance;
    }

    public static bool IsSevenZipAvailable(string toolsDirectory) =>
        File.Exists(Path.Combine(toolsDirectory, SevenZipExe));

    /// <summary>Lance 7za.exe et rend son code de sortie.</summary>
    internal static async Task<int> RunSevenZipAsync(string toolsDirectory, IEnumerable<string> arguments, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Path.Combine(toolsDirectory, SevenZipExe))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in arguments) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("7za.exe n'a pas pu être démarré.");
        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        return process.ExitCode;
    }

    /// <summary>Pourcentage d'un message STATS du serveur (« 10 percent processed. »).</summary>
    public static int? ParsePercent(string message)
    {
        var m = PercentRegex().Match(message);
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    [GeneratedRegex(@"(\d+)\s+(percent|pour cent)", RegexOptions.IgnoreCase)]
    private static partial Regex PercentRegex();

    /// <summary>
    /// Exécute une commande BACKUP/RESTORE en remontant l'avancement de chaque message STATS dès
    /// qu'il arrive ; une erreur du serveur fait toujours échouer la commande.
    /// </summary>
    internal static async Task ExecuteWithStatsAsync(SqlExecutor sql, string commandText, SqlParameter[] parameters,
        IProgress<int>? progress, CancellationToken ct)
    {
        await using var cn = await sql.OpenAsync("master", ct).ConfigureAwait(false);
        // Without this flag, the messages arrive all together when the command ends; with it, errors
        // of severity 11 to 16 arrive here too instead of being thrown.
        cn.FireInfoMessageEventOnUserErrors = true;
        var errors = new List<string>();
        cn.InfoMessage += (_, e) =>
        {
            foreach (SqlError m in e.Errors)
            {
                if (m.Class > 10) errors.Add(m.Message);
                else if (ParsePercent(m.Message) is { } p) progress?.Report(p);
            }
        };
        await sql.ExecuteAsync(cn, commandText, parameters, null, ct, 0).ConfigureAwait(false);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }

    /// <summary>Sauvegarde une base ; rend le chemin du fichier produit (.bak ou .7z).</summary>
    public async Task<string> BackupAsync(SageDatabase db, BackupOptions options, IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        string name = db.Name;
        await _maintenance.NormalizeAsync(name, options.FixAutoClose, options.FixLogicalNames, options.OwnerToSa, ct).ConfigureAwait(false);
        if (options.ReduceLog) await _maintenance.ReduceLogAsync(name, ct).ConfigureAwait(false);
        if (options.ReduceDatabase) await _maintenance.ReduceDatabaseAsync(name, ct).ConfigureAwait(false);

        string bak = Path.Combine(options.Folder, BackupFileName(name, DateTime.Now, ".bak"));
        bool compress = options.NativeCompression && await _maintenance.SupportsBackupCompressionAsync(ct).ConfigureAwait(false);
        await ExecuteWithStatsAsync(_sql,
            $"BACKUP DATABASE [{name.Replace("]", "]]")}] TO DISK = @file WITH INIT, STATS = 5{(compress ? ", COMPRESSION" : "")}",
            [SqlExecutor.P("@file", bak)], progress, ct).ConfigureAwait(false);
        progress?.Report(100);

        if (options.Detach) await _maintenance.DetachAsync(name, ct).ConfigureAwait(false);

        string result = bak;
        if (options.SevenZip && IsSevenZipAvailable(options.ToolsDirectory))
        {
            string archive = Path.ChangeExtension(bak, ".7z");
            int exit = await RunSevenZipAsync(options.ToolsDirectory, ["a", "-t7z", archive, bak], ct).ConfigureAwait(false);
            if (exit != 0) throw new InvalidOperationException($"7za.exe a échoué (code {exit}) sur {Path.GetFileName(bak)}.");
            File.Delete(bak);
            result = archive;
        }

        ApplyRetention(options.Folder, name, options.RetentionDays, DateTime.Now);
        return result;
    }

    /// <summary>Nom du fichier de sauvegarde : base_aaaaMMjj_HHmmss.ext.</summary>
    public static string BackupFileName(string dbName, DateTime at, string extension) =>
        $"{dbName}_{at:yyyyMMdd_HHmmss}{extension}";

    /// <summary>
    /// Supprime les sauvegardes de cette base (nommées par <see cref="BackupFileName"/>) dont la date
    /// de modification dépasse la rétention ; rend les fichiers supprimés.
    /// </summary>
    public static IReadOnlyList<string> ApplyRetention(string folder, string dbName, int retentionDays, DateTime now)
    {
        var removed = new List<string>();
        if (retentionDays <= 0 || !Directory.Exists(folder)) return removed;
        var own = new Regex("^" + Regex.Escape(dbName) + @"_\d{8}_\d{6}\.(bak|7z)$", RegexOptions.IgnoreCase);
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            if (!own.IsMatch(Path.GetFileName(file))) continue;
            if (File.GetLastWriteTime(file) >= now.AddDays(-retentionDays)) continue;
            File.Delete(file);
            removed.Add(file);
        }
        return removed;
    }

    /// <summary>Fermeture auto, propriétaire, noms logiques et mode de récupération de chaque base utilisateur.</summary>
    public async Task<Dictionary<string, DatabaseInfo>> GetDatabaseInfoAsync(CancellationToken ct = default)
    {
        var dt = await _sql.QueryAsync("master",
            @"SELECT d.name, d.is_auto_close_on, SUSER_SNAME(d.owner_sid) AS owner, d.recovery_model_desc,
                (SELECT TOP 1 m.name FROM sys.master_files m WHERE m.database_id = d.database_id AND m.type_desc = 'ROWS' ORDER BY m.file_id) AS LogicalData,
                (SELECT TOP 1 m.name FROM sys.master_files m WHERE m.database_id = d.database_id AND m.type_desc = 'LOG' ORDER BY m.file_id) AS LogicalLog
              FROM sys.databases d WHERE d.database_id > 4", null, ct).ConfigureAwait(false);
        var result = new Dictionary<string, DatabaseInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow r in dt.Rows)
        {
            result[(string)r["name"]] = new DatabaseInfo(
                Convert.ToBoolean(r["is_auto_close_on"]) ? "Oui" : "Non",
                r["owner"]?.ToString() ?? "",
                r["LogicalData"]?.ToString() ?? "",
                r["LogicalLog"]?.ToString() ?? "",
                r["recovery_model_desc"]?.ToString());
        }
        return result;
    }
}
