/*
 * Immutable records holding counts and error messages from index maintenance runs, plus one record
 * describing a single index's fill factor.
 */
using System.Collections.Generic;

namespace BOSS.Core.Services;

public sealed record ReindexResult(
    int Analyzed,
    int Rebuilt,
    int Reorganized,
    IReadOnlyList<string> Errors);

/// <summary>
/// Names one index by schema, table and index name, alongside its fill factor and page count.
/// </summary>
public sealed record FillFactorTarget(
    string Schema,
    string Table,
    string Index,
    int FillFactor,
    long PageCount);

public sealed record FillFactorResult(
    int Analyzed,
    int Reset,
    IReadOnlyList<string> Errors);
