using BOSS.Core.Data;
using BOSS.Core.Models;

namespace BOSS.Core.Services;

/// <summary>
/// Déconnexion des sessions Sage d'une base : les lignes de la session dans cbUserSession et ses
/// verrous sont effacés ; une fermeture forcée met aussi fin à la session SQL quand l'appelant est
/// administrateur du serveur.
/// </summary>
public sealed class UserSessionService
{
    private readonly SqlExecutor _sql;
    private readonly LockService _locks;

    public UserSessionService(SqlExecutor sql)
    {
        _sql = sql;
        _locks = new LockService(sql);
    }

    /// <summary>Sessions d'une base Sage 100 ou Archive 100 ; les autres bases n'en ont pas.</summary>
    public async Task<List<UserSession>> ListAsync(SageDatabase db, CancellationToken ct = default)
    {
        var c = await db.GetClassificationAsync(ct).ConfigureAwait(false);
        return c.Sage100 || c.ArchiveSage100 ? await _locks.ListSessionsAsync(db, ct).ConfigureAwait(false) : [];
    }

    /// <summary>Sessions orphelines : leur session SQL n'existe plus.</summary>
    public async Task DisconnectGhostsAsync(SageDatabase db, bool isSysAdmin, CancellationToken ct = default)
    {
        foreach (var s in (await ListAsync(db, ct).ConfigureAwait(false)).Where(s => !s.IsAlive))
            await EndAsync(db, s, false, isSysAdmin, ct).ConfigureAwait(false);
    }

    public async Task DisconnectSelectedAsync(SageDatabase db, List<UserSession> sessions, bool isSysAdmin, CancellationToken ct = default)
    {
        foreach (var s in sessions)
            await EndAsync(db, s, s.ForceClose, isSysAdmin, ct).ConfigureAwait(false);
    }

    public async Task DisconnectAllAsync(SageDatabase db, bool isSysAdmin, CancellationToken ct = default)
    {
        // A session has one row per CB_Type: it is ended once.
        foreach (var s in (await ListAsync(db, ct).ConfigureAwait(false)).DistinctBy(s => s.CbSession))
            await EndAsync(db, s, true, isSysAdmin, ct).ConfigureAwait(false);
    }

    private async Task EndAsync(SageDatabase db, UserSession s, bool force, bool isSysAdmin, CancellationToken ct)
    {
        // Only while the session exists: a session shows one row per CB_Type and may already be ended.
        if (force && isSysAdmin && s.IsAlive)
            await _sql.ExecuteAsync("master",
                "IF EXISTS (SELECT 1 FROM sys.dm_exec_sessions WHERE session_id = @s) BEGIN DECLARE @k nvarchar(40) = N'KILL ' + CAST(@s AS nvarchar(12)); EXEC (@k); END",
                [SqlExecutor.P("@s", s.CbSession)], ct).ConfigureAwait(false);
        await _locks.PurgeSessionLocksAsync(db, s.CbSession, ct).ConfigureAwait(false);
        await _sql.ExecuteAsync(db.Name, $"DELETE FROM [{db.Schema.Replace("]", "]]")}].cbUserSession WHERE cbSession = @s",
            [SqlExecutor.P("@s", s.CbSession)], ct).ConfigureAwait(false);
    }
}
