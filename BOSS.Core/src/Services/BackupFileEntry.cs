namespace BOSS.Core.Services;

/// <summary>
/// Represents a file entry in a backup, containing the logical name and type from RESTORE FILELISTONLY.
/// </summary>
/// <param name="LogicalName">The logical name of the file in the backup.</param>
/// <param name="Type">The file type (D for data, L for log, S for filestream).</param>
public sealed record BackupFileEntry(string LogicalName, string Type);
