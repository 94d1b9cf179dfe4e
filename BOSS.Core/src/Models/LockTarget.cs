namespace BOSS.Core.Models;

/// <summary>
/// Une cible de recherche proposée par l'écran Gestion des locks : table interrogée, colonne d'égalité exacte,
/// expression d'affichage sélectionnée à côté du <c>Marq</c>, et tri de la liste des candidats.
/// </summary>
public sealed record LockTarget(string Label, string Table, string SearchColumn, string DisplayExpression, string OrderBy)
{
    /// <summary>
    /// Cibles proposées : la recherche reste une correspondance exacte (pas de <c>LIKE</c>) par colonne clé.
    /// </summary>
    public static readonly IReadOnlyList<LockTarget> All =
    [
        new("Article", "F_ARTICLE", "AR_Ref", "AR_Ref", "AR_Ref"),
        new(
            "Document",
            "F_DOCENTETE",
            "DO_Piece",
            "DO_Piece + ' du ' + CONVERT(varchar(10), DO_Date, 103) + ' (dom. ' + CAST(DO_Domaine AS varchar(6)) + ', type ' + CAST(DO_Type AS varchar(6)) + ')'",
            "DO_Date DESC"
        ),
        new("Tiers", "F_COMPTET", "CT_Num", "CT_Num", "CT_Num"),
        new("Compte général", "F_COMPTEG", "CG_Num", "CG_Num", "CG_Num"),
        new("Journal (fiche)", "F_JOURNAUX", "JO_Num", "JO_Num", "JO_Num"),
        // La liste plate F_JMOUV est listée par JO_Num avec la période dans le libellé.
        new(
            "Journal sur période",
            "F_JMOUV",
            "JO_Num",
            "JO_Num + ' ' + RIGHT('0' + CAST(MONTH(JM_Date) AS varchar(2)), 2) + '/' + CAST(YEAR(JM_Date) AS varchar(4))",
            "JM_Date DESC"
        ),
        new("Taxe", "F_TAXE", "TA_Code", "TA_Code", "TA_Code"),
        new("Famille article", "F_FAMILLE", "FA_CodeFamille", "FA_CodeFamille", "FA_CodeFamille"),
        new("Dépôt", "F_DEPOT", "DE_Intitule", "DE_Intitule", "DE_Intitule")
    ];

    /// <summary>
    /// The label is what a selector shows.
    /// </summary>
    public override string ToString() => Label;
}
