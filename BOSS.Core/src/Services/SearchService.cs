using System.Data;
using BOSS.Core.Data;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Services;

public sealed record SearchHit(string Table, string Column, string Type, string Value);

/// <summary>Search tool: scans the text, date and decimal columns of a schema for a value; integer columns too when the
/// value is an integer, and bit columns when it is 0 or 1.</summary>
public sealed class SearchService
{
    private readonly SqlExecutor _sql;
    public SearchService(SqlExecutor sql) => _sql = sql;

    public async Task<List<SearchHit>> SearchAsync(SageDatabase db, string text, CancellationToken ct = default)
    {
        var results = new List<SearchHit>();
        if (string.IsNullOrEmpty(text)) return results;

        // Text, date and approximate numeric types are always searched; SQL Server converts the
        // parameter per column, and a column where that conversion fails only throws inside the
        // per-column catch.
        var types = new List<string> { "varchar", "nvarchar", "char", "nchar", "date", "datetime", "smalldatetime", "datetime2", "decimal", "numeric", "float", "real", "money" };
        if (int.TryParse(text, out _))
        {
            types.AddRange(new[] { "int", "bigint", "smallint" });
            // Bit is added only for "0" or "1", so a search for "5" skips bit columns.
            if (text is "0" or "1") types.Add("bit");
        }
        // Type names are fixed literals from this method, never user input, so inlining them in
        // the IN list is kept apart from the parameterised schema.
        var typeList = string.Join(",", types.Select(t => $"'{t}'"));

        var columns = await _sql.QueryAsync(db.Name,
            $"""
             SELECT t.name AS tbl, c.name AS col, ty.name AS typ
               FROM sys.tables t
               JOIN sys.columns c ON t.object_id = c.object_id
               JOIN sys.schemas s ON s.schema_id = t.schema_id
               JOIN sys.types ty ON c.user_type_id = ty.user_type_id
               WHERE s.name = @s AND ty.name IN ({typeList})
               ORDER BY t.name, c.name
             """,
            new[] { SqlExecutor.P("@s", db.Schema) }, ct).ConfigureAwait(false);

        // A '%' anywhere in the value switches every column to LIKE, so "50%" becomes a pattern
        // rather than an exact match.
        var op = text.Contains('%') ? "LIKE" : "=";
        // One connection is reused for every per-column query instead of opening one per column.
        await using var conn = await _sql.OpenAsync(db.Name, ct).ConfigureAwait(false);
        foreach (DataRow row in columns.Rows)
        {
            ct.ThrowIfCancellationRequested();
            var tbl = (string)row["tbl"]; var col = (string)row["col"]; var typ = (string)row["typ"];
            try
            {
                var hits = await _sql.QueryAsync(conn,
                    $"SELECT DISTINCT {Quote(col)} AS v FROM {Quote(db.Schema)}.{Quote(tbl)} WHERE {Quote(col)} {op} @t",
                    new[] { SqlExecutor.P("@t", text) }, ct: ct).ConfigureAwait(false);
                foreach (DataRow h in hits.Rows)
                    results.Add(new SearchHit(tbl, col, typ, h["v"]?.ToString() ?? ""));
            }
            catch { /* column may not be compatible (e.g. comparing number against nvarchar) — skip */ }
        }
        return results;
    }

    /// <summary>
    /// Doubling ']' keeps a name such as "a]b" inside one bracketed identifier: "[a]]b]".
    /// </summary>
    private static string Quote(string name) => "[" + (name ?? "").Replace("]", "]]") + "]";
}
