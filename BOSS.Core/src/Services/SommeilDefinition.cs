namespace BOSS.Core.Services;

/// <summary>An F_ table that carries an <c>*_Sommeil</c> dormant/inactive flag, with its key column and label.</summary>
public sealed class SommeilDefinition
{
    /// <summary>ARTICLE, TIERS (F_COMPTET), compte général (F_COMPTEG), Journaux (F_JOURNAUX) — the tables
    /// carrying a sommeil flag.</summary>
    public static readonly IReadOnlyDictionary<string, SommeilDefinition> Catalog =
        new Dictionary<string, SommeilDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["F_ARTICLE"] = new() { TableName = "F_ARTICLE", KeyColumn = "AR_Ref",   SommeilColumn = "AR_Sommeil", Label = "Article" },
            ["F_COMPTET"] = new() { TableName = "F_COMPTET", KeyColumn = "CT_Num",   SommeilColumn = "CT_Sommeil", Label = "Tiers" },
            ["F_COMPTEG"] = new() { TableName = "F_COMPTEG", KeyColumn = "CG_Num",   SommeilColumn = "CG_Sommeil", Label = "Compte général" },
            ["F_JOURNAUX"]= new() { TableName = "F_JOURNAUX",KeyColumn = "JO_Num",   SommeilColumn = "JO_Sommeil", Label = "Journal" },
        };

    /// <summary>
    /// Lookup ignores case, and an unknown table name throws KeyNotFoundException.
    /// </summary>
    public static SommeilDefinition For(string tableName) => Catalog[tableName];

    public required string TableName { get; init; }
    public required string KeyColumn { get; init; }
    public required string SommeilColumn { get; init; }
    /// <summary>French label of the item ("Article", "Tiers", "Compte général", "Journal").</summary>
    public required string Label { get; init; }
}
