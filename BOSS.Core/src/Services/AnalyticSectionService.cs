using System.Data;
using BOSS.Core.Data;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Services;

/// Section (code analytique) rename mapping.
/// <param name="Old">Current section code (F_COMPTEA.CA_Num).</param>
/// <param name="New">New section code to set.</param>
public sealed record AnalyticRenameMapping(string Old, string New);

/// Rows impacted in an analytic table by a section rename.
/// When PlanAware is false, the table carries only the section code (no plan column).
public sealed record AnalyticTableImpact(string Table, bool PlanAware, long Rows);

/// Result of a (possibly dry-run) section rename.
public sealed class AnalyticRenameResult
{
    /// True when measured by dry-run (no modification).
    public bool DryRun { get; init; }

    /// Aggregate by table.
    public List<AnalyticTableImpact> Impacts { get; } = new();
    /// <summary>
    /// Sums rows across all tables; in a dry run these are counts that the update would touch, not
    /// changes made.
    /// </summary>
    public long TotalRows => Impacts.Sum(i => i.Rows);

    /// Codes rejected by fusion guard (target section already exists)
    /// when fusion authorization is not active.
    public List<string> Rejected { get; } = new();

    /// Tables carrying CA_Num that were not processed (code-only tables not mapped).
    public List<string> Skipped { get; } = new();

    /// Failures per table (simulation, update or trigger/constraint toggling).
    public List<string> Errors { get; } = new();
}

/// Service for managing analytical sections (F_COMPTEA table).
/// A section represents an axis article (project, sales rep...).
public sealed class AnalyticSectionService
{
    private readonly SqlExecutor _sql;
    public AnalyticSectionService(SqlExecutor sql) => _sql = sql;

    /// List analytic plans (P_ANALYTIQUE).
    public async Task<List<AnalyticPlan>> ListPlansAsync(SageDatabase db, CancellationToken ct = default)
    {
        var list = new List<AnalyticPlan>();
        // Plans with a label, or without a label but already holding sections.
        var dt = await _sql.QueryAsync(db.Name, $@"SELECT p.cbMarq AS num, LTRIM(RTRIM(p.A_Intitule)) AS name
               FROM [{db.Schema}].P_ANALYTIQUE p
               WHERE LTRIM(RTRIM(p.A_Intitule)) <> ''
                  OR EXISTS (SELECT 1 FROM [{db.Schema}].F_COMPTEA a WHERE a.N_Analytique = p.cbMarq)
               ORDER BY p.cbMarq", null, ct);
        foreach (DataRow r in dt.Rows)
            list.Add(new AnalyticPlan(Convert.ToInt32(r["num"]), r["name"]?.ToString() ?? ""));
        return list;
    }

    /// List sections (articles) of a plan.
    public async Task<List<AnalyticSection>> ListSectionsAsync(SageDatabase db, int plan,
        CancellationToken ct = default)
    {
        var list = new List<AnalyticSection>();
        var dt = await _sql.QueryAsync(db.Name, $@"SELECT CA_Num AS code, CA_Intitule AS label, CA_Sommeil AS som
               FROM [{db.Schema}].F_COMPTEA WHERE N_Analytique = @p ORDER BY CA_Num",
            new[] { SqlExecutor.P("@p", plan) }, ct);
        foreach (DataRow r in dt.Rows)
            list.Add(new AnalyticSection(plan, r["code"]?.ToString() ?? "",
                r["label"]?.ToString() ?? "", Convert.ToInt32(r["som"]) != 0));
        return list;
    }

    /// Set or remove sleep mode of sections.
    public async Task<int> SetSommeilAsync(SageDatabase db, int plan, IReadOnlyList<string> codes, bool sommeil,
        CancellationToken ct = default)
    {
        // Empty input returns 0 without opening a connection.
        if (codes.Count == 0) return 0;
        // One connection for the whole loop.
        await using var cn = await _sql.OpenAsync(db.Name, ct);
        int total = 0;
        foreach (string c in codes)
            total += await _sql.ExecuteAsync(cn, $@"UPDATE [{db.Schema}].F_COMPTEA SET CA_Sommeil = @v
              WHERE N_Analytique = @p AND CA_Num = @c", new[] {
                SqlExecutor.P("@v", sommeil ? 1 : 0), SqlExecutor.P("@p", plan), SqlExecutor.P("@c", c.Trim()) }, null, ct);
        // Total counts matched rows; codes not found in the plan add 0 rather than failing.
        return total;
    }

