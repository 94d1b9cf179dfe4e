using System.Text;

namespace BOSS.Core.Services;

/// <summary>Points Sage desktop shortcuts (.gcm/.mae/.imo/.mdp/.arc/.prh) at a new SQL server by rewriting the
/// server line inside the files.</summary>
public sealed class ShortcutMigrationService
{
    /// <summary>
    /// Compared against lower-cased extensions, so entries must stay lower case.
    /// </summary>
    public static readonly string[] Extensions = { ".gcm", ".mae", ".imo", ".mdp", ".arc", ".prh" };
    /// <summary>
    /// Rewritten files are saved without a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    /// <summary>Throws on bytes that are not UTF-8, telling a file saved in the Windows ANSI code page.</summary>
    private static readonly UTF8Encoding Utf8Strict = new(false, true);

    public IReadOnlyList<string> ListShortcuts(string folder, bool recursive)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return Array.Empty<string>();
        return Directory.EnumerateFiles(folder, "*.*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f).ToList();
    }

    /// <summary>
    /// Returns file names, not paths, in Unchanged and Failed; a failure entry is "name : message".
    /// </summary>
    public (int Updated, List<string> Unchanged, List<string> Failed) Migrate(IEnumerable<string> files, string newServer)
    {
        int updated = 0; var unchanged = new List<string>(); var failed = new List<string>();
        foreach (var file in files)
        {
            try
            {
                bool isPrh = Path.GetExtension(file).Equals(".prh", StringComparison.OrdinalIgnoreCase);
                // A file that is not UTF-8 is read and written back in this machine's ANSI code page.
                Encoding encoding = Utf8NoBom;
                try { Utf8Strict.GetString(File.ReadAllBytes(file)); }
                catch (DecoderFallbackException)
                {
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    encoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
                }
                var lines = File.ReadAllLines(file, encoding);
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    var l = lines[i];
                    if (isPrh)
                    {
                        // In .prh files the whole line is replaced, dropping any other keys
                        // sharing that line; "Data Source=" is checked before "Server=" so a line
                        // holding both gets only the first.
                        if (l.Contains("Data Source=")) { lines[i] = "Data Source=" + newServer; changed = true; }
                        else if (l.Contains("Server=")) { lines[i] = "Server=" + newServer; changed = true; }
                    }
                    else if (l.Contains("ServeurSQL=")) { lines[i] = "ServeurSQL=" + newServer; changed = true; }
                }
                // Files with no matching line are left untouched on disk, keeping their original
                // encoding and line endings.
                if (!changed) { unchanged.Add(Path.GetFileName(file)); continue; }
                // Lines are rejoined with this machine's newline and a trailing newline,
                // regardless of the original endings.
                File.WriteAllText(file, string.Join(Environment.NewLine, lines) + Environment.NewLine, encoding);
                updated++;
            }
            catch (Exception ex) { failed.Add(Path.GetFileName(file) + " : " + ex.Message); }
        }
        return (updated, unchanged, failed);
    }
}
