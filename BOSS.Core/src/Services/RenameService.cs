/*
 * Renames business keys across a database. A catalog of definitions gives, for each master table,
 * its key column, its length and allowed characters, and a filter on column names that finds every
 * column holding that key. RenameService looks those columns up in the system catalog and loads
 * the old→new pairs into a temporary table on one open connection. Unless fusion is allowed, it
 * drops pairs whose new key already exists in the master table. It then disables triggers and
 * constraint checks on the affected tables, runs one joined UPDATE per column and re-enables them
 * in a finally block. Counts and errors are collected in a RenameResult rather than thrown.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using BOSS.Core.Data;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Services;

/// <summary>Catégorie de renommage.</summary>
public sealed class RenameDefinition
{
    public required string TableName { get; init; }      // F_ARTICLE / F_COMPTET / F_JOURNAUX / F_TAXE / F_COMPTEG
    public required string KeyColumn { get; init; }      // AR_Ref / CT_Num / JO_Num / TA_Code / CG_Num
    public required string Label { get; init; }          // "Article" / "Tiers" / ...
    public required string ArticleLabel { get; init; }   // "L'article" / "Le tiers" ... (message utilisateur)
    /// <summary>
    /// Inserted verbatim into the WHERE clause of DiscoverColumnsAsync, where c is the alias for
    /// sys.columns.
    /// </summary>
    public required string ColumnFilter { get; init; }   // fragment SQL WHERE (noms de colonnes en BD)
    public required int MaxLength { get; init; }         // longueur maximale de la clé
    public required Regex AllowedChars { get; init; }    // regex de validation du caractère

    /// <summary>
    /// The lookup is case-insensitive through the catalog's comparer; an unknown table name throws
    /// KeyNotFoundException from the dictionary indexer.
    /// </summary>
    public static RenameDefinition For(string tableName) => Catalog[tableName];

    /// <summary>
    /// Both patterns are anchored with ^ and $ and quantified with *, so they test a whole string
    /// and accept the empty string; the article set adds _ . / - + % $ to letters and digits.
    /// </summary>
    private static readonly Regex AlphaNum = new("^[a-zA-Z0-9\b]*$", RegexOptions.Compiled);
    private static readonly Regex ArticleChars = new(@"^[a-zA-Z0-9_./\-\+\%\$\b]*$", RegexOptions.Compiled);

    /// <summary>Toutes les catégories supportées (Article, Tiers, Journal, Taxe, Compte général).</summary>
    public static readonly IReadOnlyDictionary<string, RenameDefinition> Catalog =
        new Dictionary<string, RenameDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["F_ARTICLE"] = new()
            {
                TableName = "F_ARTICLE", KeyColumn = "AR_Ref", Label = "Article", ArticleLabel = "L'article", MaxLength = 18, AllowedChars = ArticleChars,
                ColumnFilter = "c.name LIKE '%AR_Ref%' OR c.name='No_RefDet' OR c.name='PR_RefEsc' OR c.name='AR_Substitut'"
            },
            ["F_COMPTET"] = new()
            {
                TableName = "F_COMPTET", KeyColumn = "CT_Num", Label = "Tiers", ArticleLabel = "Le tiers", MaxLength = 17, AllowedChars = AlphaNum,
                ColumnFilter = "c.name LIKE '%CT_Num%' OR c.name LIKE '%DO_Tiers%' OR c.name LIKE '%AG_Interes%' OR c.name='TQ_RefCF' OR c.name='TG_RefCF'"
            },
            ["F_JOURNAUX"] = new()
            {
                TableName = "F_JOURNAUX", KeyColumn = "JO_Num", Label = "Journal", ArticleLabel = "Le journal", MaxLength = 7, AllowedChars = AlphaNum,
                ColumnFilter = "c.name LIKE '%JO_Num%' AND c.name<>'JO_NumPiece' OR c.name LIKE '%CodeJournal%' OR c.name LIKE '%P_Journal%'"
            },
            ["F_TAXE"] = new()
            {
                TableName = "F_TAXE", KeyColumn = "TA_Code", Label = "Code de taxe", ArticleLabel = "Le code de taxe", MaxLength = 5, AllowedChars = AlphaNum,
                ColumnFilter = "c.name LIKE '%CPT_Taxe%' OR c.name LIKE '%CompteTVA%' OR c.name LIKE '%CodeTaxe%' OR c.name LIKE 'TA_Regroup' OR c.name LIKE '%TA_Code%'"
            },
            ["F_COMPTEG"] = new()
            {
                TableName = "F_COMPTEG", KeyColumn = "CG_Num", Label = "Compte général", ArticleLabel = "Le compte général", MaxLength = 13, AllowedChars = AlphaNum,
                ColumnFilter = "c.name LIKE '%CG_Num%' OR c.name IN ('ECH_DernCompte','D_CpteCharge','D_CpteProduit','D_Escompte01D_CompteHTEsc','D_CpteEffetALesc','D_CpteEffetAEsc','D_Escompte01D_AutreCompteEsc','D_Escompte02D_CompteHTEsc','D_Escompte02D_AutreCompteEsc','IM_CptImmo','FA_AEImmo','VP_ImmoAnc','VP_ImmoNouv','VP_AmoAnc','VP_AmoNouv','ACP_ComptaCPT_CompteG','FCP_ComptaCPT_CompteG') OR c.name LIKE 'T_Val%T_Compte' OR c.name LIKE 'IM_Compte%' OR c.name LIKE 'R_Reglage%' OR c.name LIKE '%SCH_CpteTVAEnc' OR c.name LIKE 'FA_Compte%'"
            },
        };
}

/// <summary>Un couple (ancien → nouveau) à substituer.</summary>
public sealed record RenameMapping(string Old, string New);

/// <summary>
/// One column found by discovery; when tables are grouped for trigger toggling, table names are
/// compared case-insensitively.
/// </summary>
public sealed record ColumnRef(string Table, string Column);
/// <summary>
/// CurrentColumn is 1-based and equals TotalColumns for the last column.
/// </summary>
public sealed record RenameProgress(int CurrentColumn, int TotalColumns, string CurrentTarget);

public sealed class RenameResult
{
    /// <summary>
    /// Computed as cleaned pairs minus rejected pairs, not from the rows actually updated.
    /// </summary>
    public int MappingsApplied { get; set; }
    public int MappingsRejected { get; set; }
    public List<string> RejectedKeys { get; } = new();
    /// <summary>
    /// Counts only the column UPDATEs that succeeded; failed updates and failed trigger toggles go
    /// to Errors.
    /// </summary>
    public int ColumnsProcessed { get; set; }
    public long RowsAffected { get; set; }
    public List<string> Errors { get; } = new();
}

/// <summary>
/// Recherche-remplace en masse sur une clé métier (Article/Tiers/Journal/Taxe/Compte général). Les couples
/// (ancien, nouveau) sont chargés dans une table temporaire #map puis appliqués via UPDATE...INNER JOIN
/// sur chaque colonne concernée détectée par le catalogue système (filtre différent par catégorie).
/// </summary>
public sealed class RenameService
{
    private readonly SqlExecutor _sql;

    public RenameService(SqlExecutor sql) => _sql = sql;

    /// <summary>Colonnes à traiter pour une catégorie (filtre du catalogue système).</summary>
    public async Task<IReadOnlyList<ColumnRef>> DiscoverColumnsAsync(SageDatabase db, RenameDefinition def, CancellationToken ct = default)
    {
        // The filter is wrapped in parentheses so that its ORs stay inside the AND with the "cb"
        // exclusion and the schema test; ordering by table and then column fixes the update order.
        string sql = $@"SELECT t.name AS NomTable, c.name AS NomColonne
                        FROM sys.tables t
                        INNER JOIN sys.columns c ON t.object_id=c.object_id
                        INNER JOIN sys.schemas s ON s.schema_id=t.schema_id
                        WHERE ({def.ColumnFilter}) AND c.name NOT LIKE 'cb%' AND s.name=@schema
                        ORDER BY t.name, c.name";
        // The schema is passed as a parameter here, unlike in the other queries, where it is
        // interpolated between brackets.
        var rows = await _sql.QueryAsync(db.Name, sql, new[] { SqlExecutor.P("@schema", db.Schema) }, ct).ConfigureAwait(false);
        return rows.Rows.Cast<DataRow>().Select(r => new ColumnRef((string)r["NomTable"], (string)r["NomColonne"])).ToList();
    }

    /// <summary>Liste les valeurs existantes de la clé.</summary>
    public async Task<IReadOnlyList<string>> ListKeysAsync(SageDatabase db, RenameDefinition def, CancellationToken ct = default)
    {
        string sql = $"SELECT {def.KeyColumn} AS k FROM [{db.Schema}].{def.TableName} ORDER BY {def.KeyColumn}";
        var rows = await _sql.QueryAsync(db.Name, sql, null, ct).ConfigureAwait(false);
        // NULL keys come back as DBNull, whose ToString is empty, so they appear as empty strings.
        return rows.Rows.Cast<DataRow>().Select(r => r["k"]?.ToString() ?? "").ToList();
    }

    /// <param name="allowFusion">Si faux, les couples dont le "nouveau" existe déjà dans la table maître sont rejetés.</param>
    public async Task<RenameResult> RenameAsync(SageDatabase db, RenameDefinition def, IReadOnlyList<RenameMapping> mappings,
        bool allowFusion, IProgress<RenameProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new RenameResult();
        // Pairs with a blank side are dropped and every space character is removed from both
        // sides, so (" AR 001", "AR002") becomes ("AR001", "AR002"); duplicate pairs are kept.
        var cleaned = mappings.Where(m => !string.IsNullOrWhiteSpace(m.Old) && !string.IsNullOrWhiteSpace(m.New))
                              .Select(m => new RenameMapping(m.Old.Replace(" ", ""), m.New.Replace(" ", ""))).ToList();
        // When no pair survives cleaning, no connection is opened and every count stays at zero.
        if (cleaned.Count == 0) return result;

        var columns = await DiscoverColumnsAsync(db, def, ct).ConfigureAwait(false);
        // The distinct tables that own a matched column are the ones whose triggers and
        // constraints are toggled.
        var tables = columns.Select(c => c.Table).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // #map is a session temporary table, visible only on this connection, so every later
        // command must go through cn.
        await using var cn = await _sql.OpenAsync(db.Name, ct).ConfigureAwait(false);

        // DATABASE_DEFAULT gives #map the current database's collation instead of the tempdb
        // default, so the joins against user columns compare under one collation.
        await _sql.ExecuteAsync(cn, "CREATE TABLE #map (ancien varchar(50) COLLATE DATABASE_DEFAULT NOT NULL, nouveau varchar(50) COLLATE DATABASE_DEFAULT NOT NULL);", null, null, ct).ConfigureAwait(false);
        using (var table = new DataTable())
        {
            table.Columns.Add("ancien", typeof(string));
            table.Columns.Add("nouveau", typeof(string));
            foreach (var m in cleaned) table.Rows.Add(m.Old, m.New);
            using var bulk = new SqlBulkCopy(cn) { DestinationTableName = "#map" };
            bulk.ColumnMappings.Add("ancien", "ancien");
            bulk.ColumnMappings.Add("nouveau", "nouveau");
            await bulk.WriteToServerAsync(table, ct).ConfigureAwait(false);
        }
        // The index is built after the bulk load and is not unique, so duplicate old keys stay in
        // the table.
        await _sql.ExecuteAsync(cn, "CREATE CLUSTERED INDEX IX_map ON #map(ancien);", null, null, ct).ConfigureAwait(false);

        if (!allowFusion)
        {
            // DELETE with OUTPUT removes and returns the clashing pairs in one statement; for
            // example, A→B is rejected when B already exists as a key in the master table.
            var deleted = await _sql.QueryAsync(cn, $@"DELETE m OUTPUT deleted.ancien, deleted.nouveau
                   FROM #map m
                   WHERE EXISTS (SELECT 1 FROM [{db.Schema}].[{def.TableName}] p WHERE p.[{def.KeyColumn}] = m.nouveau);", null, null, ct).ConfigureAwait(false);
            foreach (DataRow r in deleted.Rows)
                result.RejectedKeys.Add($"{r["ancien"]} → {r["nouveau"]} : {def.ArticleLabel} de substitution existe déjà");
            result.MappingsRejected = deleted.Rows.Count;
        }
        // For example, 10 cleaned pairs with 3 rejected gives 7 applied; with 0 applied, the
        // method returns before any trigger is touched.
        result.MappingsApplied = cleaned.Count - result.MappingsRejected;
        if (result.MappingsApplied == 0) return result;

        // With triggers and constraint checks off on every affected table, a key can change in one
        // table before the tables that reference it without failing foreign-key checks in between.
        await ToggleTriggersAsync(cn, db.Schema, tables, enable: false, result, ct).ConfigureAwait(false);
        try
        {
            int i = 0;
            foreach (var col in columns)
            {
                ct.ThrowIfCancellationRequested();
                // Progress is reported before the update, so the target names the column being
                // worked on.
                progress?.Report(new RenameProgress(++i, columns.Count, $"{col.Table}.{col.Column}"));
                try
                {
                    // Each column is a separate statement, and a failure is recorded while the
                    // loop moves on to the next column.
                    int affected = await _sql.ExecuteAsync(cn, $@"UPDATE t SET t.[{col.Column}] = m.nouveau
                           FROM [{db.Schema}].[{col.Table}] t
                           INNER JOIN #map m ON t.[{col.Column}] = m.ancien;", null, null, ct).ConfigureAwait(false);
                    result.RowsAffected += affected;
                    result.ColumnsProcessed++;
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"{col.Table}.{col.Column} : {ex.Message}");
                }
            }
        }
        finally
        {
            // Re-enabling runs even on cancellation or error, without the caller's token, so the
            // tables are never left without triggers and constraint checks.
            await ToggleTriggersAsync(cn, db.Schema, tables, enable: true, result, CancellationToken.None).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Each table's trigger and constraint ALTERs share one try, so a failed trigger ALTER skips
    /// that table's constraint ALTER; errors are recorded rather than thrown, so re-enabling always
    /// runs over every table.
    /// </summary>
    private async Task ToggleTriggersAsync(SqlConnection cn, string schema, string[] tables, bool enable, RenameResult result, CancellationToken ct)
    {
        // Disabling pairs DISABLE TRIGGER with NOCHECK CONSTRAINT, and enabling pairs ENABLE
        // TRIGGER with CHECK CONSTRAINT.
        string trig = enable ? "ENABLE" : "DISABLE", cons = enable ? "CHECK" : "NOCHECK";
        foreach (var t in tables)
        {
            try
            {
                await _sql.ExecuteAsync(cn, $"ALTER TABLE [{schema}].[{t}] {trig} TRIGGER ALL;", null, null, ct).ConfigureAwait(false);
                await _sql.ExecuteAsync(cn, $"ALTER TABLE [{schema}].[{t}] {cons} CONSTRAINT ALL;", null, null, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                result.Errors.Add($"{(enable ? "Réactivation" : "Désactivation")} déclencheurs {t} : {ex.Message}");
            }
        }
    }
}
