/*
 * Turns a ConnectionConfig into a SqlClient connection string for a given database or the config's
 * system database, with encryption on and credentials chosen by authentication mode.
 */
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Data;

public sealed class ConnectionStringFactory
{
    /// <summary>
    /// Kept by reference, so later edits to the config show up in the next Build; pass a Clone to
    /// freeze it.
    /// </summary>
    private readonly ConnectionConfig _config;

    public ConnectionStringFactory(ConnectionConfig config) => _config = config;

    public ConnectionConfig Config => _config;

    public string Build(string? database = null)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = _config.ServerName,
            InitialCatalog = string.IsNullOrWhiteSpace(database) ? _config.SystemDatabase : database,
            ConnectTimeout = _config.ConnectTimeoutSeconds,
            ApplicationName = "BOSS",
            Pooling = true,
            // SQL Server 2022 exige le chiffrement par défaut : on chiffre, et on accepte
            // le certificat interne des serveurs du parc (TrustServerCertificate).
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = true
        };

        // Any mode other than Windows sends the stored user id and password.
        if (_config.Authentication == AuthenticationMode.Windows)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = _config.UserId;
            b.Password = _config.Password;
        }

        return b.ConnectionString;
    }
}
