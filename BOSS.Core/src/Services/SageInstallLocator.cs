using System.IO;
using BOSS.Core.Data;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace BOSS.Core.Services;

/// <summary>
/// Finds Sage installed on this computer, and the database files around it.
///
/// The executable is resolved from the registry first, then from the file-type association, then from the
/// default install directories.
///
/// The database is tied to each file BOSS needs (.mae / .gcm / .imo / .mdp) by indexing the discovered
/// shortcut files — see <see cref="IndexLinkFiles"/>.
/// </summary>
public sealed class SageInstallLocator
{
    /// <summary>
    /// Registry keys under which each application records its own install path.
    /// </summary>
    private static readonly string[] RegistryRoots =
    {
        @"SOFTWARE\WOW6432Node\Sage",   // 64-bit Windows : Sage is 32-bit
        @"SOFTWARE\Sage",               // 32-bit Windows, or a 64-bit install recorded the other way
    };

    /// <summary>Extensions of the Sage link files.</summary>
    public static readonly string[] LinkExtensions = { ".mae", ".gcm", ".imo", ".mdp" };

    /// <summary>
    /// Returns null when neither the registry, the file association nor the install folders give an
    /// existing executable. An install path is accepted only when the executable actually exists
    /// there.
    /// </summary>
    public string? FindExecutable(SageApp app)
    {
        var info = SageAppInfo.For(app);
        foreach (var root in RegistryRoots)
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"{root}\{info.RegistryModule}");
            // Path is preferred; InstallPath is read only when Path is absent.
            var path = key?.GetValue("Path") as string ?? key?.GetValue("InstallPath") as string;
            if (string.IsNullOrWhiteSpace(path)) continue;

