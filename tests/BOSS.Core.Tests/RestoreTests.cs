using BOSS.Core.Licensing;
using BOSS.Core.Services;

namespace BOSS.Core.Tests;

public class RestoreTests
{
    [Fact]
    public void Restore_names_the_base_after_its_file_and_moves_each_file_to_its_folder()
    {
        // The base name is the part before the date and time stamp. A file without a stamp, like
        // BIJOU_2.bak, keeps its whole stem.
        Assert.Equal("BIJOU", RestoreService.DatabaseNameFor(Path.Combine("Sauv", "BIJOU_20260101_221500.7z")));
        Assert.Equal("BIJOU_2", RestoreService.DatabaseNameFor("BIJOU_2.bak"));

        var files = new[] { new BackupFileEntry("Bijou_Data", "D"), new BackupFileEntry("Bijou_Log", "L"),
                            new BackupFileEntry("Index", "D"), new BackupFileEntry("Docs", "S") };
        var options = new RestoreOptions { DataFolder = "data", LogFolder = "log" };
        // D files go to DataFolder and L files to LogFolder. The first data file becomes BIJOU.mdf
        // and the log becomes BIJOU_log.ldf. Other data files get BIJOU_<logical name>.ndf, and S
        // files get a folder under DataFolder.
        Assert.Equal(
        [
            ("Bijou_Data", Path.Combine("data", "BIJOU.mdf")),
            ("Bijou_Log", Path.Combine("log", "BIJOU_log.ldf")),
            ("Index", Path.Combine("data", "BIJOU_Index.ndf")),
            ("Docs", Path.Combine("data", "BIJOU_Docs"))
        ], RestoreService.MoveTargets("BIJOU", files, options));
    }

    [Fact]
    public void Progress_is_read_from_the_server_stats_messages()
    {
        // Both the English and the French server messages are read. A message without a percentage
        // gives null.
        Assert.Equal(40, BackupService.ParsePercent("40 percent processed."));
        Assert.Equal(10, BackupService.ParsePercent("10 pour cent traités."));
        Assert.Null(BackupService.ParsePercent("Processed 368 pages for database 'BIJOU'"));
    }

    [Fact]
    public void Licence_grants_nothing_until_a_connection_defines_rights()
    {
        Assert.False(LicenceSession.Current.APermission("TACHES_SAGE"));
    }
}
