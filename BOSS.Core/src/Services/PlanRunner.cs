/*
 * Runs stored maintenance plans against the databases of one server. For each database that is not
 * ignored and whose classification matches one of the plan's types, it runs the enabled steps in a
 * fixed order: reindex, shrink the log, shrink the database, then back up. When backups are on,
 * full control on the backup folder goes to the service account and the current user before the
 * loop and is revoked in a finally block, so the grants last only for the run. RunAllAsync and
 * RunByNameAsync both delegate to RunAsync, and PlanStore reads and writes the plans as a JSON
 * file.
 */
using System.Text.Json;
using BOSS.Core.Models;

namespace BOSS.Core.Services;

/// <summary>
/// Exécution des <see cref="MaintenancePlan"/> : pour chaque base applicable, classifier → (réindexation)
/// → (réduction) → (sauvegarde).
/// </summary>
public sealed class PlanRunner
{
    private readonly SageServer _server;
    private readonly BackupService _backup;
    private readonly MaintenanceService _maintenance;

    public PlanRunner(SageServer server, BackupService backup, MaintenanceService maintenance)
    {
        _server = server;
        _backup = backup;
        _maintenance = maintenance;
    }

    public async Task RunAsync(MaintenancePlan plan, IProgress<string>? log = null, CancellationToken ct = default)
    {
        log?.Report($"Plan « {plan.Name} »" + (plan.DoBackup ? "" : " (maintenance seule)"));
        // Called before the loop below reads _server.Databases.
        await _server.ListDatabasesAsync(ct).ConfigureAwait(false);

        // A backup needs both the flag and a non-blank folder; with a blank folder the plan runs
        // maintenance only and no folder permissions are touched.
        bool doBackup = plan.DoBackup && !string.IsNullOrWhiteSpace(plan.BackupFolder);
        // A missing archiver only produces a warning; each backup below still receives
        // plan.Compress.
        if (doBackup && plan.Compress && !BackupService.IsSevenZipAvailable(AppContext.BaseDirectory))
            log?.Report("  ! 7za.exe introuvable à côté de l'exe : sauvegardes non compressées (.bak).");
        if (doBackup)
        {   // le moteur BD (service) écrit le .bak ; l'utilisateur courant archive le .7z
            // The grants sit before the try, so if one throws, the finally never runs and no
            // revoke is attempted.
            FilePermissionService.GrantFullControl(_server.ServiceAccount, plan.BackupFolder);
            FilePermissionService.GrantFullControl(FilePermissionService.CurrentUserAccount, plan.BackupFolder);
        }
        try
        {
        foreach (var db in _server.Databases)
        {
            ct.ThrowIfCancellationRequested();
            // The ignore list is matched case-insensitively, so an entry "COMPTA" also skips a
            // database named "Compta".
            if (plan.IgnoredDatabases.Contains(db.Name, StringComparer.OrdinalIgnoreCase)) continue;
            var cls = await db.GetClassificationAsync(ct).ConfigureAwait(false);
            // A database is processed only when at least one plan type matches its classification,
            // so an empty Types list skips every database.
            if (!plan.Types.Any(cls.Matches)) continue;

            log?.Report($"  • {db.Name} ({cls.Label})");

            if (plan.Reindex)
            {
                var r = await _maintenance.ReindexAsync(db.Name, null, ct).ConfigureAwait(false);
                log?.Report($"      réindexation : {r.Rebuilt} reconstruit(s), {r.Reorganized} réorganisé(s) sur {r.Analyzed} index fragmenté(s)");
                // Reindex errors are only logged, so one failing index does not stop the plan.
                foreach (var e in r.Errors) log?.Report("      ! " + e);
            }
            // The steps are awaited one after another, so the backup captures the database after
            // reindexing and shrinking.
            if (plan.ReduceLog) await _maintenance.ReduceLogAsync(db.Name, ct).ConfigureAwait(false);
            if (plan.ReduceDatabase) await _maintenance.ReduceDatabaseAsync(db.Name, ct).ConfigureAwait(false);

            if (doBackup)
            {
                // Options are rebuilt for each database; ToolsDirectory is the same executable
                // folder in which the archiver was looked for above.
                var opts = new BackupOptions { Folder = plan.BackupFolder, SevenZip = plan.Compress, RetentionDays = plan.RetentionDays, ToolsDirectory = AppContext.BaseDirectory };
                // An exception from any step leaves the loop, runs the revokes in finally and
                // propagates, so the remaining databases are not processed.
                await _backup.BackupAsync(db, opts, null, ct).ConfigureAwait(false);
            }
        }
        }   // fin try (les ACL accordées au démarrage sont révoquées dans le finally)
        finally
        {
            // The revokes use the same condition and the same two accounts as the grants.
            if (doBackup)
            {
                FilePermissionService.RevokeFullControl(_server.ServiceAccount, plan.BackupFolder);
                FilePermissionService.RevokeFullControl(FilePermissionService.CurrentUserAccount, plan.BackupFolder);
            }
        }
        // Reached only when the loop finishes without an exception.
        log?.Report($"Plan « {plan.Name} » terminé.");
    }

    /// <summary>Exécute tous les plans fournis (ex. le contenu de <c>plans.json</c> via <see cref="PlanStore"/>).</summary>
    public async Task RunAllAsync(IEnumerable<MaintenancePlan> plans, IProgress<string>? log = null, CancellationToken ct = default)
    {
        // Plans run one after another with the same log and token, and an exception in one plan
        // stops all the plans after it.
        foreach (var plan in plans)
            await RunAsync(plan, log, ct).ConfigureAwait(false);
    }

    /// <summary>Exécute le plan nommé depuis <c>plans.json</c> ; faux s'il est introuvable.</summary>
    public async Task<bool> RunByNameAsync(string name, IProgress<string>? log = null, CancellationToken ct = default)
    {
        // If several plans share a name under a case-insensitive comparison, the first one in the
        // file wins.
        var plan = PlanStore.Load().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (plan is null) { log?.Report($"Plan « {name} » introuvable."); return false; }
        await RunAsync(plan, log, ct).ConfigureAwait(false);
        return true;
    }
}

/// <summary>Persistance des plans de maintenance — par défaut <c>plans.json</c> à côté de l'exécutable.</summary>
public static class PlanStore
{
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "plans.json");

    /// <summary>
    /// A missing file, an unreadable file, invalid JSON and a JSON null all yield an empty list, so
    /// callers cannot tell "no plans" from a broken file.
    /// </summary>
    public static List<MaintenancePlan> Load(string? path = null)
    {
        try
        {
            var p = path ?? DefaultPath;
            if (File.Exists(p))
                return JsonSerializer.Deserialize<List<MaintenancePlan>>(File.ReadAllText(p)) ?? new();
        }
        catch { /* fichier corrompu / JSON invalide → liste vide */ }
        return new();
    }

    /// <summary>
    /// Rewrites the whole file with indented JSON, replacing any plans that are not in the list.
    /// </summary>
    public static void Save(List<MaintenancePlan> plans, string? path = null)
        => File.WriteAllText(path ?? DefaultPath, JsonSerializer.Serialize(plans, new JsonSerializerOptions { WriteIndented = true }));
}
