/*
 * Mutable maintenance plan settings: targeted Sage database types, backup on by default with an
 * empty folder, optional compression, log and database reduction, reindexing, retention days and
 * excluded databases.
 */
namespace BOSS.Core.Models;

public sealed class MaintenancePlan
{
    public string Name { get; set; } = "Nouveau plan";
    public List<SageDatabaseType> Types { get; set; } = [];
    public bool DoBackup { get; set; } = true;
    public string BackupFolder { get; set; } = "";
    public bool Compress { get; set; }
    public bool ReduceLog { get; set; }
    public bool ReduceDatabase { get; set; }
    public bool Reindex { get; set; }
    public int RetentionDays { get; set; }
    public List<string> IgnoredDatabases { get; set; } = [];
    public string? ScheduledTime { get; set; }
}
