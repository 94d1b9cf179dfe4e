namespace BOSS.Core.Services;

/// <summary>
/// How a Sage parameter's value is edited.
/// </summary>
public enum SageParamKind
{
    /// <summary>
    /// Implicitly numbered from zero; reordering changes any persisted value.
    /// </summary>
    Text,
    FilePath,
    Date,
    Integer,
    Decimal,
    Enum,
    Boolean
}
