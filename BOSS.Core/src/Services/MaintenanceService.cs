using System.Data;
using System.IO;
using System.Security.Principal;
using BOSS.Core.Data;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;

namespace BOSS.Core.Services;

/// <summary>
/// Opérations de maintenance d'une base Sage : log, bases trop grosses, normalisation,
/// défragmentation des index, facteur de remplissage, libération des verrous, renommage
/// des fichiers physiques.
///
/// Le recovery model est passé en SIMPLE *avant* une réduction de base ou de log.
/// </summary>
public sealed class MaintenanceService
{
    private readonly SqlExecutor _sql;

    private const int DefaultFillFactor = 100;
    private const int MinPages = 1000;
    private const double MinFragmentation = 5d;
    private const double RebuildThreshold = 30d;

    public MaintenanceService(SqlExecutor sql) => _sql = sql;

    private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

    private static string Literal(string value) => "N'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// Reads the recovery model first and issues ALTER DATABASE only when it differs from SIMPLE,
    /// so repeated calls make no change.
    /// </summary>
    private async Task EnsureSimpleRecoveryAsync(string dbName, CancellationToken ct)
    {
        var currentModel = (await _sql.ScalarAsync(dbName,
            "SELECT recovery_model_desc FROM sys.databases WHERE name=@n",
            [SqlExecutor.P("@n", dbName)], ct).ConfigureAwait(false))?.ToString();

        if (!string.Equals(currentModel, "SIMPLE", StringComparison.OrdinalIgnoreCase))
            await _sql.ExecuteAsync(dbName,
                $"ALTER DATABASE {Bracket(dbName)} SET RECOVERY SIMPLE", null, ct).ConfigureAwait(false);
    }

    /// <summary>Réduit le fichier log de la base (TRUNCATEONLY : libère l'espace en fin), sans toucher aux fichiers de données.</summary>
    public async Task ReduceLogAsync(string dbName, CancellationToken ct = default)
    {
        // The recovery model is switched to SIMPLE before shrinking, as the class summary
        // requires.
        await EnsureSimpleRecoveryAsync(dbName, ct).ConfigureAwait(false);
        // The trailing 0 is passed to ExecuteAsync, as for every long shrink, rebuild and offline
        // command in this class.
        await _sql.ExecuteAsync(dbName,
            "DECLARE @log sysname = (SELECT TOP (1) name FROM sys.database_files WHERE type = 1); DBCC SHRINKFILE (@log, TRUNCATEONLY)",
            null, ct, 0).ConfigureAwait(false);
    }

    /// <summary>Compacte la base entière quand son fichier a trop grossi.</summary>
    public async Task ReduceDatabaseAsync(string dbName, CancellationToken ct = default)
    {
        await EnsureSimpleRecoveryAsync(dbName, ct).ConfigureAwait(false);
        await _sql.ExecuteAsync(dbName,
            $"DBCC SHRINKDATABASE ({Literal(dbName)})", null, ct, 0).ConfigureAwait(false);
    }

