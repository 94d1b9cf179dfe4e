namespace BOSS.Core.Services;

/// <summary>
/// Link files resolved for one application and one base: the application's own file, and the base's
/// accounting .mae when the application needs it.
/// </summary>
public sealed record SageLinkFiles(string AppFile, string CompanyFile)
{
    /// <summary>
    /// Both paths empty: nothing resolved.
    /// </summary>
    public static readonly SageLinkFiles None = new SageLinkFiles("", "");
}
