/*
 * Holds SQL Server connection settings and derives from them the default database and whether
 * enough is set to connect.
 */
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Data;

public sealed class ConnectionConfig
{
    public AuthenticationMode Authentication { get; set; } = AuthenticationMode.Windows;
    public string ServerName { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";

    public bool Spc { get; set; }
    public string SpcDatabase { get; set; } = "";

    public int CommandTimeoutSeconds { get; set; } = 1800;
    public int ConnectTimeoutSeconds { get; set; } = 15;

    /// <summary>
    /// Spc true with a blank SpcDatabase still yields master; only both together select
    /// SpcDatabase.
    /// </summary>
    public string SystemDatabase =>
        Spc && !string.IsNullOrWhiteSpace(SpcDatabase) ? SpcDatabase : "master";

    /// <summary>
    /// Non-Windows authentication also needs a non-blank UserId; Password is not checked.
    /// </summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(ServerName)
        && (Authentication == AuthenticationMode.Windows
            || !string.IsNullOrWhiteSpace(UserId));

    public ConnectionConfig Clone() => (ConnectionConfig)MemberwiseClone();
}