            var exe = Path.Combine(path, info.ExeName);
            if (File.Exists(exe)) return exe;
        }
        // Then the file-type association, before searching the disk.
        return FindExecutableByAssociation(info) ?? FindExecutableUnderInstallRoots(info);
    }

    /// <summary>
    /// Installation directories under the two possible Program Files (x86 first: the executables are 32-bit),
    /// in their Sage folder or one level below it.
    /// </summary>
    private static string? FindExecutableUnderInstallRoots(SageAppInfo info)
    {
        foreach (var root in InstallRoots())
        {
            if (!Directory.Exists(root)) continue;

            var direct = Path.Combine(root, info.ExeName);
            if (File.Exists(direct)) return direct;

            // One level of subfolders only.
            string[] dirs;
            // Unreadable folders are skipped rather than aborting the search.
            try { dirs = Directory.GetDirectories(root); }
            catch { continue; }
            foreach (var dir in dirs)
            {
                var exe = Path.Combine(dir, info.ExeName);
                if (File.Exists(exe)) return exe;
            }
        }
        return null;
    }

    private static IEnumerable<string> InstallRoots()
    {
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var root = Environment.GetFolderPath(special);
            // An empty result means the folder doesn't exist on this system and is left out.
            if (root.Length > 0) yield return Path.Combine(root, "Sage");
        }
    }

    /// <summary>
    /// Executable found next to the one the application's file type opens with: the open command gives the
    /// folder, in which the application's own executable is looked for.
    /// </summary>
    private static string? FindExecutableByAssociation(SageAppInfo info)
    {
        using var ext = Registry.ClassesRoot.OpenSubKey(info.Extension);
        // The extension key's default value names the ProgID whose open command is read next.
        if (ext?.GetValue(null) is not string progId || progId.Length == 0) return null;

        using var command = Registry.ClassesRoot.OpenSubKey($@"{progId}\shell\open\command");
        if (command?.GetValue(null) is not string commandLine || commandLine.Length == 0) return null;

        var path = ExtractExecutablePath(commandLine);
        if (path is null) return null;

        var dir = Path.GetDirectoryName(path);
        if (dir is null) return null;

        var exe = Path.Combine(dir, info.ExeName);
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>"C:\a b\x.exe" "%1" -> C:\a b\x.exe,  C:\x.exe %1 -> C:\x.exe. <see langword="null"/> when
    /// the line doesn't start with a path.</summary>
    private static string? ExtractExecutablePath(string command)
    {
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            // end > 1 rejects an empty "" pair as well as an unclosed quote.
            return end > 1 ? command.Substring(1, end - 1) : null;
        }
        var space = command.IndexOf(' ');
        // Without quotes the path ends at the first space, so an unquoted path containing spaces
        // comes out truncated.
        var first = space > 0 ? command.Substring(0, space) : command;
        return first.Length > 0 ? first : null;
    }

    /// <summary>
    /// Whichever of the Sage applications this computer has the executable for. Lets the UI show only what
    /// can actually run, instead of a catalogue mostly full of entries that will fail on launch.
    /// </summary>
    public IReadOnlyList<SageApp> InstalledApps()
        => SageAppInfo.All.Where(a => FindExecutable(a.App) is not null).Select(a => a.App).ToList();

    /// <summary>
    /// Machine-wide folder Sage uses by default for its documents, when it exists.
    /// </summary>
    public static IReadOnlyList<string> DefaultRoots()
    {
        var roots = new List<string>();
        // Falls back to the usual public folder when PUBLIC is not set.
        var publicDocs = Path.Combine(Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", "Documents", "Sage");
        if (Directory.Exists(publicDocs)) roots.Add(publicDocs);

        return roots;
    }

    /// <summary>
    /// Folders to search, the user's folder first : when a base has been set up twice on the same computer,
    /// the one people launch is the one they'd pick.
    /// </summary>
    public static IReadOnlyList<string> RootsInPriorityOrder(string? userRoot)
    {
        var roots = new List<string>();
        if (!string.IsNullOrWhiteSpace(userRoot) && Directory.Exists(userRoot)) roots.Add(userRoot);
        roots.AddRange(DefaultRoots());
        return roots;
    }

    /// <summary>
    /// Parcourt les dossiers donnés (récursivement) et indexe, par (nom, extension), les fichiers de liaison
    /// Sage (.mae / .gcm / .imo / .mdp) trouvés. Plusieurs fichiers homonymes sont possibles : on garde tous
    /// les chemins, dans l'ordre des dossiers donnés.
    /// </summary>
    public IReadOnlyDictionary<string, List<string>> IndexLinkFiles(IEnumerable<string> roots)
    {
        var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var migration = new ShortcutMigrationService();
        // Blank and duplicate roots, ignoring case, are skipped so no folder is scanned twice.
        foreach (var root in roots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            IReadOnlyList<string> lnks;
            // A root that can't be listed is skipped; the others are still indexed.
            try { lnks = migration.ListShortcuts(root, recursive: true); } catch { continue; }
            foreach (var lnk in lnks)
            {
                var ext = Path.GetExtension(lnk);
                if (!LinkExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) continue;
                var key = Key(Path.GetFileNameWithoutExtension(lnk), ext);
                if (!index.TryGetValue(key, out var list)) index[key] = list = new List<string>();
                // The same path reached from two overlapping roots is kept once; order follows the
                // roots.
                if (!list.Contains(lnk, StringComparer.OrdinalIgnoreCase)) list.Add(lnk);
            }
        }
        return index;
    }

    /// <summary>
    /// Example: Compta and .MAE give the key compta.mae, so lookups ignore case.
    /// </summary>
    private static string Key(string baseName, string extension) => baseName.ToLowerInvariant() + extension.ToLowerInvariant();

    /// <summary>
    /// Tous les chemins d'un fichier (nom + extension) trouvés dans l'index, ou vide s'il n'en existe aucun.
    /// </summary>
    public IReadOnlyList<string> Candidates(IReadOnlyDictionary<string, List<string>> index, string database, string extension)
        => index.TryGetValue(Key(database, extension), out var list) ? list : Array.Empty<string>();

    /// <summary>
    /// Résout les fichiers de liaison pour cette application et cette base : le fichier de l'application
    /// (.mae/.gcm/.imo/.mdp selon l'app) et, pour les applications qui en ont besoin, le fichier comptable
    /// .mae de la base.
    /// </summary>
    public SageLinkFiles Resolve(IReadOnlyDictionary<string, List<string>> index, string database, SageApp app)
    {
        var info = SageAppInfo.For(app);
        // With several files of the same name the first one, from the highest-priority root, wins;
        // an empty string means none found.
        var appTarget = Candidates(index, database, info.Extension).FirstOrDefault() ?? "";
        var companyTarget = info.NeedsCompanionMae ? Candidates(index, database, ".mae").FirstOrDefault() ?? "" : "";
        return new SageLinkFiles(appTarget, info.NeedsCompanionMae ? companyTarget : "");
    }

    /// <summary>
    /// Applications this base's active files are capable of loading, according to the system file recorded
    /// in cbSystable.CB_Type. Empty when the system can't be read.
    /// </summary>
    public async Task<IReadOnlyList<SageApp>> GetDatabaseAppsAsync(SqlExecutor sql, string dbName, CancellationToken ct = default)
    {
        System.Data.DataTable systable;
        // Any query failure, such as a missing table or no access, yields an empty list instead of
        // an exception; a cancellation by the caller still cancels.
        try { systable = await sql.QueryAsync(dbName, "SELECT CB_Type FROM cbSystable", ct: ct).ConfigureAwait(false); }
        catch when (!ct.IsCancellationRequested) { return Array.Empty<SageApp>(); }

        var types = systable.Rows.Cast<System.Data.DataRow>()
            .Select(r => r["CB_Type"]?.ToString()?.Trim() ?? "")
            .Where(t => t.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Application order follows SageAppInfo.All, not the table's row order.
        return SageAppInfo.All.Where(a => types.Contains(a.CbType)).Select(a => a.App).ToList();
    }
}
