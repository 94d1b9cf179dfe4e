/*
 * Reads and clears the application-level lock and session rows kept in a database's lock tables
 * (cbLockRecord, cbLockFile, cbLockVrac) and its cbUserSession table, running all SQL through a
 * shared SqlExecutor. The listing methods join those rows to sys.dm_exec_sessions, so each lock or
 * session shows whether its server session still exists. Removal ranges from one listed lock,
 * through one record or one session, to every row in the three tables. Multi-step methods run each
 * step on one open connection and swallow failures from steps an install may lack, so later steps
 * still run.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BOSS.Core.Data;
using BOSS.Core.Models;

namespace BOSS.Core.Services;

public sealed class LockService
{
    private readonly SqlExecutor _sql;
    public LockService(SqlExecutor sql) => _sql = sql;

    /// <summary>
    /// Caps how many matching records SearchCandidatesAsync returns and lock-tests.
    /// </summary>
    private const int MaxCandidates = 200;

    /// <summary>
    /// Bracketed schema-qualified name, passed to OBJECT_ID and to the lock-check procedure so the
    /// table resolves within the database's schema.
    /// </summary>
    private static string Qualified(SageDatabase db, string table) => $"[{db.Schema}].[{table}]";

    public async Task<List<UserSession>> ListSessionsAsync(SageDatabase db, CancellationToken ct = default)
    {
        // A plain raw string, not interpolated, so the schema is put in by Replace below. The LEFT
        // JOIN keeps session rows whose server session has ended, with is_alive 0 and empty host,
        // program and login.
        const string sql = """
            SELECT u.cbSession, ISNULL(u.CB_Type,'') AS CB_Type, ISNULL(u.cbUserName,'') AS cbUserName,
                   ISNULL(s.host_name,'') AS host_name, ISNULL(s.program_name,'') AS program_name,
                   ISNULL(s.login_name,'') AS login_name,
                   CASE WHEN s.session_id IS NULL THEN 0 ELSE 1 END AS is_alive
            FROM [{schema}].cbUserSession u
            LEFT JOIN sys.dm_exec_sessions s ON u.cbSession = s.session_id
            ORDER BY u.cbSession
            """;

        var rows = new List<UserSession>();
        var dt = await _sql.QueryAsync(db.Name, sql.Replace("{schema}", db.Schema), ct: ct).ConfigureAwait(false);
        foreach (DataRow r in dt.Rows)
        {
            rows.Add(new UserSession
            {
                BaseName = db.Name,
                CbSession = Convert.ToInt32(r["cbSession"]),
                CbType = r["CB_Type"]?.ToString() ?? "",
                UserName = r["cbUserName"]?.ToString() ?? "",
                HostName = r["host_name"]?.ToString() ?? "",
                ProgramName = r["program_name"]?.ToString() ?? "",
                LoginName = r["login_name"]?.ToString() ?? "",
                IsAlive = Convert.ToInt32(r["is_alive"]) == 1
            });
        }
        return rows;
    }

    public async Task<List<RecordLock>> ListLocksAsync(SageDatabase db, CancellationToken ct = default)
    {
        // The three lock tables are merged with a scope tag. Columns a table lacks become NULL:
        // cbMarq outside 'Fiche', cbType in 'Vrac'. OBJECT_NAME turns the cbFile object id back
        // into a bare table name. OUTER APPLY TOP 1 keeps each lock to one row even when a session
        // has several cbUserSession rows.
        var sql = $"""
            WITH v AS (
                SELECT 'Fiche' AS scope, CAST(cbSession AS int) AS cbSession, cbFile, cbMarq, cbType, cbCpt
                  FROM [{db.Schema}].cbLockRecord
                UNION ALL
                SELECT 'Fichier', CAST(cbSession AS int), cbFile, CAST(NULL AS int), cbType, cbCpt
                  FROM [{db.Schema}].cbLockFile
                UNION ALL
                SELECT 'Vrac', CAST(cbSession AS int), cbFile, CAST(NULL AS int), CAST(NULL AS smallint), cbCpt
                  FROM [{db.Schema}].cbLockVrac
            )
            SELECT v.scope, v.cbSession, ISNULL(OBJECT_NAME(v.cbFile),'') AS table_name,
                   v.cbMarq, v.cbType, v.cbCpt,
                   ISNULL(u.cbUserName,'') AS cbUserName, ISNULL(u.CB_Type,'') AS module,
                   ISNULL(s.host_name,'') AS host_name, ISNULL(s.program_name,'') AS program_name,
                   ISNULL(s.login_name,'') AS login_name,
                   CASE WHEN s.session_id IS NULL THEN 0 ELSE 1 END AS is_alive
            FROM v
            OUTER APPLY (SELECT TOP 1 cbUserName, CB_Type FROM [{db.Schema}].cbUserSession
                          WHERE cbSession = v.cbSession ORDER BY CB_Type) u
            LEFT JOIN sys.dm_exec_sessions s ON s.session_id = v.cbSession
            ORDER BY table_name, v.cbMarq, v.cbSession
            """;
        var list = new List<RecordLock>();
        DataTable dt;
        // A lock table that is absent gives an empty list instead of an error; any other failure
        // reaches the caller.
        try { dt = await _sql.QueryAsync(db.Name, sql, ct: ct).ConfigureAwait(false); }
        catch (SqlException e) when (e.Number == 208) { return list; }
        foreach (DataRow r in dt.Rows)
            list.Add(new RecordLock
            {
                BaseName = db.Name,
                Scope = r["scope"]?.ToString() ?? "",
                TableName = r["table_name"]?.ToString() ?? "",
                CbMarq = r["cbMarq"] == DBNull.Value ? null : Convert.ToInt32(r["cbMarq"]),
                LockType = r["cbType"] == DBNull.Value ? null : Convert.ToInt16(r["cbType"]),
                Count = r["cbCpt"] == DBNull.Value ? 0 : Convert.ToInt32(r["cbCpt"]),
                CbSession = Convert.ToInt32(r["cbSession"]),
                UserName = r["cbUserName"]?.ToString() ?? "",
                Module = r["module"]?.ToString() ?? "",
                HostName = r["host_name"]?.ToString() ?? "",
                ProgramName = r["program_name"]?.ToString() ?? "",
                LoginName = r["login_name"]?.ToString() ?? "",
                IsAlive = Convert.ToInt32(r["is_alive"]) == 1
            });
        return list;
    }

    public async Task RemoveLockAsync(SageDatabase db, RecordLock lk, CancellationToken ct = default)
    {
        string table; string extra;
        // The scope chooses the lock table and how precisely the row is matched. Any scope other
        // than 'Fiche' or 'Fichier' is treated as 'Vrac'.
        switch (lk.Scope)
        {
            case "Fiche": table = "cbLockRecord"; extra = " AND cbMarq = @m AND cbType = @t"; break;
            case "Fichier": table = "cbLockFile"; extra = " AND cbType = @t"; break;
            default: table = "cbLockVrac"; extra = ""; break;
        }
        var ps = new List<SqlParameter>
        {
            SqlExecutor.P("@s", lk.CbSession), SqlExecutor.P("@f", lk.TableName)
        };
        // Parameters are added only when the WHERE suffix uses them. A null CbMarq or LockType is
        // sent as 0.
        if (extra.Contains("@m")) ps.Add(SqlExecutor.P("@m", lk.CbMarq.GetValueOrDefault()));
        if (extra.Contains("@t")) ps.Add(SqlExecutor.P("@t", lk.LockType.GetValueOrDefault()));
        // TableName from ListLocksAsync is a bare OBJECT_NAME result, so @f is replaced by its
        // schema-qualified form before OBJECT_ID resolves it.
        ps[1] = SqlExecutor.P("@f", Qualified(db, lk.TableName));

        await _sql.ExecuteAsync(db.Name,
            $"DELETE FROM [{db.Schema}].{table} WHERE cbSession = @s AND cbFile = OBJECT_ID(@f){extra}",
            ps.ToArray(), ct).ConfigureAwait(false);
    }

    public async Task PurgeOrphanLocksAsync(SageDatabase db, CancellationToken ct = default)
    {
        // A single procedure call with no fallback, so any error reaches the caller.
        await _sql.ExecuteAsync(db.Name, $"EXEC [{db.Schema}].CB_PurgeLock", ct: ct).ConfigureAwait(false);
    }

    public async Task PurgeSessionLocksAsync(SageDatabase db, int spid, CancellationToken ct = default)
    {
        // The extended procedure and the three deletes share this one connection. A failure in any
        // step is ignored independently.
        await using var cn = await _sql.OpenAsync(db.Name, ct).ConfigureAwait(false);
        try { await _sql.ExecuteAsync(cn, "DECLARE @b int = DB_ID(); EXEC master..xp_CBPurgeLock @spid, @b;",
                new[] { SqlExecutor.P("@spid", spid) }, null, ct).ConfigureAwait(false); }
        catch { /* extended proc may be absent */ }
        // Direct deletes run after the extended procedure and clear this session's rows in every
        // lock table.
        foreach (var t in LockTables)
            try { await _sql.ExecuteAsync(cn, $"DELETE FROM [{db.Schema}].{t} WHERE cbSession = @spid",
                    new[] { SqlExecutor.P("@spid", spid) }, null, ct).ConfigureAwait(false); }
            catch { /* table absent on this install */ }
    }

    // -- Choix de la fiche -------------------------------------------------------

    public async Task<List<LockCandidate>> SearchCandidatesAsync(
        SageDatabase db, LockTarget target, string code, CancellationToken ct = default)
    {
        // DisplayExpression and OrderBy are inserted as SQL text, and only the search code is a
        // parameter. This query also runs alone as the fallback below.
        var select = $"""
            SELECT TOP {MaxCandidates} cbMarq AS marq, {target.DisplayExpression} AS lbl
                           FROM [{db.Schema}].[{target.Table}]
                           WHERE [{target.SearchColumn}] = @t
                           ORDER BY {target.OrderBy}
            """;
        var prms = new[]
        {
            SqlExecutor.P("@t", code),
            SqlExecutor.P("@f", Qualified(db, target.Table))
        };

        // Loads the matches into a table variable keyed on cbMarq, then walks them with a cursor
        // and calls CB_IsRecordLock once per record. A failing call counts as unlocked instead of
        // aborting the batch. Locked records sort first, then by label.
        var batch = $"""
            DECLARE @c TABLE(marq int PRIMARY KEY, lbl nvarchar(400), locked bit NOT NULL DEFAULT(0));
            INSERT INTO @c(marq, lbl) {select};
            DECLARE @m int, @r int;
            DECLARE cur CURSOR LOCAL FAST_FORWARD FOR SELECT marq FROM @c;
            OPEN cur; FETCH NEXT FROM cur INTO @m;
            WHILE @@FETCH_STATUS = 0
            BEGIN
                SET @r = 0;
                BEGIN TRY EXEC [{db.Schema}].CB_IsRecordLock @f, @m, @r OUTPUT; END TRY BEGIN CATCH SET @r = 0; END CATCH
                IF @r = 1 UPDATE @c SET locked = 1 WHERE marq = @m;
                FETCH NEXT FROM cur INTO @m;
            END
            CLOSE cur; DEALLOCATE cur;
            SELECT marq, lbl, CAST(locked AS int) AS locked FROM @c ORDER BY locked DESC, lbl;
            """;

        // Stays true only when the batch succeeded. Otherwise every candidate gets Locked = null,
        // meaning it was not tested, rather than false.
        bool lockTested = true;
        DataTable dt;
        try { dt = await _sql.QueryAsync(db.Name, batch, prms, ct).ConfigureAwait(false); }
        catch
        {
            // Lock test unavailable (e.g. CB_IsRecordLock missing) — still show the matches.
            lockTested = false;
            // The fallback sends only @t, since @f is used only by the lock test, and keeps the
            // target's own ordering.
            dt = await _sql.QueryAsync(db.Name, select, new[] { SqlExecutor.P("@t", code) }, ct).ConfigureAwait(false);
        }

        var list = new List<LockCandidate>();
        foreach (DataRow r in dt.Rows)
            list.Add(new LockCandidate
            {
                Marq = Convert.ToInt32(r["marq"]),
                Label = r["lbl"]?.ToString() ?? "",
                Locked = lockTested ? Convert.ToInt32(r["locked"]) == 1 : null
            });
        return list;
    }

    public async Task<bool> IsRecordLockedAsync(SageDatabase db, string table, int marq, CancellationToken ct = default)
    {
        // ISNULL turns an unset output parameter into 0. Any nonzero result means locked.
        var r = await _sql.ScalarAsync<int>(db.Name,
            $"DECLARE @res int; EXEC [{db.Schema}].CB_IsRecordLock @f, @m, @res OUTPUT; SELECT ISNULL(@res,0);",
            new[] { SqlExecutor.P("@f", Qualified(db, table)), SqlExecutor.P("@m", marq) }, ct).ConfigureAwait(false);
        return r != 0;
    }

    public async Task<bool> UnlockRecordAsync(SageDatabase db, string table, int marq, CancellationToken ct = default)
    {
        await using var cn = await _sql.OpenAsync(db.Name, ct).ConfigureAwait(false);
        var qualified = Qualified(db, table);

        // Discover every session that may hold the lock and release it through
        // Sage's own extended proc, for every lock type; the fallback then
        // clears whatever the proc left behind.
        var users = await _sql.QueryAsync(cn,
            $"SELECT cbSession FROM [{db.Schema}].cbUserSession", ct: ct).ConfigureAwait(false);
        foreach (DataRow u in users.Rows)
        {
            int spid = Convert.ToInt32(u["cbSession"]);
            foreach (short type in RecordLockTypes)
            {
                try
                {
                    await _sql.ExecuteAsync(cn,
                        "DECLARE @b int = DB_ID(), @o int = OBJECT_ID(@f); " +
                        "EXEC master..xp_CBUnLockRecord @spid, @b, @o, @t, @m;",
                        new[] { SqlExecutor.P("@f", qualified), SqlExecutor.P("@spid", spid),
                                SqlExecutor.P("@t", type), SqlExecutor.P("@m", marq) }, null, ct).ConfigureAwait(false);
                }
                catch { /* proc absent or signature divergence: fallback handles it */ }
            }
        }

        try
        {
            // Removes every cbLockRecord row for this record, whatever its session or type. Errors
            // are ignored, so the final check decides the result.
            await _sql.ExecuteAsync(cn,
                $"DELETE FROM [{db.Schema}].cbLockRecord WHERE cbFile = OBJECT_ID(@f) AND cbMarq = @m",
                new[] { SqlExecutor.P("@f", qualified), SqlExecutor.P("@m", marq) }, null, ct).ConfigureAwait(false);
        }
        catch { }

        // The result of the whole sequence comes from this re-check, not from the earlier steps. A
        // null scalar or 0 counts as unlocked and returns true.
        var still = await _sql.ScalarAsync(cn,
            $"DECLARE @res int; EXEC [{db.Schema}].CB_IsRecordLock @f, @m, @res OUTPUT; SELECT ISNULL(@res,0);",
            new[] { SqlExecutor.P("@f", qualified), SqlExecutor.P("@m", marq) }, null, ct).ConfigureAwait(false);
        return still is null || Convert.ToInt32(still) == 0;
    }

    /// <summary>
    /// Lock types passed to the extended unlock procedure, tried in this order for each session.
    /// </summary>
    private static readonly short[] RecordLockTypes = { 4, 3 };

    public async Task<int> PurgeAllLocksAsync(SageDatabase db, CancellationToken ct = default)
    {
        await using var cn = await _sql.OpenAsync(db.Name, ct).ConfigureAwait(false);
        // Attempted before the deletes. Its failure is ignored.
        try { await _sql.ExecuteAsync(cn, "dbcc cbsqlxp(free)", ct: ct).ConfigureAwait(false); }
        catch { }
        // The total stays -1 when no delete returned a count, which lets callers tell that case
        // from zero rows removed. The first count replaces -1 rather than adding to it: counts 2,
        // 0 and 5 give 0+2=2, then 2, then 7.
        int total = -1;
        foreach (var t in LockTables)
            try
            {
                // @@ROWCOUNT is read in the same batch, right after the DELETE, so it reflects
                // that DELETE's row count.
                var n = await _sql.ScalarAsync(cn, $"DELETE FROM [{db.Schema}].{t}; SELECT @@ROWCOUNT;", ct: ct).ConfigureAwait(false);
                if (n != null) total = Math.Max(total, 0) + Convert.ToInt32(n);
            }
            catch { }
        return total;
    }

    /// <summary>
    /// Deletion order used by PurgeSessionLocksAsync and PurgeAllLocksAsync.
    /// </summary>
    private static readonly string[] LockTables = { "cbLockFile", "cbLockRecord", "cbLockVrac" };
}
