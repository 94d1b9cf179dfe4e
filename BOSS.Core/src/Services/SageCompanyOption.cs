namespace BOSS.Core.Services;

/// <summary>
/// Behavioural option that depends on the Sage company.
/// </summary>
public enum SageCompanyOption
{
    /// <summary>
    /// Zero means the company needs no special behaviour.
    /// </summary>
    None = 0,
    ReportPrixRevient = 1
}