    /// <summary>
    /// Rename sections: per-table update with fusion guard
    /// (target code must not already exist in the plan, unless
    /// explicitly authorized), per-table impact reporting and dry-run mode.
    /// <para>
    /// Scope: tables of the schema carrying a CA_Num column (P_ANALYTIQUE excluded).
    /// Triggers and constraints of the target tables are disabled during the update
    /// and re-enabled afterwards.
    /// </para>
    /// <para>
    /// Plan-aware rule: a table carrying N_Analytique is updated only for the
    /// selected plan. If the column is absent, this is a "code only" table which
    /// belongs to exactly one plan (document or fixed-asset analytic plan): it is
    /// updated only when that plan matches the selected plan, otherwise skipped.
    /// </para>
    /// </summary>
    public async Task<AnalyticRenameResult> RenameSectionsAsync(SageDatabase db, int plan,
        IReadOnlyList<AnalyticRenameMapping> mappings, bool allowFusion, bool dryRun,
        CancellationToken ct = default)
    {
        var result = new AnalyticRenameResult { DryRun = dryRun };
        // Blank Old or New entries are dropped and both sides trimmed, so " A1 " → "B2" updates
        // rows stored as "A1".
        var cleaned = mappings.Where(m => !string.IsNullOrWhiteSpace(m.Old)
            && !string.IsNullOrWhiteSpace(m.New)).Select(m => new AnalyticRenameMapping(m.Old.Trim(), m.New.Trim())).ToList();
        if (cleaned.Count == 0) return result;

        await using var cn = await _sql.OpenAsync(db.Name, ct);

        // Tables bearing the CA_Num column (catalog lookup), flagged when they also carry N_Analytique.
        var cols = await _sql.QueryAsync(cn,
            @"SELECT t.name AS tbl, MAX(CASE WHEN c.name='N_Analytique' THEN 1 ELSE 0 END) AS planaware
              FROM sys.tables t
              JOIN sys.columns c ON c.object_id = t.object_id
              JOIN sys.schemas s ON s.schema_id = t.schema_id
              WHERE c.name IN ('CA_Num','N_Analytique') AND s.name = @s
              GROUP BY t.name HAVING MAX(CASE WHEN c.name='CA_Num' THEN 1 ELSE 0 END) = 1",
            new[] { SqlExecutor.P("@s", db.Schema) }, ct: ct);

        // Plans used by the code-only tables of documents and fixed assets.
        int docPlan = await ReadPlanParamAsync(cn, db.Schema, "P_PARAMETRECIAL", "P_ChpAnalDoc", ct);
        int immoPlan = await ReadPlanParamAsync(cn, db.Schema, "P_PARAMETREIMMO", "P_ChpAnalImmo", ct);

        var targets = new List<(string table, bool planAware)>();
        foreach (DataRow row in cols.Rows)
        {
            string tbl = (string)row["tbl"];
            bool planAware = Convert.ToInt32(row["planaware"]) == 1;
            // P_ANALYTIQUE is excluded even though it matches the catalog query.
            if (tbl.Equals("P_ANALYTIQUE", StringComparison.OrdinalIgnoreCase)) continue;
            if (planAware) { targets.Add((tbl, true)); continue; }
            if (CialDocInline.Contains(tbl, StringComparer.OrdinalIgnoreCase))
            {
                // A code-only document table is renamed only when P_ChpAnalDoc names the selected
                // plan; otherwise it is silently left out, not added to Skipped.
                if (plan == docPlan) targets.Add((tbl, false));
            }
            else if (ImmoInline.Contains(tbl, StringComparer.OrdinalIgnoreCase))
            {
                // Same rule for fixed-asset tables with P_ChpAnalImmo.
                if (plan == immoPlan) targets.Add((tbl, false));
            }
            else result.Skipped.Add(tbl + " (table « code seul » non cartographiée)");
        }

        // Mapping temporaire (le cn est partagé: objet #amap de session).
        await _sql.ExecuteAsync(cn,
            "CREATE TABLE #amap (ancien varchar(50) COLLATE DATABASE_DEFAULT NOT NULL PRIMARY KEY, " +
            "nouveau varchar(50) COLLATE DATABASE_DEFAULT NOT NULL);", ct: ct);
        using (var tbl = new DataTable())
        {
            tbl.Columns.Add("ancien", typeof(string)); tbl.Columns.Add("nouveau", typeof(string));
            foreach (var m in cleaned) tbl.Rows.Add(m.Old, m.New);
            using var bulk = new SqlBulkCopy(cn) { DestinationTableName = "#amap" };
            bulk.ColumnMappings.Add("ancien", "ancien");
            bulk.ColumnMappings.Add("nouveau", "nouveau");
            await bulk.WriteToServerAsync(tbl, ct);
        }

        // Fusion guard: refuse codes already existing in target section
        // (unless explicitly authorized).
        if (!allowFusion)
        {
            // With fusion off, mappings whose new code already exists in the plan are deleted from
            // #amap and reported as Rejected, so no later table sees them; every other mapping
            // still proceeds.
            var rejected = await _sql.QueryAsync(cn, $@"DELETE m OUTPUT deleted.ancien, deleted.nouveau FROM #amap m
                   WHERE EXISTS (SELECT 1 FROM [{db.Schema}].F_COMPTEA a WHERE a.N_Analytique=@p AND a.CA_Num = m.nouveau);",
                new[] { SqlExecutor.P("@p", plan) }, ct: ct);
            foreach (DataRow r in rejected.Rows)
                result.Rejected.Add($"{r["ancien"]} → {r["nouveau"]} : la section existe déjà dans ce plan");
        }

        long mapCount = Convert.ToInt64(await _sql.ScalarAsync(cn, "SELECT COUNT(*) FROM #amap", null, ct: ct));
        // Nothing left to apply, either from the input or after fusion rejections; returning here
        // also skips disabling triggers.
        if (mapCount == 0) return result;

        var tableNames = targets.Select(t => t.table).ToArray();
        // Triggers and constraints are switched off only for a real update; a dry run only counts
        // rows and leaves the schema untouched.
        if (!dryRun) await ToggleTriggersAsync(cn, db.Schema, tableNames, enable: false, result, ct);
        try
        {
            foreach (var (table, planAware) in targets)
            {
                ct.ThrowIfCancellationRequested();
                // Code-only tables get no plan filter: they were kept only when their single plan
                // equals the selected plan, so every matching CA_Num in them belongs to it.
                string planFilter = planAware ? "WHERE t.N_Analytique = @p" : "";
                try
                {
                    long rows;
                    if (dryRun)
                    {
                        object? count = await _sql.ScalarAsync(cn, $@"SELECT COUNT(*) FROM [{db.Schema}].[{table}] t INNER JOIN #amap m ON t.CA_Num = m.ancien {planFilter}",
                            new[] { SqlExecutor.P("@p", plan) }, ct: ct);
                        // COUNT(*) always returns one row; the null check only covers a missing
                        // scalar.
                        rows = count == null ? 0 : Convert.ToInt64(count);
                    }
                    else
                    {
                        rows = await _sql.ExecuteAsync(cn, $@"UPDATE t SET t.CA_Num = m.nouveau FROM [{db.Schema}].[{table}] t INNER JOIN #amap m ON t.CA_Num = m.ancien {planFilter}",
                            new[] { SqlExecutor.P("@p", plan) }, ct: ct);
                    }
                    result.Impacts.Add(new AnalyticTableImpact(table, planAware, rows));
                }
                catch (Exception ex)
                {
                    // One table failing does not stop the loop, so a real run can leave some
                    // tables renamed and others not; callers must inspect Errors.
                    result.Errors.Add(table + " : " + ex.Message); // erreur sur cette table, les autres tables continuent
                }
            }
        }
        finally
        {
            // Re-enabling runs in finally with CancellationToken.None so a cancelled or failing
            // rename still tries to restore triggers and constraints; failures here land in
            // Errors, not in an exception.
            if (!dryRun) await ToggleTriggersAsync(cn, db.Schema, tableNames, enable: true, result, CancellationToken.None);
        }
        return result;
    }

