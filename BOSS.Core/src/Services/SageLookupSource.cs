namespace BOSS.Core.Services;

/// <summary>
/// Which lookup source a value is row-resolved against (a picker reading the real
/// rows instead of a hard-coded domain).
/// </summary>
public enum SageLookupSource
{
    /// <summary>
    /// Zero means no lookup: the value is edited without a row picker.
    /// </summary>
    None,
    /// <summary>
    /// Members are implicitly numbered, so inserting one in the middle renumbers every member after
    /// it.
    /// </summary>
    CategoriesComptablesVente,
    CategoriesComptablesAchat,
    CategoriesComptablesStock,
    SouchesVente,
    SouchesAchat,
    SouchesInterne,
    Devises,
    Articles
}
