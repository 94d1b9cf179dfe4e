using System.Data;
using BOSS.Core.Data;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Services;

/// <summary>
/// Traitements de masse sur les tables Sage 100 : mise en sommeil, modèles de règlement, clôture
/// et déclôture des écritures, réaffectation de comptes. Chaque traitement s'exécute dans une
/// transaction et rend le nombre de lignes modifiées.
/// </summary>
public sealed class TreatmentService
{
    private readonly SqlExecutor _sql;

    public TreatmentService(SqlExecutor sql) => _sql = sql;

    private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>Charge les codes dans la table temporaire #k de la connexion, pour un traitement ensembliste.</summary>
    private async Task FillKeysAsync(SqlConnection cn, SqlTransaction tx, IEnumerable<string> keys, CancellationToken ct)
    {
        await _sql.ExecuteAsync(cn, "CREATE TABLE #k (k nvarchar(100) COLLATE DATABASE_DEFAULT PRIMARY KEY)", null, tx, ct).ConfigureAwait(false);
        var table = new DataTable();
        table.Columns.Add("k", typeof(string));
        foreach (var k in keys.Select(k => k.Trim()).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            table.Rows.Add(k);
        using var bulk = new SqlBulkCopy(cn, SqlBulkCopyOptions.Default, tx) { DestinationTableName = "#k" };
        await bulk.WriteToServerAsync(table, ct).ConfigureAwait(false);
    }

    /// <summary>Exécute <paramref name="work"/> dans une transaction sur la base ; validée s'il aboutit.</summary>
    private async Task<int> InTransactionAsync(SageDatabase db, Func<SqlConnection, SqlTransaction, Task<int>> work, CancellationToken ct)
    {
        await using var cn = await _sql.OpenAsync(db.Name, ct).ConfigureAwait(false);
        await using var tx = (SqlTransaction)await cn.BeginTransactionAsync(ct).ConfigureAwait(false);
        int n = await work(cn, tx).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return n;
    }

    /// <summary>Met en sommeil (ou réveille) toute la liste en une seule mise à jour.</summary>
    public Task<int> SetSommeilAsync(SageDatabase db, SommeilDefinition def, List<string> keys, bool sommeil,
        CancellationToken ct = default) =>
        InTransactionAsync(db, async (cn, tx) =>
        {
            await FillKeysAsync(cn, tx, keys, ct).ConfigureAwait(false);
            return await _sql.ExecuteAsync(cn,
                $"UPDATE {Bracket(db.Schema)}.{def.TableName} SET {def.SommeilColumn} = @v WHERE {def.KeyColumn} IN (SELECT k FROM #k)",
                [SqlExecutor.P("@v", sommeil ? 1 : 0)], tx, ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Pour chaque couple (tiers, intitulé du modèle) : conditions de règlement du tiers supprimées
    /// puis remplacées par les lignes du modèle, et tiers rattaché au modèle. Rend le nombre de
    /// conditions insérées.
    /// </summary>
    public Task<int> ApplyPaymentModelsAsync(SageDatabase db, List<(string Tiers, string Modele)> pairs,
        CancellationToken ct = default) =>
        InTransactionAsync(db, async (cn, tx) =>
        {
            string s = Bracket(db.Schema);
            int inserted = 0;
            foreach (var (tiers, modele) in pairs)
            {
                var mrNo = await _sql.ScalarAsync(cn, $"SELECT TOP 1 MR_No FROM {s}.F_MODELER WHERE MR_Intitule = @mr",
                    [SqlExecutor.P("@mr", modele)], tx, ct).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Modèle de règlement « {modele} » introuvable.");
                var ps = new[] { SqlExecutor.P("@ct", tiers), SqlExecutor.P("@no", mrNo) };
                if (await _sql.ExecuteAsync(cn, $"UPDATE {s}.F_COMPTET SET MR_No = @no WHERE CT_Num = @ct", ps, tx, ct).ConfigureAwait(false) == 0)
                    throw new InvalidOperationException($"Tiers « {tiers} » introuvable.");
                await _sql.ExecuteAsync(cn, $"DELETE FROM {s}.F_REGLEMENTT WHERE CT_Num = @ct",
                    [SqlExecutor.P("@ct", tiers)], tx, ct).ConfigureAwait(false);
                inserted += await _sql.ExecuteAsync(cn,
                    $@"INSERT INTO {s}.F_REGLEMENTT (CT_Num, N_Reglement, RT_Condition, RT_NbJour,
                           RT_JourTb01, RT_JourTb02, RT_JourTb03, RT_JourTb04, RT_JourTb05, RT_JourTb06, RT_TRepart, RT_VRepart)
                       SELECT @ct, N_Reglement, ER_Condition, ER_NbJour,
                           ER_JourTb01, ER_JourTb02, ER_JourTb03, ER_JourTb04, ER_JourTb05, ER_JourTb06, ER_TRepart, ER_VRepart
                       FROM {s}.F_EMODELER WHERE MR_No = @no ORDER BY cbMarq",
                    [SqlExecutor.P("@ct", tiers), SqlExecutor.P("@no", mrNo)], tx, ct).ConfigureAwait(false);
            }
            return inserted;
        }, ct);

    public Task<int> CloturerEcrituresAsync(SageDatabase db, Exercice exercice, List<string> journaux,
        CancellationToken ct = default) =>
        SetClotureAsync(db, exercice, exercice.Debut, journaux, true, false, ct);

    /// <summary>
    /// La période rouverte part du lendemain de la fin de l'exercice précédent quand il existe ;
    /// <paramref name="supprimerLettrage"/> retire aussi le lettrage de la période.
    /// </summary>
    public Task<int> DecloturerEcrituresAsync(SageDatabase db, Exercice exercice, DateTime? finPrecedent,
        List<string> journaux, bool supprimerLettrage, CancellationToken ct = default) =>
        SetClotureAsync(db, exercice, finPrecedent?.AddDays(1) ?? exercice.Debut, journaux, false, supprimerLettrage, ct);

    /// <summary>
    /// Périodes de journaux (F_JMOUV) et écritures (F_ECRITUREC) de l'exercice, pour tous les journaux
    /// ou ceux donnés, verrouillées ou déverrouillées ; l'exercice est marqué archivé ou non dans
    /// P_DOSSIER. Rend les lignes de journaux et d'écritures modifiées.
    /// </summary>
    private Task<int> SetClotureAsync(SageDatabase db, Exercice exercice, DateTime debut, List<string> journaux,
        bool cloture, bool supprimerLettrage, CancellationToken ct) =>
        InTransactionAsync(db, async (cn, tx) =>
        {
            string s = Bracket(db.Schema);
            string filtre = "";
            if (journaux.Count > 0)
            {
                await FillKeysAsync(cn, tx, journaux, ct).ConfigureAwait(false);
                filtre = " AND JO_Num IN (SELECT k FROM #k)";
            }
            SqlParameter[] Periode() =>
                [SqlExecutor.P("@d", new DateTime(debut.Year, debut.Month, 1)), SqlExecutor.P("@f", exercice.Fin)];

            int n = await _sql.ExecuteAsync(cn,
                $"UPDATE {s}.F_JMOUV SET JM_Cloture = @c WHERE JM_Date BETWEEN @d AND @f{filtre}",
                [.. Periode(), SqlExecutor.P("@c", cloture ? 2 : 0)], tx, ct).ConfigureAwait(false);
            n += await _sql.ExecuteAsync(cn,
                $"UPDATE {s}.F_ECRITUREC SET EC_Cloture = @c WHERE JM_Date BETWEEN @d AND @f{filtre}",
                [.. Periode(), SqlExecutor.P("@c", cloture ? 1 : 0)], tx, ct).ConfigureAwait(false);
            if (supprimerLettrage)
                await _sql.ExecuteAsync(cn,
                    $"UPDATE {s}.F_ECRITUREC SET EC_Lettre = 0, EC_Lettrage = '' WHERE JM_Date BETWEEN @d AND @f{filtre}",
                    Periode(), tx, ct).ConfigureAwait(false);
            await _sql.ExecuteAsync(cn, $"UPDATE {s}.P_DOSSIER SET D_Archivage{exercice.Index:00} = @a",
                [SqlExecutor.P("@a", cloture ? 1 : 0)], tx, ct).ConfigureAwait(false);
            return n;
        }, ct);

    /// <summary>
    /// Reporte CG_Num et CG_NumCont de chaque ancien compte vers le nouveau, pour les écritures
    /// datées dans la période ; les deux comptes doivent exister. Les couples sont appliqués ensemble
    /// (#map) : une chaîne ou un échange donne à chaque écriture le compte de son propre couple. Rend
    /// le nombre d'écritures modifiées.
    /// </summary>
    public Task<int> ReassignAccountsAsync(SageDatabase db, List<(string Old, string New)> pairs, DateTime debut, DateTime fin,
        CancellationToken ct = default) =>
        InTransactionAsync(db, async (cn, tx) =>
        {
            string s = Bracket(db.Schema);
            await _sql.ExecuteAsync(cn, "CREATE TABLE #map (ancien nvarchar(100) COLLATE DATABASE_DEFAULT PRIMARY KEY, nouveau nvarchar(100) COLLATE DATABASE_DEFAULT NOT NULL)",
                null, tx, ct).ConfigureAwait(false);
            foreach (var (old, nouveau) in pairs)
            {
                SqlParameter[] Ps() => [SqlExecutor.P("@o", old), SqlExecutor.P("@n", nouveau)];
                var existing = await _sql.ScalarAsync(cn, $"SELECT COUNT(DISTINCT CG_Num) FROM {s}.F_COMPTEG WHERE CG_Num IN (@o, @n)",
                    Ps(), tx, ct).ConfigureAwait(false);
                if (Convert.ToInt32(existing) != (old == nouveau ? 1 : 2))
                    throw new InvalidOperationException($"Compte « {old} » ou « {nouveau} » introuvable.");
                // A repeated old account keeps its first pair.
                await _sql.ExecuteAsync(cn, "IF NOT EXISTS (SELECT 1 FROM #map WHERE ancien = @o) INSERT INTO #map VALUES (@o, @n)",
                    Ps(), tx, ct).ConfigureAwait(false);
            }
            return await _sql.ExecuteAsync(cn,
                $@"UPDATE e SET CG_Num = ISNULL(m.nouveau, e.CG_Num), CG_NumCont = ISNULL(c.nouveau, e.CG_NumCont)
                   FROM {s}.F_ECRITUREC e
                   LEFT JOIN #map m ON m.ancien = e.CG_Num
                   LEFT JOIN #map c ON c.ancien = e.CG_NumCont
                   WHERE (m.ancien IS NOT NULL OR c.ancien IS NOT NULL)
                     AND DATEADD(day, e.EC_Jour - 1, e.JM_Date) BETWEEN @d AND @f",
                [SqlExecutor.P("@d", debut.Date), SqlExecutor.P("@f", fin.Date)], tx, ct).ConfigureAwait(false);
        }, ct);
}
