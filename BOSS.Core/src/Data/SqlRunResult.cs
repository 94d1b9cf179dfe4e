/*
 * Carries a query's optional result table and its affected-row count.
 */
using System.Data;

namespace BOSS.Core.Data;

public sealed record SqlRunResult(DataTable? Table, int RecordsAffected)
{
    public bool HasTable => Table is not null;
}
