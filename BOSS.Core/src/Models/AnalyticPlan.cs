/*
 * Numbered analytic plan, displayed as number, dash and name.
 */
namespace BOSS.Core.Models;

public sealed record AnalyticPlan(int Number, string Name)
{
    public override string ToString() => $"{Number} — {Name}";
}
