using System.Text;
using BOSS.Core.Models;
using BOSS.Core.Services;

namespace BOSS.Core.Tests;

public class ShortcutTests
{
    [Fact]
    public void Migrate_rewrites_the_server_line_of_each_kind_of_shortcut()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var mae = Path.Combine(dir, "BIJOU.mae");
        var prh = Path.Combine(dir, "PAIE.prh");
        var txt = Path.Combine(dir, "AUTRE.gcm");
        var ansi = Path.Combine(dir, "SOCIETE.imo");
        File.WriteAllText(mae, "[CBASE]\r\nServeurSQL=ANCIEN\r\nCreateur=x\r\n");
        File.WriteAllText(prh, "Provider=SQLOLEDB;Data Source=ANCIEN\r\n");
        File.WriteAllText(txt, "[CBASE]\r\n");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "ServeurSQL=ANCIEN");
        File.WriteAllBytes(ansi, Encoding.Latin1.GetBytes("ServeurSQL=ANCIEN\r\nChemin=C:\\Société\r\n"));

        var service = new ShortcutMigrationService();
        var files = service.ListShortcuts(dir, recursive: false);
        // Only link file extensions are listed, so notes.txt is skipped. Files come sorted by
        // name: AUTRE, BIJOU, PAIE, SOCIETE.
        Assert.Equal([txt, mae, prh, ansi], files);

        // A missing file adds a "name : message" entry to the failures and the others are still
        // handled. AUTRE.gcm has no server line, so it counts as unchanged.
        var (updated, unchanged, failed) = service.Migrate(files.Append(Path.Combine(dir, "absent.mae")), "NOUVEAU");
        Assert.Equal(3, updated);
        Assert.Equal(["AUTRE.gcm"], unchanged);
        Assert.StartsWith("absent.mae : ", Assert.Single(failed));
        Assert.Contains("ServeurSQL=NOUVEAU", File.ReadAllText(mae));
        // The .prh first line must become exactly "Data Source=NOUVEAU".
        Assert.Equal("Data Source=NOUVEAU", File.ReadAllLines(prh)[0]);
        // A Latin-1 file is written back in Latin-1, so "é" survives.
        Assert.Equal("Chemin=C:\\Société", File.ReadAllLines(ansi, Encoding.Latin1)[1]);
    }

    [Fact]
    public void Locator_indexes_link_files_below_roots_and_resolves_the_base_files()
    {
        var user = Directory.CreateTempSubdirectory().FullName;
        var other = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(user, "sous"));
        File.WriteAllText(Path.Combine(user, "sous", "Bijou.gcm"), "");
        File.WriteAllText(Path.Combine(user, "BIJOU.mae"), "");
        File.WriteAllText(Path.Combine(other, "bijou.mae"), "");
        File.WriteAllText(Path.Combine(user, "BIJOU.arc"), "");

        var locator = new SageInstallLocator();
        // The repeated root and the empty root must not add duplicates or fail.
        var index = locator.IndexLinkFiles([user, other, user, ""]);

        // Name and extension match without regard to case. Candidates come in root order, and .arc
        // files are not indexed.
        Assert.Equal([Path.Combine(user, "BIJOU.mae"), Path.Combine(other, "bijou.mae")], locator.Candidates(index, "bijou", ".MAE"));
        Assert.Empty(locator.Candidates(index, "BIJOU", ".arc"));
        // Gestion commerciale gets its .gcm, found in a subfolder, plus the accounting .mae.
        // Comptabilité gets the .mae alone. An unknown base gives None.
        Assert.Equal(new SageLinkFiles(Path.Combine(user, "sous", "Bijou.gcm"), Path.Combine(user, "BIJOU.mae")),
            locator.Resolve(index, "BIJOU", SageApp.GestionCommerciale));
        Assert.Equal(new SageLinkFiles(Path.Combine(user, "BIJOU.mae"), ""), locator.Resolve(index, "BIJOU", SageApp.Comptabilite));
        Assert.Equal(SageLinkFiles.None, locator.Resolve(index, "AUTRE", SageApp.Tresorerie));
    }
}
