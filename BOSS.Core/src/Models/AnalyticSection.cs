/*
 * Analytic section record: plan number, code, label and a Sommeil flag.
 */
namespace BOSS.Core.Models;

public sealed record AnalyticSection(int Plan, string Code, string Label, bool Sommeil);
