using System.Data;
using System.Text.RegularExpressions;
using BOSS.Core.Data;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Services;

/// <summary>
/// Restauration de sauvegardes (.bak, ou .7z décompressé avec 7za.exe) et renommage de bases.
/// Pour une base Sage 100, la restauration réassocie l'utilisateur applicatif, met à jour les liens
/// fichiers et génère les fichiers de liaison.
/// </summary>
public sealed partial class RestoreService
{
    /// <summary>Utilisateur SQL applicatif des bases Sage 100.</summary>
    private const string ApplicationUser = "APPL_CBASE";

    private readonly SqlExecutor _sql;
    private readonly MaintenanceService _maintenance;

    public RestoreService(SqlExecutor sql)
    {
        _sql = sql;
        _maintenance = new MaintenanceService(sql);
    }

    private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Renomme une base : mono-utilisateur (sessions coupées), renommage du catalogue, retour en
    /// multi-utilisateur, noms logiques et répertoire FILESTREAM alignés, liens cbSysLink mis à
    /// jour. Rend le nom désormais porté par la base. Les trois instructions forment un seul lot, pour
    /// qu'aucune autre session ne prenne la place unique entre elles.
    /// </summary>
    public async Task<string> RenameDatabaseAsync(string current, string wanted, CancellationToken ct = default)
    {
        _sql.ClearPool(current);
        await _sql.ExecuteAsync("master", $@"ALTER DATABASE {Bracket(current)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
            BEGIN TRY
                ALTER DATABASE {Bracket(current)} MODIFY NAME = {Bracket(wanted)};
            END TRY
            BEGIN CATCH
                ALTER DATABASE {Bracket(current)} SET MULTI_USER;
                THROW;
            END CATCH;
            ALTER DATABASE {Bracket(wanted)} SET MULTI_USER;", null, ct).ConfigureAwait(false);
        await AlignAsync(current, wanted, ct).ConfigureAwait(false);
        return wanted;
    }

    /// <summary>Noms logiques, répertoire FILESTREAM et liens cbSysLink d'une base qui s'appelait <paramref name="old"/>.</summary>
    private async Task AlignAsync(string old, string name, CancellationToken ct)
    {
        await _maintenance.NormalizeAsync(name, false, true, false, ct).ConfigureAwait(false);
        var hasFilestream = await _sql.ScalarAsync("master",
            "SELECT COUNT(*) FROM sys.database_filestream_options WHERE database_id = DB_ID(@n) AND directory_name IS NOT NULL",
            [SqlExecutor.P("@n", name)], ct).ConfigureAwait(false);
        if (Convert.ToInt32(hasFilestream) > 0)
            await _sql.ExecuteAsync("master",
                $"DECLARE @q nvarchar(max) = N'ALTER DATABASE {Bracket(name).Replace("'", "''")} SET FILESTREAM (DIRECTORY_NAME = ' + QUOTENAME(@n, '''') + N')'; EXEC (@q);",
                [SqlExecutor.P("@n", name)], ct).ConfigureAwait(false);
        if (!string.Equals(old, name, StringComparison.OrdinalIgnoreCase))
            await UpdateSysLinksAsync(name, old, ct).ConfigureAwait(false);
    }

    /// <summary>Remplace l'ancien nom par le nouveau dans les colonnes texte de cbSysLink, quand la table existe.</summary>
    private async Task UpdateSysLinksAsync(string name, string old, CancellationToken ct)
    {
        var columns = await _sql.QueryAsync(name,
            @"SELECT SCHEMA_NAME(t.schema_id) AS s, c.name AS c FROM sys.columns c
              JOIN sys.tables t ON t.object_id = c.object_id
              WHERE t.name = 'cbSysLink' AND TYPE_NAME(c.user_type_id) IN ('char','varchar','nchar','nvarchar')", null, ct).ConfigureAwait(false);
        foreach (DataRow r in columns.Rows)
        {
            string col = Bracket((string)r["c"]);
            await _sql.ExecuteAsync(name,
                $"UPDATE {Bracket((string)r["s"])}.cbSysLink SET {col} = REPLACE({col}, @o, @n) WHERE CHARINDEX(@o, {col}) > 0",
                [SqlExecutor.P("@o", old), SqlExecutor.P("@n", name)], ct).ConfigureAwait(false);
        }
    }

    /// <summary>Nom de la base restaurée : celui du fichier, sans l'horodatage des sauvegardes BOSS.</summary>
    public static string DatabaseNameFor(string backupFile) =>
        StampRegex().Replace(Path.GetFileNameWithoutExtension(backupFile), "");

    [GeneratedRegex(@"_\d{8}_\d{6}$")]
    private static partial Regex StampRegex();

    /// <summary>Fichiers contenus dans une sauvegarde (RESTORE FILELISTONLY).</summary>
    public async Task<IReadOnlyList<BackupFileEntry>> ReadFileListAsync(string bakFile, CancellationToken ct = default)
    {
        var dt = await _sql.QueryAsync("master", "RESTORE FILELISTONLY FROM DISK = @f", [SqlExecutor.P("@f", bakFile)], ct).ConfigureAwait(false);
        return dt.Rows.Cast<DataRow>().Select(r => new BackupFileEntry((string)r["LogicalName"], r["Type"].ToString()!.Trim())).ToList();
    }

    /// <summary>
    /// Cible de chaque fichier : données dans <see cref="RestoreOptions.DataFolder"/>, journal dans
    /// <see cref="RestoreOptions.LogFolder"/> et FILESTREAM dans <see cref="RestoreOptions.FilestreamFolder"/>
    /// (le dossier des données à défaut), nommés d'après la base.
    /// </summary>
    public static IReadOnlyList<(string Logical, string Target)> MoveTargets(string dbName, IReadOnlyList<BackupFileEntry> files, RestoreOptions options)
    {
        string Folder(string f) => string.IsNullOrWhiteSpace(f) ? options.DataFolder : f;
        var moves = new List<(string, string)>();
        int data = 0, log = 0;
        foreach (var f in files)
        {
            string target = f.Type switch
            {
                "L" => Path.Combine(Folder(options.LogFolder), $"{dbName}_log{(log++ == 0 ? "" : "_" + f.LogicalName)}.ldf"),
                "S" => Path.Combine(Folder(options.FilestreamFolder), $"{dbName}_{f.LogicalName}"),
                _ => Path.Combine(options.DataFolder, data++ == 0 ? dbName + ".mdf" : $"{dbName}_{f.LogicalName}.ndf")
            };
            moves.Add((f.LogicalName, target));
        }
        return moves;
    }

    /// <summary>
    /// Restaure une sauvegarde sous le nom tiré du fichier (<see cref="DatabaseNameFor"/>) et rend ce
    /// nom. Une archive .7z est d'abord décompressée dans son dossier.
    /// </summary>
    public async Task<string> RestoreAsync(string backupFile, RestoreOptions options, IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        string name = DatabaseNameFor(backupFile);
        string bak = backupFile;
        if (string.Equals(Path.GetExtension(backupFile), ".7z", StringComparison.OrdinalIgnoreCase))
            bak = await ExtractAsync(backupFile, ct).ConfigureAwait(false);

        var header = await _sql.QueryAsync("master", "RESTORE HEADERONLY FROM DISK = @f", [SqlExecutor.P("@f", bak)], ct).ConfigureAwait(false);
        string original = header.Rows.Count > 0 ? header.Rows[0]["DatabaseName"]?.ToString() ?? name : name;

        var parameters = new List<SqlParameter> { SqlExecutor.P("@file", bak), SqlExecutor.P("@db", name) };
        var with = new List<string> { "REPLACE", "STATS = 5" };
        if (!options.IdenticalPaths)
        {
            var moves = MoveTargets(name, await ReadFileListAsync(bak, ct).ConfigureAwait(false), options);
            for (int i = 0; i < moves.Count; i++)
            {
                with.Add($"MOVE @l{i} TO @p{i}");
                parameters.Add(SqlExecutor.P($"@l{i}", moves[i].Logical));
                parameters.Add(SqlExecutor.P($"@p{i}", moves[i].Target));
            }
        }
        // Une base existante du même nom est remplacée : les connexions de BOSS sont fermées et les
        // autres sessions coupées, dans le lot de la restauration. Si la restauration échoue, la base
        // est rendue à ses utilisateurs et l'erreur montrée reste celle de la restauration.
        bool existed = await _sql.ScalarAsync("master", "SELECT DB_ID(@db)", [SqlExecutor.P("@db", name)], ct).ConfigureAwait(false) is int;
        _sql.ClearPool(name);
        try
        {
            await BackupService.ExecuteWithStatsAsync(_sql,
                $@"IF DB_ID(@db) IS NOT NULL ALTER DATABASE {Bracket(name)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
                   RESTORE DATABASE {Bracket(name)} FROM DISK = @file WITH {string.Join(", ", with)}", [.. parameters], progress, ct).ConfigureAwait(false);
        }
        catch when (existed)
        {
            try { await _sql.ExecuteAsync("master", $"ALTER DATABASE {Bracket(name)} SET MULTI_USER", null, CancellationToken.None).ConfigureAwait(false); }
            catch { }
            throw;
        }
        progress?.Report(100);

        var db = new SageDatabase(_sql, name, name, "dbo");
        var cls = await db.GetClassificationAsync(ct).ConfigureAwait(false);
        if (cls.Sage100 || cls.ArchiveSage100)
        {
            await _sql.ExecuteAsync(name,
                $@"IF EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @u)
                   AND EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @u)
                   ALTER USER {Bracket(ApplicationUser)} WITH LOGIN = {Bracket(ApplicationUser)}",
                [SqlExecutor.P("@u", ApplicationUser)], ct).ConfigureAwait(false);
            await AlignAsync(original, name, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(options.SageFileFolder))
            {
                Directory.CreateDirectory(options.SageFileFolder);
                await new SageFileService(_sql).GenerateAsync(name, options.SageFileFolder, options.ServerName, ct).ConfigureAwait(false);
            }
        }
        return name;
    }

    /// <summary>Décompresse une archive .7z dans son dossier et rend le .bak qu'elle contenait.</summary>
    private static async Task<string> ExtractAsync(string archive, CancellationToken ct)
    {
        string tools = AppContext.BaseDirectory;
        if (!BackupService.IsSevenZipAvailable(tools))
            throw new InvalidOperationException("7za.exe introuvable à côté de l'exécutable : impossible de décompresser " + Path.GetFileName(archive) + ".");
        string folder = Path.GetDirectoryName(Path.GetFullPath(archive))!;
        var before = Directory.GetFiles(folder, "*.bak").ToHashSet(StringComparer.OrdinalIgnoreCase);
        int exit = await BackupService.RunSevenZipAsync(tools, ["x", "-y", "-o" + folder, archive], ct).ConfigureAwait(false);
        if (exit != 0) throw new InvalidOperationException($"7za.exe a échoué (code {exit}) sur {Path.GetFileName(archive)}.");
        string expected = Path.ChangeExtension(Path.GetFullPath(archive), ".bak");
        return File.Exists(expected) ? expected
            : Directory.GetFiles(folder, "*.bak").FirstOrDefault(f => !before.Contains(f))
              ?? throw new InvalidOperationException($"Aucun fichier .bak dans {Path.GetFileName(archive)}.");
    }
}
