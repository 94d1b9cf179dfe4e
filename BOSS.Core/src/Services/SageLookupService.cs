/*
 * Reads lists of non-blank text values from a Sage company database so an import can offer
 * choices, and reads one yes/no company setting. GetAsync maps each lookup source to a helper that
 * builds a SELECT against db.Schema and runs it through the shared SqlExecutor, passing db.Name.
 * Category, souche and currency lists go through ReadColumnAsync, which trims values, drops empty
 * ones and turns any failure into an empty list. Articles are queried directly with an optional
 * prefix filter and a row cap, and their query errors reach the caller.
 */
using System.Data;
using BOSS.Core.Data;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Services;

/// <summary>
/// Resolution des listes (enumerations) d'un import : chaque enumeration est lue
/// par une requete SQL (P_CatCompta, P_Souche*, P_Devise) ou par une requete sur
/// un champ de table Sage (F_ARTICLE.AR_Ref).
/// </summary>
public sealed class SageLookupService
{
    private readonly SqlExecutor _sql;

    /// <summary>
    /// Row cap applied through TOP to the article query only; the other lists are returned in full.
    /// </summary>
    public const int MaxItems = 200;

    public SageLookupService(SqlExecutor sql) => _sql = sql;

    /// <summary>Valeurs connues d'une liste. F_ARTICLE : filtre LIKE prefixe,
    /// borne a <see cref="MaxItems"/>. Les autres listes sont lues en entier.</summary>
    public async Task<IReadOnlyList<string>> GetAsync(SageDatabase db,
        SageLookupSource source, string? filter = null, CancellationToken ct = default)
        => source switch
        {
            SageLookupSource.CategoriesComptablesVente =>
                await CategoriesAsync(db, "CA_ComptaVen", ct),
            SageLookupSource.CategoriesComptablesAchat =>
                await CategoriesAsync(db, "CA_ComptaAch", ct),
            SageLookupSource.CategoriesComptablesStock =>
                await CategoriesAsync(db, "CA_ComptaSto", ct),
            SageLookupSource.SouchesVente =>
                await SouchesAsync(db, "P_SOUCHEVENTE", ct),
            SageLookupSource.SouchesAchat =>
                await SouchesAsync(db, "P_SOUCHEACHAT", ct),
            SageLookupSource.SouchesInterne =>
                await SouchesAsync(db, "P_SOUCHEINTERNE", ct),
            SageLookupSource.Devises =>
                await SimpleAsync(db, "P_DEVISE", "D_Intitule", ct),
            SageLookupSource.Articles =>
                await ArticlesAsync(db, filter, ct),
            _ => Array.Empty<string>(),
        };

    /// <summary>Option societe activee (ex. P_ParametreCial.P_ReportPrixRev).</summary>
    public async Task<bool> IsCompanyOptionEnabledAsync(SageDatabase db,
        SageCompanyOption option, CancellationToken ct = default)
    {
        // Maps an option to its (table, column) pair; an unmapped option yields null, so the
        // method returns false without querying.
        var refInfo = option switch
        {
            SageCompanyOption.ReportPrixRevient => ("P_PARAMETRECIAL", "P_ReportPrixRev"),
            _ => ((string, string)?)null,
        };
        if (refInfo == null) return false;
        try
        {
            var v = await _sql.ScalarAsync(db.Name,
                $"SELECT TOP 1 {refInfo.Value.Item2} FROM [{db.Schema}].{refInfo.Value.Item1}",
                ct: ct).ConfigureAwait(false);
            // Only the first row is read; no row, NULL or zero gives false, and any non-zero
            // number gives true. Query or conversion errors land in the catch and also give false.
            return v != null && v != DBNull.Value && Convert.ToInt32(v) != 0;
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------
    // SQL : intitules des 50 champs CA_ComptaVen01..50 / Ach / Sto
    // ------------------------------------------------------------------
    private async Task<IReadOnlyList<string>> CategoriesAsync(SageDatabase db,
        string prefix, CancellationToken ct)
    {
        // Builds fifty names with two-digit suffixes, e.g. prefix CA_ComptaVen gives
        // CA_ComptaVen01 through CA_ComptaVen50.
        string cols = string.Join(",", Enumerable.Range(1, 50).Select(i => $"{prefix}{i:00}"));
        // UNPIVOT turns each of the fifty columns into its own row and skips NULLs, and the WHERE
        // drops blank titles, so unused slots never appear.
        string sql =
            $"SELECT val FROM (SELECT {cols} FROM [{db.Schema}].P_CATCOMPTA) p " +
            $"UNPIVOT (val FOR col IN ({cols})) u WHERE LTRIM(RTRIM(val)) <> ''";
        return await ReadColumnAsync(db, sql, ct);
    }

    private async Task<IReadOnlyList<string>> SouchesAsync(SageDatabase db,
        string table, CancellationToken ct)
    {
        // Keeps only souches with a non-zero S_Valide and a non-blank title, returned in cbMarq
        // order.
        string sql = $"SELECT S_Intitule FROM [{db.Schema}].{table} " +
                     "WHERE S_Valide <> 0 AND LTRIM(RTRIM(S_Intitule)) <> '' ORDER BY cbMarq";
        return await ReadColumnAsync(db, sql, ct);
    }

    private async Task<IReadOnlyList<string>> SimpleAsync(SageDatabase db,
        string table, string column, CancellationToken ct)
    {
        string sql = $"SELECT {column} FROM [{db.Schema}].{table} " +
                     $"WHERE LTRIM(RTRIM({column})) <> '' ORDER BY cbMarq";
        return await ReadColumnAsync(db, sql, ct);
    }

    private async Task<IReadOnlyList<string>> ArticlesAsync(SageDatabase db,
        string? filter, CancellationToken ct)
    {
        // A null or whitespace-only filter counts as none, giving the first 200 references in
        // AR_Ref order.
        bool hasFilter = !string.IsNullOrWhiteSpace(filter);
        string sql = $"SELECT TOP {MaxItems} AR_Ref FROM [{db.Schema}].F_ARTICLE " +
                     (hasFilter ? "WHERE AR_Ref LIKE @f + '%' " : "") + "ORDER BY AR_Ref";
        // The filter is trimmed and passed as @f, so "AB " matches references starting with "AB".
        var ps = hasFilter
            ? new[] { SqlExecutor.P("@f", filter!.Trim()) }
            : null;
        var dt = await _sql.QueryAsync(db.Name, sql, ps, ct).ConfigureAwait(false);
        // Uses the same trim-and-drop-empty rule as ReadColumnAsync, but without its catch.
        return dt.Rows.Cast<DataRow>()
            .Select(r => r[0]?.ToString()?.Trim() ?? "")
            .Where(s => s.Length > 0)
            .ToList();
    }

    private async Task<IReadOnlyList<string>> ReadColumnAsync(
        SageDatabase db, string sql, CancellationToken ct)
    {
        try
        {
            var dt = await _sql.QueryAsync(db.Name, sql, ct: ct).ConfigureAwait(false);
            return dt.Rows.Cast<DataRow>()
                .Select(r => r[0]?.ToString()?.Trim() ?? "")
                .Where(s => s.Length > 0)
                .ToList();
        }
        catch
        {
            // Any error becomes an empty list, so callers cannot tell a failed query from a list
            // with no values.
            return Array.Empty<string>();
        }
    }
}
