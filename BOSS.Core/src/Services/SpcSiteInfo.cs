using Microsoft.Win32;

namespace BOSS.Core.Services;

/// <summary>
/// Sage 100 SPC registry values, read under HKLM SOFTWARE\Sage or SOFTWARE\WOW6432Node\Sage, used to identify an
/// SPC machine and find its site, server and database.
/// </summary>
public static class SpcSiteInfo
{
    /// <summary>
    /// The native root is tried before the WOW6432Node mirror, so a value under the first wins.
    /// </summary>
    private static readonly string[] Roots =
    {
        @"SOFTWARE\Sage",
        @"SOFTWARE\WOW6432Node\Sage",
    };

    /// <summary>True when this machine advertises itself as an SPC machine
    /// (Sage100Online/SageOnlineProductVersion is "SPC", case-insensitive).</summary>
    public static bool IsSpcMachine =>
        string.Equals(Read("Sage100Online", "SageOnlineProductVersion"), "SPC", StringComparison.OrdinalIgnoreCase);

    /// <summary>The Communication value at the Sage root.</summary>
    public static string? CommunicationPath => Read("", "Communication");

    /// <summary>CBase/azureServerName — the SQL server this SPC machine is wired to.</summary>
    public static string? AzureServer => Read("CBase", "azureServerName");

    /// <summary>CBase/azureDatabaseName — the configured database for this SPC machine.</summary>
    public static string? AzureDatabase => Read("CBase", "azureDatabaseName");

    /// <summary>Sage100Online/sitePath — the SPC site folder.</summary>
    public static string? SitePath => Read("Sage100Online", "sitePath");

    private static string? Read(string subKey, string valueName)
    {
        foreach (string root in Roots)
        {
            // An empty subKey reads the value directly at the Sage root.
            string? k = subKey.Length == 0 ? root : root + @"\" + subKey;
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(k);
                // Only non-blank string values count, returned trimmed; a blank or non-string
                // value falls through to the next root.
                if (key?.GetValue(valueName) is string s && s.Trim().Length > 0) return s.Trim();
            }
            catch { /* ignore this root, try the next */ }
        }
        // Null means neither root held a usable value or both could not be opened.
        return null;
    }

}
