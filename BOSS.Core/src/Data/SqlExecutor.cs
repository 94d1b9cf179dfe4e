/*
 * Runs SQL Server commands for the program. Connection strings come from a ConnectionStringFactory
 * keyed by database name (null meaning the main one), and each command uses the factory's
 * configured timeout unless a caller passes its own. Methods that take an open SqlConnection leave
 * the connection's lifetime and any transaction to the caller. The overloads that take a database
 * name open their own connection, run one statement and dispose the connection before returning.
 * RunAsync returns the first result set that has columns, or else an affected-row count.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Data;

public sealed class SqlExecutor
{
    private readonly ConnectionStringFactory _factory;

    public SqlExecutor(ConnectionStringFactory factory) { _factory = factory; }
    public ConnectionStringFactory Factory => _factory;
    private int Timeout => _factory.Config.CommandTimeoutSeconds;

    /// <summary>
    /// SqlClient treats a parameter whose Value is null as not supplied, so null is turned into
    /// DBNull.Value to send a real SQL NULL.
    /// </summary>
    public static SqlParameter P(string name, object? value) => new(name, value ?? DBNull.Value);

    /// <summary>Open a connection to the chosen (or main) database.</summary>
    public async Task<SqlConnection> OpenAsync(string? database = null, CancellationToken ct = default)
    {
        var cn = new SqlConnection(_factory.Build(database));
        await cn.OpenAsync(ct).ConfigureAwait(false);
        return cn;
    }

    /// <summary>Closes this program's idle pooled connections to a database, which would keep it in use.</summary>
    public void ClearPool(string database)
    {
        using var cn = new SqlConnection(_factory.Build(database));
        // The pool is matched by connection string, so building the same string OpenAsync uses
        // targets that database's pool; this connection itself is never opened.
        SqlConnection.ClearPool(cn);
    }

    private SqlCommand CreateCommand(SqlConnection cn, string sql, SqlParameter[]? parameters, SqlTransaction? tx, int? commandTimeoutSeconds = null)
    {
        // The timeout is in seconds; an explicit 0 is kept as is, which SqlClient treats as no
        // limit.
        var c = new SqlCommand(sql, cn, tx) { CommandTimeout = commandTimeoutSeconds ?? Timeout };
        // Null and empty arrays add nothing. A SqlParameter can sit in only one command's
        // collection, so the same instances cannot be reused in another call.
        if (parameters is { Length: > 0 }) c.Parameters.AddRange(parameters);
        return c;
    }

    /// <summary>Execute a SELECT and return the data as a DataTable.</summary>
    public async Task<DataTable> QueryAsync(SqlConnection cn, string sql, SqlParameter[]? parameters = null, SqlTransaction? tx = null, CancellationToken ct = default)
    {
        await using var cmd = CreateCommand(cn, sql, parameters, tx);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var dt = new DataTable();
        // Load reads the whole first result set; any later result sets are ignored.
        dt.Load(reader);
        return dt;
    }

    /// <summary>Execute a non-query statement; returns affected row count (-1 for DDL/DBCC).</summary>
    public async Task<int> ExecuteAsync(SqlConnection cn, string sql, SqlParameter[]? parameters = null, SqlTransaction? tx = null, CancellationToken ct = default, int? commandTimeoutSeconds = null)
    {
        await using var cmd = CreateCommand(cn, sql, parameters, tx, commandTimeoutSeconds);
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Execute scalar, return first cell.</summary>
    public async Task<object?> ScalarAsync(SqlConnection cn, string sql, SqlParameter[]? parameters = null, SqlTransaction? tx = null, CancellationToken ct = default)
    {
        await using var cmd = CreateCommand(cn, sql, parameters, tx);
        var v = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalar gives null when there are no rows and DBNull.Value for a NULL cell, so
        // callers see null in both cases.
        return v == DBNull.Value ? null : v;
    }

    // Convenience overload: open connection, execute, dispose.
    public async Task<DataTable> QueryAsync(string? database, string sql, SqlParameter[]? parameters = null, CancellationToken ct = default)
    {
        await using var cn = await OpenAsync(database, ct).ConfigureAwait(false);
        return await QueryAsync(cn, sql, parameters, ct: ct).ConfigureAwait(false);
    }

    public async Task<int> ExecuteAsync(string? database, string sql, SqlParameter[]? parameters = null, CancellationToken ct = default, int? commandTimeoutSeconds = null)
    {
        await using var cn = await OpenAsync(database, ct).ConfigureAwait(false);
        return await ExecuteAsync(cn, sql, parameters, ct: ct, commandTimeoutSeconds: commandTimeoutSeconds).ConfigureAwait(false);
    }

    /// <summary>
    /// Execute any statement and return its outcome: result rows (a DataTable if the
    /// batch returns one — e.g. SELECT / EXEC / sp_help — else null) and rows affected.
    /// </summary>
    public async Task<SqlRunResult> RunAsync(string? database, string sql, SqlParameter[]? parameters = null, CancellationToken ct = default)
    {
        await using var cn = await OpenAsync(database, ct).ConfigureAwait(false);
        await using var cmd = CreateCommand(cn, sql, parameters, null);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        do
        {
            // The first result set that has columns is returned.
            if (reader.FieldCount > 0)
            {
                var dt = new DataTable();
                dt.Load(reader);
                // For a row-returning batch the count is the number of rows loaded, not
                // RecordsAffected.
                return new SqlRunResult(dt, dt.Rows.Count);
            }
        } while (await reader.NextResultAsync(ct).ConfigureAwait(false));
        // No result set had columns (for example a plain UPDATE). RecordsAffected sums all
        // statements, so updates of 3 and 2 rows give 5, and it stays -1 when no statement
        // affected rows, as with DDL.
        return new SqlRunResult(null, reader.RecordsAffected);
    }

    public async Task<object?> ScalarAsync(string? database, string sql, SqlParameter[]? parameters = null, CancellationToken ct = default)
    {
        await using var cn = await OpenAsync(database, ct).ConfigureAwait(false);
        return await ScalarAsync(cn, sql, parameters, ct: ct).ConfigureAwait(false);
    }

    public async Task<T?> ScalarAsync<T>(string? database, string sql, SqlParameter[]? parameters = null, CancellationToken ct = default)
    {
        var v = await ScalarAsync(database, sql, parameters, ct).ConfigureAwait(false);
        if (v is null) return default;
        // Converts the provider's type to T. For example, COUNT(*) comes back as int, and
        // ScalarAsync<long> turns it into a long.
        return (T)Convert.ChangeType(v, typeof(T));
    }
}

public enum AuthenticationMode
{
    Windows = 0,
    SqlServer = 1
}
