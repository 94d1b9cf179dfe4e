/*
 * Records describing one index's fragmentation and size, and the progress of a run over several
 * indexes.
 */
using Microsoft.Data.SqlClient;
using BOSS.Core.Data;
using BOSS.Core.Models;

namespace BOSS.Core.Services;

public sealed record IndexTarget(string Schema, string Table, string Index,
    double Fragmentation, long PageCount, bool NeedsRebuild);

public sealed record IndexProgress(int Done, int Total, string Current)
{
    /// <summary>
    /// Rounds to the nearest whole percent: Done 1 of Total 3 gives 33. A Total of 0 gives 0
    /// instead of dividing by zero.
    /// </summary>
    public int Percent => Total > 0 ? (int)Math.Round(Done * 100.0 / Total) : 0;
}
