using BOSS.Core.Security;
using BOSS.Core.Services;

namespace BOSS.Core.Tests;

public class RulesTests
{
    [Fact]
    public void PasswordHasher_verifies_its_own_hashes_only()
    {
        var hash = PasswordHasher.Hash("Sécurité!1");
        // The stored form starts with the scheme and the iteration count, here 100000.
        Assert.StartsWith("pbkdf2.100000.", hash);
        // Each hash gets a fresh salt, so the same password never gives the same string twice.
        // Compare through Verify, not string equality.
        Assert.NotEqual(hash, PasswordHasher.Hash("Sécurité!1"));
        Assert.True(PasswordHasher.Verify("Sécurité!1", hash));
        Assert.False(PasswordHasher.Verify("sécurité!1", hash));
        // An empty password hashes to "", and an empty stored hash never verifies.
        Assert.Equal("", PasswordHasher.Hash(""));
        Assert.False(PasswordHasher.Verify("", ""));
        // Zero iterations or a salt that is not base64 must give false, not an exception.
        Assert.False(PasswordHasher.Verify("x", "pbkdf2.0.AAAA.AAAA"));
        Assert.False(PasswordHasher.Verify("x", "pbkdf2.10.pas-base64.AAAA"));
    }

    [Fact]
    public void ManualCommand_escapes_the_plan_argument_inside_the_task_command()
    {
        var cmd = ScheduledTaskService.ManualCommand(@"C:\BOSS\BOSS.App.exe", "Plan 1", new TimeSpan(22, 5, 0), @"DOM\svc");
        // The exe path and the plan argument are quoted with \" inside the /TR value, so "Plan 1"
        // stays one argument. The line carries a placeholder, not a password.
        Assert.Equal(@"schtasks /Create /TN ""BOSS - Plan 1"" /TR ""\""C:\BOSS\BOSS.App.exe\"" -plan:\""Plan 1\"""" " +
                     @"/SC DAILY /ST 22:05 /RU ""DOM\svc"" /RP ""<mot de passe>"" /F", cmd);
    }

    [Theory]
    [InlineData("F_ARTICLE", "AB-12/x.5+%$_", true)]
    [InlineData("F_ARTICLE", "AB 12", false)]
    [InlineData("F_COMPTET", "CLIENT01", true)]
    [InlineData("F_COMPTET", "CLIENT-01", false)]
    [InlineData("f_compteg", "401000", true)]
    public void RenameDefinition_allows_only_the_characters_of_its_code(string table, string code, bool allowed)
    {
        // The table name is matched without regard to case ("f_compteg"). Each table allows its
        // own set of characters.
        Assert.Equal(allowed, RenameDefinition.For(table).AllowedChars.IsMatch(code));
    }

    [Fact]
    public void Backup_retention_removes_only_old_backups_of_the_same_base()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var now = new DateTime(2026, 6, 15, 12, 0, 0);
        string Make(string name, int daysOld)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "");
            File.SetLastWriteTime(path, now.AddDays(-daysOld));
            return path;
        }
        var old = Make(BackupService.BackupFileName("BIJOU", now.AddDays(-10), ".bak"), 10);
        var oldArchive = Make("BIJOU_20260101_010101.7z", 10);
        var recent = Make(BackupService.BackupFileName("BIJOU", now, ".bak"), 1);
        var otherBase = Make("BIJOU_2_20260101_010101.bak", 10);
        var foreign = Make("BIJOU.bak", 10);

        // A retention of 0 days deletes nothing.
        Assert.Empty(BackupService.ApplyRetention(dir, "BIJOU", 0, now));
        // Only BIJOU backups older than 7 days are removed, .bak and .7z alike. BIJOU_2_… belongs
        // to another base and BIJOU.bak has no stamp, so both stay. Order() is used because the
        // result order is not asserted.
        Assert.Equal([oldArchive, old], BackupService.ApplyRetention(dir, "BIJOU", 7, now).Order());
        Assert.True(File.Exists(recent) && File.Exists(otherBase) && File.Exists(foreign));
    }
}