    /// <summary>
    /// Normalise la base : mode AUTO_CLOSE, noms logiques des fichiers et propriétaire.
    ///   1. AUTO_CLOSE ON → passé à OFF ;
    ///   2. noms logiques renommés en &lt;base&gt; et &lt;base&gt;_log ;
    ///   3. propriétaire ramené à sa.
    /// Chaque correction n'est appliquée que si l'état actuel la justifie.
    /// </summary>
    public async Task NormalizeAsync(string dbName, bool fixAutoClose, bool renameLogicalFiles,
        bool setOwnerToSa, CancellationToken ct = default)
    {
        // With no correction requested, the catalogue is not queried at all.
        if (!fixAutoClose && !renameLogicalFiles && !setOwnerToSa) return;

        // AUTO_CLOSE et le propriétaire sont lus dans sys.databases (sys.master_files ne
        // les connaît pas) ; les noms logiques, eux, sont propres aux fichiers.
        var state = await _sql.QueryAsync("master",
            @"SELECT b.is_auto_close_on,
                CASE WHEN b.owner_sid = SUSER_SID('sa') THEN 1 ELSE 0 END AS IsOwnerSa,
                mb.name AS LogicalData, ml.name AS LogicalLog
            FROM sys.databases b
            INNER JOIN sys.master_files mb ON mb.database_id = b.database_id AND mb.type_desc = 'ROWS'
            INNER JOIN sys.master_files ml ON ml.database_id = b.database_id AND ml.type_desc = 'LOG'
            WHERE b.name = @n",
            [SqlExecutor.P("@n", dbName)], ct).ConfigureAwait(false);

        // No row means the database name did not match, or a file of type ROWS or LOG was missing
        // for the inner joins; nothing is changed then.
        if (state.Rows.Count == 0) return;
        var r = state.Rows[0];

        if (fixAutoClose && Convert.ToBoolean(r["is_auto_close_on"]))
            await _sql.ExecuteAsync("master",
                $"ALTER DATABASE {Bracket(dbName)} SET AUTO_CLOSE OFF", null, ct).ConfigureAwait(false);

        if (setOwnerToSa && !Convert.ToBoolean(r["IsOwnerSa"]))
            await _sql.ExecuteAsync("master",
                $"ALTER AUTHORIZATION ON DATABASE::{Bracket(dbName)} TO [sa]", null, ct).ConfigureAwait(false);

        if (renameLogicalFiles)
        {
            // Null columns become empty strings, so the comparisons below never throw.
            var logicalData = r["LogicalData"]?.ToString() ?? "";
            var logicalLog = r["LogicalLog"]?.ToString() ?? "";

            // The rename is issued only when the logical name differs from the target, since
            // MODIFY FILE with an unchanged name would do no useful work.
            if (logicalData != dbName)
                await _sql.ExecuteAsync("master",
                    $"ALTER DATABASE {Bracket(dbName)} MODIFY FILE (NAME={Literal(logicalData)}, NEWNAME={Literal(dbName)})",
                    null, ct).ConfigureAwait(false);

            // The log file's target logical name is the database name followed by _log, matching
            // the physical file name chosen in RenamePhysicalFilesAsync.
            if (logicalLog != dbName + "_log")
                await _sql.ExecuteAsync("master",
                    $"ALTER DATABASE {Bracket(dbName)} MODIFY FILE (NAME={Literal(logicalLog)}, NEWNAME={Literal(dbName + "_log")})",
                    null, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Liste les index dont le facteur de remplissage n'est pas celui par défaut (entre 1 et
    /// 99 %), du plus volumineux au plus petit.
    /// </summary>
    public async Task<IReadOnlyList<FillFactorTarget>> ListNonDefaultFillFactorIndexesAsync(
        string dbName, CancellationToken ct = default)
    {
        // Fill factor 0 and 100 both mean a full page in SQL Server, so only 1 to 99 are listed;
        // ISNULL gives 0 pages to an index with no partition statistics.
        var table = await _sql.QueryAsync(dbName, """
            SELECT s.name AS SchemaName, t.name AS TableName, i.name AS IndexName,
                   i.fill_factor AS [FillFactor],   -- FILLFACTOR est un mot réservé : alias entre crochets
                   ISNULL(SUM(ps.used_page_count), 0) AS Pages
            FROM sys.indexes i
            INNER JOIN sys.tables  t ON t.object_id = i.object_id
            INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
            LEFT  JOIN sys.dm_db_partition_stats ps ON ps.object_id = i.object_id AND ps.index_id = i.index_id
            WHERE i.index_id > 0
              AND i.name IS NOT NULL
              AND i.is_disabled = 0
              AND i.is_hypothetical = 0
              AND t.is_ms_shipped = 0
              AND i.fill_factor BETWEEN 1 AND 99
            GROUP BY s.name, t.name, i.name, i.fill_factor
            ORDER BY 5 DESC
            """, null, ct).ConfigureAwait(false);

        var result = new List<FillFactorTarget>(table.Rows.Count);
        // The row order of the query, largest first, is kept in the list.
        foreach (DataRow row in table.Rows)
            result.Add(new FillFactorTarget(
                (string)row["SchemaName"], (string)row["TableName"], (string)row["IndexName"],
                Convert.ToInt32(row["FillFactor"]), Convert.ToInt64(row["Pages"])));
        return result;
    }

    /// <summary>Remet chaque index au taux d'origine de SQL Server — 100 % — par reconstruction.</summary>
    public async Task<FillFactorResult> ResetFillFactorAsync(string dbName,
        IProgress<IndexProgress>? progress = null, CancellationToken ct = default)
    {
        progress?.Report(new IndexProgress(0, 0, "Analyse des facteurs de remplissage"));
        var targets = await ListNonDefaultFillFactorIndexesAsync(dbName, ct).ConfigureAwait(false);

        var reset = 0;
        var done = 0;
        var errors = new List<string>();
        await using var cn = await _sql.OpenAsync(dbName, ct).ConfigureAwait(false);

        // Rebuilds run one by one on a single connection; a failing index is recorded and the loop
        // moves on to the next.
        foreach (var t in targets)
        {
            ct.ThrowIfCancellationRequested();
            // done is incremented before reporting, so the first report reads 1 of N; the initial
            // report uses 0 of 0 as an indeterminate stage.
            progress?.Report(new IndexProgress(++done, targets.Count, $"{t.Table}.{t.Index} ({t.FillFactor} → défaut)"));

            var sql = $"ALTER INDEX {Bracket(t.Index)} ON {Bracket(t.Schema)}.{Bracket(t.Table)} " +
                      $"REBUILD WITH (FILLFACTOR = {DefaultFillFactor})";
            try
            {
                // The reset count rises only when the rebuild succeeds, so reset plus the number
                // of errors equals targets.Count unless cancellation intervenes.
                await _sql.ExecuteAsync(cn, sql, null, null, ct, 0).ConfigureAwait(false);
                reset++;
            }
            catch (Exception e)
            {
                errors.Add($"{t.Table}.{t.Index} : {e.Message}");
            }
        }
        return new FillFactorResult(targets.Count, reset, errors);
    }

    /// <summary>
    /// Cartographie des index fragmentés via dm_db_index_physical_stats en mode LIMITED
    /// (rapide : ne lit que les pages des niveaux haut de l'index).
    /// Seuils : ≥ 5 % → REORGANIZE, &gt; 30 % → REBUILD.
    /// </summary>
    public async Task<IReadOnlyList<IndexTarget>> ListFragmentedIndexesAsync(string dbName, CancellationToken ct = default)
    {
        // Indexes under MinPages pages (1000) or under 5 % fragmentation are left out, since such
        // small or barely fragmented indexes are not worth the work.
        var table = await _sql.QueryAsync(dbName, """
            SELECT s.name AS SchemaName, t.name AS TableName, i.name AS IndexName,
                   ps.avg_fragmentation_in_percent AS Frag, ps.page_count AS Pages
            FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') ps
            INNER JOIN sys.indexes i ON i.object_id = ps.object_id AND i.index_id = ps.index_id
            INNER JOIN sys.tables  t ON t.object_id = i.object_id
            INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
            WHERE ps.index_id > 0            -- 0 = tas (heap), pas un index
              AND i.name IS NOT NULL
              AND i.is_disabled = 0
              AND i.is_hypothetical = 0
              AND t.is_ms_shipped = 0
              AND ps.page_count >= @minPages
              AND ps.avg_fragmentation_in_percent >= @minFrag
            ORDER BY ps.page_count DESC
            """,
            [SqlExecutor.P("@minPages", MinPages), SqlExecutor.P("@minFrag", MinFragmentation)], ct)
            .ConfigureAwait(false);

        var result = new List<IndexTarget>(table.Rows.Count);
        foreach (DataRow row in table.Rows)
        {
            // NeedsRebuild is strictly above 30, so exactly 30 % is reorganized; 45 % gives
            // REBUILD, 12 % gives REORGANIZE.
            var frag = Convert.ToDouble(row["Frag"]);
            result.Add(new IndexTarget(
                (string)row["SchemaName"], (string)row["TableName"], (string)row["IndexName"],
                frag, Convert.ToInt64(row["Pages"]), frag > RebuildThreshold));
        }
        return result;
    }

    /// <summary>
    /// Défragmente les index : REBUILD au-delà de 30 % de fragmentation, REORGANIZE
    /// en deçà. Puis met les statistiques à jour via sp_updatestats.
    /// </summary>
    public async Task<ReindexResult> ReindexAsync(string dbName,
        IProgress<IndexProgress>? progress = null, CancellationToken ct = default)
    {
        progress?.Report(new IndexProgress(0, 0, "Analyse de la fragmentation"));
        var targets = await ListFragmentedIndexesAsync(dbName, ct).ConfigureAwait(false);

        var rebuilt = 0;
        var reorganized = 0;
        var done = 0;
        var errors = new List<string>();
        await using var cn = await _sql.OpenAsync(dbName, ct).ConfigureAwait(false);

        foreach (var t in targets)
        {
            // Cancellation is checked between indexes only; a running ALTER INDEX relies on the
            // token passed to ExecuteAsync.
            ct.ThrowIfCancellationRequested();
            var verb = t.NeedsRebuild ? "Reconstruction" : "Réorganisation";
            progress?.Report(new IndexProgress(++done, targets.Count, $"{verb} de {t.Table}.{t.Index}"));

            var directive = t.NeedsRebuild ? "REBUILD" : "REORGANIZE";
            var sql = $"ALTER INDEX {Bracket(t.Index)} ON {Bracket(t.Schema)}.{Bracket(t.Table)} {directive}";
            try
            {
                await _sql.ExecuteAsync(cn, sql, null, null, ct, 0).ConfigureAwait(false);
                if (t.NeedsRebuild) rebuilt++;
                else reorganized++;
            }
            catch (Exception e)
            {
                // Un index isolé en échec n'arrête pas l'ensemble : on note et on continue.
                errors.Add($"{t.Table}.{t.Index} : {e.Message}");
            }
        }

        progress?.Report(new IndexProgress(targets.Count, targets.Count, "Mise à jour des statistiques"));
        // sp_updatestats runs even when some indexes failed, and its own failure is not caught, so
        // it propagates to the caller.
        await _sql.ExecuteAsync(cn, "EXEC sp_updatestats", null, null, ct, 0).ConfigureAwait(false);

        return new ReindexResult(targets.Count, rebuilt, reorganized, errors);
    }

    /// <summary>Libère les verrous applicatifs orphelins Sage de la base.</summary>
    public async Task OterVerrousAsync(SageDatabase db, CancellationToken ct = default) =>
        await _sql.ExecuteAsync(db.Name, "DBCC CBSQLXP(FREE)", null, ct).ConfigureAwait(false);

    /// <summary>Détache une base du serveur, une fois fermées les connexions de BOSS qui l'occupent.</summary>
    public async Task DetachAsync(string dbName, CancellationToken ct = default)
    {
        _sql.ClearPool(dbName);
        await _sql.ExecuteAsync("master", "EXEC master.dbo.sp_detach_db @dbname=@n",
            [SqlExecutor.P("@n", dbName)], ct).ConfigureAwait(false);
    }

    /// <summary>Indique si le processus tourne avec un jeton d'administrateur élevé.</summary>
    public static bool EstEleve()
    {
        try
        {
            // The identity is disposed after the role check; any exception yields false, so the
            // check never throws.
            using var identite = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identite).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Passe une base hors ligne (ROLLBACK IMMEDIATE : sessions coupées d'office),
    /// renomme ses fichiers physiques qui ne portent pas le nom de la base, met à jour
    /// le catalogue master via ALTER DATABASE … MODIFY FILE puis remet la base en ligne.
    /// En cas d'échec, les fichiers déjà déplacés sont remis en place. La base n'est
    /// jamais détachée.
    /// Renvoie un journal des opérations effectuées.
    /// </summary>
    /// <remarks>
    /// Le renommage suppose que ce poste accède directement aux fichiers de données, en
    /// écriture, et puisse lire leurs contrôles d'accès : SQL Server réserve ses fichiers
    /// de données à son compte de service. Ces conditions sont vérifiées avant de passer
    /// la base hors ligne.
    /// </remarks>
    public async Task<IReadOnlyList<string>> RenamePhysicalFilesAsync(string dbName,
        CancellationToken ct = default)
    {
        var journal = new List<string>();

        var fichiersCatalogue = await _sql.QueryAsync("master",
            "SELECT name, type_desc, physical_name FROM sys.master_files WHERE database_id = DB_ID(@n)",
            [SqlExecutor.P("@n", dbName)], ct).ConfigureAwait(false);

        var fichiers = new List<FichierBase>();
        foreach (DataRow row in fichiersCatalogue.Rows)
        {
            var logique = row["name"]?.ToString() ?? "";
            var type = row["type_desc"]?.ToString()?.Trim().ToUpperInvariant() ?? "";
            var cheminActuel = row["physical_name"]?.ToString() ?? "";
            // Rows with no logical name or no physical path cannot be renamed and are skipped.
            if (logique.Length == 0 || cheminActuel.Length == 0)
                continue;

            // GetFullPath normalise le chemin sans toucher au disque.
            string depuisSysteme;
            // If GetFullPath rejects the path, the raw string is kept so the file is still
            // considered.
            try { depuisSysteme = Path.GetFullPath(cheminActuel); }
            catch { depuisSysteme = cheminActuel; }

            // For FILESTREAM the physical name is a folder; the trailing separator is trimmed so
            // GetDirectoryName returns its parent, and the folder itself is renamed to the
            // database name.
            if (type == "FILESTREAM")
            {
                // Pour un FILESTREAM, seul le dossier-conteneur change de nom.
                var parent = Path.GetDirectoryName(depuisSysteme.TrimEnd(Path.DirectorySeparatorChar)) ?? "";
                fichiers.Add(new FichierBase(logique, type,
                    depuisSysteme.TrimEnd(Path.DirectorySeparatorChar),
                    Path.Combine(parent, dbName), EstDossier: true));
                continue;
            }

            var dossier = Path.GetDirectoryName(depuisSysteme) ?? "";
            var extension = Path.GetExtension(depuisSysteme);
            // Log files get the <base>_log stem, and every other type gets the database name; the
            // extension is kept, so data.mdf in a database named Compta becomes Compta.mdf.
            var radical = type == "LOG" ? dbName + "_log" : dbName;
            fichiers.Add(new FichierBase(logique, type, depuisSysteme,
                Path.Combine(dossier, radical + extension), EstDossier: false));
        }

        var aFaire = fichiers.Where(f => f.ARenommer).ToList();
        // When every target equals its current path, nothing is taken offline and the journal
        // holds a single line.
        if (aFaire.Count == 0)
        {
            journal.Add("Les fichiers portent déjà le nom de la base : rien à faire.");
            return journal;
        }

        // Comparés après GetFullPath, comme les chemins des fichiers de la base.
        var fichiersAutresBases = await _sql.QueryAsync("master",
            "SELECT DB_NAME(database_id) AS base, physical_name FROM sys.master_files " +
            "WHERE database_id > 4 AND DB_NAME(database_id) <> @n",
            [SqlExecutor.P("@n", dbName)], ct).ConfigureAwait(false);

        // Keys are full paths without a trailing separator, compared case-insensitively, matching
        // how ARenommer compares paths.
        var autresBases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in fichiersAutresBases.Rows)
        {
            var c = row["physical_name"]?.ToString() ?? "";
            if (c.Length == 0) continue;
            try { c = Path.GetFullPath(c); } catch { /* chemin gardé tel quel */ }
            autresBases[c.TrimEnd(Path.DirectorySeparatorChar)] = row["base"]?.ToString() ?? "?";
        }
        // A physical path also used by another database stops the whole rename before anything
        // changes, because moving it would break that other database.
        foreach (var f in aFaire)
        {
            if (autresBases.TryGetValue(f.CheminActuel.TrimEnd(Path.DirectorySeparatorChar), out var proprietaire))
                throw new InvalidOperationException(
                    $"Le {f.Libelle} « {f.CheminActuel} » est aussi référencé par la base « {proprietaire} » : " +
                    "renommage abandonné, il faut d'abord démêler cette situation.");
        }

        foreach (var f in aFaire)
        {
            // Paths come from the server's catalogue; if this machine cannot see them, the check
            // fails here instead of after the database is taken offline.
            if (!(f.EstDossier ? Directory.Exists(f.CheminActuel) : File.Exists(f.CheminActuel)))
                throw new InvalidOperationException(
                    $"Le {f.Libelle} « {f.CheminActuel} » est introuvable depuis ce poste. Le renommage doit " +
                    "être lancé depuis le serveur SQL lui-même (ou avec un accès à son disque).");

            // An existing file or folder at the target stops the rename, so no data is ever
            // overwritten.
            if (File.Exists(f.CheminCible) || Directory.Exists(f.CheminCible))
                throw new InvalidOperationException(
                    $"« {f.CheminCible} » existe déjà : renommage abandonné pour ne rien écraser.");

            // Le dossier cible doit être accessible en écriture depuis ce poste : on le
            // vérifie d'abord, plutôt que d'échouer au milieu du déplacement.
            var dosCible = Path.GetDirectoryName(f.CheminCible) ?? "";
            // A uniquely named empty file is written and deleted as a probe, so a missing write
            // right shows up here rather than halfway through the moves.
            var sonde = Path.Combine(dosCible, $"boss-{Guid.NewGuid():N}.tmp");
            try { File.WriteAllText(sonde, ""); File.Delete(sonde); }
            catch (Exception e)
            {
                throw new InvalidOperationException(
                    $"Écriture impossible dans « {dosCible} » ({e.GetType().Name}). Le renommage des " +
                    "fichiers doit être lancé depuis le serveur SQL, avec les droits sur son dossier de données.");
            }
        }

        // La lecture des contrôles d'accès révèle un manque de droits avant que la base
        // ne soit passée hors ligne.
        foreach (var f in aFaire)
        {
            // Reading the access control list is only a probe; the result is discarded, and any
            // exception is turned into a message that also tells whether the process is elevated.
            try
            {
                if (f.EstDossier)
                    _ = new DirectoryInfo(f.CheminActuel).GetAccessControl();
                else
                    _ = new FileInfo(f.CheminActuel).GetAccessControl();
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(
                    $"Droits insuffisants sur « {f.CheminActuel} » ({e.GetType().Name}). SQL Server réserve " +
                    "l'accès à ses fichiers de données à son compte de service." +
                    (EstEleve() ? "" :
                     " BOSS n'est pas lancé en tant qu'administrateur : c'est la cause la plus fréquente, les " +
                     "droits d'un administrateur n'étant effectifs qu'avec un jeton élevé."));
            }
        }

        // The base goes offline only after every check above has passed, so a refused path, an
        // existing target or a shared file stops the method while the database is still online and
        // untouched.
        await _sql.ExecuteAsync("master",
            $"ALTER DATABASE {Bracket(dbName)} SET OFFLINE WITH ROLLBACK IMMEDIATE", null, ct, 0).ConfigureAwait(false);
        journal.Add("Base passée hors ligne.");

        var deplaces = new List<FichierBase>();
        var catalogues = new List<FichierBase>();
        try
        {
            foreach (var f in aFaire)
            {
                try
                {
                    if (f.EstDossier) Directory.Move(f.CheminActuel, f.CheminCible);
                    else File.Move(f.CheminActuel, f.CheminCible);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new InvalidOperationException(
                        $"Accès refusé sur « {f.CheminActuel} ». SQL Server réserve ses fichiers de données à son compte " +
                        "de service : lancez BOSS en tant qu'administrateur, ou accordez les droits nécessaires.", e);
                }

                deplaces.Add(f);
                journal.Add($"{Path.GetFileName(f.CheminActuel)} → {Path.GetFileName(f.CheminCible)}");
            }

            // The catalogue is changed only once every file has moved; if one MODIFY FILE fails,
            // the catch points the entries already changed back at the old names and moves all
            // files back.
            foreach (var f in aFaire)
            {
                await _sql.ExecuteAsync("master",
                    $"ALTER DATABASE {Bracket(dbName)} MODIFY FILE " +
                    $"(NAME={Literal(f.Logique)}, FILENAME={Literal(f.CheminCible)})",
                    null, ct).ConfigureAwait(false);
                catalogues.Add(f);
            }
            journal.Add("Catalogue mis à jour.");
        }
        catch
        {
            foreach (var f in catalogues)
            {
                try
                {
                    await _sql.ExecuteAsync("master",
                        $"ALTER DATABASE {Bracket(dbName)} MODIFY FILE " +
                        $"(NAME={Literal(f.Logique)}, FILENAME={Literal(f.CheminActuel)})",
                        null, CancellationToken.None).ConfigureAwait(false);
                }
                catch { journal.Add($"ATTENTION : le catalogue de « {f.Logique} » n'a pas pu être remis sur « {f.CheminActuel} »."); }
            }
            // Only files recorded in deplaces are moved back, so a file whose Move threw is never
            // touched; a failed move-back is logged and the loop carries on with the others.
            foreach (var f in deplaces)
            {
                try
                {
                    if (f.EstDossier) Directory.Move(f.CheminCible, f.CheminActuel);
                    else File.Move(f.CheminCible, f.CheminActuel);
                }
                catch { journal.Add($"ATTENTION : « {f.CheminCible} » n'a pas pu être remis en place."); }
            }
            journal.Add("Échec : fichiers remis en place.");
            // The original exception is rethrown after the rollback; the finally block still
            // attempts SET ONLINE before it propagates.
            throw;
        }
        finally
        {
            // This runs on success, failure and cancellation alike, without the caller's token, so
            // the database is never deliberately left offline; if SET ONLINE itself fails, that
            // exception replaces any earlier one.
            try
            {
                await _sql.ExecuteAsync("master",
                    $"ALTER DATABASE {Bracket(dbName)} SET ONLINE", null, CancellationToken.None, 0).ConfigureAwait(false);
                journal.Add("Base remise en ligne.");
            }
            catch (Exception e)
            {
                journal.Add("ATTENTION : remise en ligne impossible — " + e.Message);
                throw;
            }
        }

        return journal;
    }

    /// <summary>En-tête et tables colonnées (D_Coche/C_Coche).</summary>
    private static readonly string[] ColonnageColTables =
        ["P_ORGAACH", "P_ORGAVEN", "P_ORGASTO", "P_INTERNE", "P_COLONNCPTA", "P_COLONNTRES"];

    /// <summary>
    /// Tables lignes : la colonne &lt;préfixe&gt;_&lt;nom&gt; de la table P_&lt;nom&gt;.
    /// </summary>
    private static readonly (string Nom, string Prefixe)[] ColonnageLigneTables =
    [
        ("OrgaTiers", "C"), ("OrgaArt", "C"), ("InterroTarNomencl", "C"), ("InterroTar", "C"),
        ("InterroStoNomencl", "C"), ("InterroSto", "C"), ("InterroRess", "C"), ("InterroRepres", "C"),
        ("InterroNomencl", "C"), ("InterroDocRepres", "C"), ("InterroCompteRess", "C"),
        ("AboCli", "C"), ("AboFour", "C"), ("AboInt", "C"), ("Affaire", "C"), ("Avancement", "C"),
        ("CmdALivrer", "C"), ("CmdArticles", "C"), ("CmdDetail", "C"), ("ContremarqueCom", "C"),
        ("ContremarqueLiv", "C"), ("DocAffaire", "C"), ("FiltreRev", "F"), ("Reappro", "C"),
        ("RechDoc", "C"), ("RechLig", "C"), ("RegulInv", "C"), ("RemiseBanque", "R"),
        ("Tracabilite", "C"), ("ValidPLGlobale", "C"), ("ValidPLUnitaire", "C"),
    ];

    /// <summary>Tables dont les colonnes à libérer sont repérées par le début de leur nom.</summary>
    private static readonly (string Nom, string[] Prefixes)[] ColonnageNomColonneTables =
    [
        ("P_COLREGLEMENT", ["CR_NumPiece", "CR_Numero", "CR_ColReglement"]),
        ("P_COMPTOIR", ["C_Affiche", "C_Colonne"]),
        ("P_FACTUREAFF", ["FA_ListeFact", "FA_DetailFact"]),
        ("P_INTERROCAISSE", ["IC_ListeMvt", "IC_ListeDoc", "IC_ListeLigne", "IC_ListeTicket"]),
        ("P_PROJETAFF", ["PA_Origine", "PA_Planning", "PA_Synthese", "PA_Historique"]),
        ("P_PROJETFAB", ["PF_Origine", "PF_Planning", "PF_Synthese", "PF_Historique"]),
    ];

    /// <summary>
    /// Libère les colonnages des tables de paramétrage Sage : chaque drapeau à 4 est remis
    /// à 0, les autres valeurs ne bougent pas. Une table absente de la base est ignorée.
    /// </summary>
    public async Task LibererColonnagesAsync(SageDatabase db, CancellationToken ct = default)
    {
        // One connection serves every update in this method.
        await using var cn = await _sql.OpenAsync(db.Name, ct).ConfigureAwait(false);

        // Each helper call catches the error of a missing table, so it does not stop the remaining
        // ones; any other error stops the method.
        foreach (var table in ColonnageColTables)
            await FreeFlagColumnsAsync(cn, db.Schema, table, ["D_Coche", "C_Coche"], ct).ConfigureAwait(false);

        foreach (var (table, prefixe) in ColonnageLigneTables)
        {
            try
            {
                // Only the value 4 is reset to 0; every other flag value is left as it is.
                await _sql.ExecuteAsync(cn,
                    $"UPDATE {Bracket(db.Schema)}.P_{table} SET [{prefixe}_{table}]=0 WHERE [{prefixe}_{table}]=4",
                    null, null, ct).ConfigureAwait(false);
            }
            catch (SqlException e) when (e.Number is 207 or 208) { /* table ou colonne absente dans cette version de Sage */ }
        }

        foreach (var (table, prefixes) in ColonnageNomColonneTables)
            await FreeFlagColumnsAsync(cn, db.Schema, table, prefixes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Remet à zéro tout drapeau à 4 sur les colonnes dont le nom commence par l'un des
    /// préfixes.
    /// </summary>
    private async Task FreeFlagColumnsAsync(SqlConnection cn, string schema,
        string table, string[] prefixes, CancellationToken ct)
    {
        try
        {
            // Columns are read from the catalogue, so only the columns that actually exist are
            // updated.
            var colonnes = await _sql.QueryAsync(cn,
                "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@t)",
                [SqlExecutor.P("@t", $"[{schema}].{table}")], null, ct).ConfigureAwait(false);

            foreach (DataRow row in colonnes.Rows)
            {
                var col = (string)row["name"];
                // Prefixes match case-insensitively on the start of the column name, so CR_Numero
                // also matches CR_NumeroX.
                if (!Array.Exists(prefixes, p => col.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    continue;

                await _sql.ExecuteAsync(cn,
                    $"UPDATE {Bracket(schema)}.{table} SET {Bracket(col)}=0 WHERE {Bracket(col)}=4",
                    null, null, ct).ConfigureAwait(false);
            }
        }
        catch (SqlException e) when (e.Number == 208) { /* table absente de cette base */ }
    }

    /// <summary>La sauvegarde compressée n'est pas proposée par l'édition Express.</summary>
    public async Task<bool> SupportsBackupCompressionAsync(CancellationToken ct = default)
    {
        var edition = await _sql.ScalarAsync("master",
            "SELECT CAST(SERVERPROPERTY('edition') AS nvarchar(128))", null, ct).ConfigureAwait(false) as string;
        // A null edition returns false, so compression is offered only when the edition is known
        // and is not Express.
        return edition is not null
            && !edition.Contains("Express", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Un fichier de la base avant renommage, ou le dossier-conteneur d'un FILESTREAM
    /// (<paramref name="EstDossier"/>), avec son chemin actuel et son chemin cible.
    /// </summary>
    private sealed record FichierBase(
        string Logique, string Type, string CheminActuel, string CheminCible, bool EstDossier)
    {
        /// <summary>
        /// The comparison ignores case because Windows paths do, so a change of case alone is not
        /// treated as a rename.
        /// </summary>
        public bool ARenommer => !string.Equals(CheminActuel, CheminCible, StringComparison.OrdinalIgnoreCase);

        public string Libelle => EstDossier ? "dossier FILESTREAM" : "fichier";
    }
}
