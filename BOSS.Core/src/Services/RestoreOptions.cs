namespace BOSS.Core.Services;

/// <summary>
/// Contains options for restoring a database from backup.
/// </summary>
public sealed class RestoreOptions
{
    /// <summary>
    /// The folder where data files should be restored.
    /// </summary>
    public required string DataFolder { get; init; }

    /// <summary>
    /// The folder where log files should be restored.
    /// </summary>
    public string LogFolder { get; init; } = "";

    /// <summary>
    /// The folder where filestream data should be restored.
    /// </summary>
    public string FilestreamFolder { get; init; } = "";

    /// <summary>
    /// The folder where Sage files should be restored.
    /// </summary>
    public string SageFileFolder { get; init; } = "";

    /// <summary>
    /// ServerName the restored database is from.
    /// </summary>
    public string ServerName { get; init; } = "";

    /// <summary>
    /// If true, restored files will use the same paths as in the backup.
    /// </summary>
    public bool IdenticalPaths { get; init; }
}
