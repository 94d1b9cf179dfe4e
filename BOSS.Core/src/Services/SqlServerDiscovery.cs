using System.Data;
using System.Data.Common;
using Microsoft.Data.Sql;
using Microsoft.Win32;

namespace BOSS.Core.Services;

/// <summary>Discovers SQL Server instances: the machine's own registered instances (always works, read from the
/// registry) plus network-wide enumeration (SqlDataSourceEnumerator — UDP broadcast that some domains block).</summary>
public static class SqlServerDiscovery
{
    public static async Task<IReadOnlyList<string>> GetServersAsync(bool includeNetwork = true, CancellationToken ct = default)
    {
        // Runs on the thread pool because network enumeration blocks until the broadcast
        // completes.
        return await Task.Run(() =>
        {
            // Case-insensitive sorted set merges the same instance found locally and on the
            // network, e.g. "PC1\SQL" and "pc1\sql" keep one entry.
            var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var i in GetLocalInstances()) set.Add(i);
            if (includeNetwork)
            {
                try
                {
                    foreach (var row in GetNetworkInstances(ct))
                        set.Add(row);
                }
                catch when (!ct.IsCancellationRequested) { /* network enumeration unavailable — keep the local list */ }
            }
            return (IReadOnlyList<string>)set.ToList();
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Instances registered on this machine (HKLM SQL instance names). Machine name for the default instance.</summary>
    public static IReadOnlyList<string> GetLocalInstances()
    {
        var list = new List<string>();
        var machine = Environment.MachineName;
        try
        {
            // The 64-bit view is forced so a 32-bit process still sees 64-bit instance
            // registrations.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            if (key == null) return list;
            foreach (var name in key.GetValueNames())
                list.Add(string.Equals(name, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? machine : $@"{machine}\{name}");
        }
        catch { /* registry access denied */ }
        return list;
    }

    private static IEnumerable<string> GetNetworkInstances(CancellationToken ct)
    {
        var dt = SqlDataSourceEnumerator.Instance.GetDataSources();
        foreach (DataRow row in dt.Rows)
        {
            ct.ThrowIfCancellationRequested();
            var server = row["ServerName"]?.ToString() ?? "";
            if (server.Length == 0) continue;
            var instance = row["InstanceName"]?.ToString() ?? "";
            // A blank InstanceName means the server's default instance, listed as the bare server
            // name.
            yield return instance.Length == 0 ? server : $@"{server}\{instance}";
        }
    }
}