    /// Reads a plan parameter (-1 if absent or unreadable).
    private async Task<int> ReadPlanParamAsync(SqlConnection cn, string schema, string table, string column, CancellationToken ct)
    {
        try
        {
            object? v = await _sql.ScalarAsync(cn, $"SELECT TOP 1 [{column}] FROM [{schema}].[{table}]", null, ct: ct);
            // -1 never equals a real plan number from cbMarq, so an absent parameter means its
            // code-only tables are never targeted.
            return v == null ? -1 : Convert.ToInt32(v);
        }
        catch { return -1; }
    }

    /// Réactive ou désactive les déclencheurs et contraintes des tables visées.
    private async Task ToggleTriggersAsync(SqlConnection cn, string schema, string[] tables, bool enable,
        AnalyticRenameResult result, CancellationToken ct)
    {
        foreach (string t in tables)
        {
            try
            {
                string trig = enable ? "ENABLE" : "DISABLE";
                string cons = enable ? "CHECK" : "NOCHECK";
                // ENABLE/DISABLE TRIGGER ALL and CHECK/NOCHECK CONSTRAINT ALL act on the whole
                // table, not only the renamed rows. CHECK CONSTRAINT ALL re-enables constraints
                // without re-validating existing rows.
                await _sql.ExecuteAsync(cn, $"ALTER TABLE [{schema}].[{t}] {trig} TRIGGER ALL;", ct: ct);
                await _sql.ExecuteAsync(cn, $"ALTER TABLE [{schema}].[{t}] {cons} CONSTRAINT ALL;", ct: ct);
            }
            catch (Exception ex) { result.Errors.Add($"{(enable ? "Réactivation" : "Désactivation")} déclencheurs {t} : {ex.Message}"); }
        }
    }

    // Code-only tables (documents / fixed assets): each is bound to ONE plan.
    static readonly string[] CialDocInline = { "F_DOCENTETE", "F_DOCLIGNE", "F_ABOENTETE", "F_ABOLIGNE", "F_PROJETFABRICATION" };
    static readonly string[] ImmoInline = { "F_IMMOBILISATION", "F_FAMILLEIMMO" };
}
