/*
 * Discovers the databases of a SQL Server instance and classifies each one by probing its tables,
 * its name and some date queries. SageServer builds its list in one of two ways: from the
 * companies table of one shared database, where each entry differs by schema, or from the
 * non-system databases, each using schema dbo. Each SageDatabase loads its table names once and
 * derives a SageClassification from them. Both results stay cached until InvalidateCache. The
 * per-database probes catch failures and fall back to empty or default values instead of throwing.
 */
using System.Data;
using BOSS.Core.Data;

namespace BOSS.Core.Models;

public sealed class SageDatabase
{
    private readonly SqlExecutor _sql;
    /// <summary>
    /// Case-insensitive table names of Schema; null until the first load or after InvalidateCache.
    /// </summary>
    private HashSet<string>? _tables;
    /// <summary>
    /// Classification derived from _tables; cleared together with it.
    /// </summary>
    private SageClassification? _type;

    public SageDatabase(SqlExecutor sql, string name, string companyName, string schema)
    {
        _sql = sql;
        Name = name;
        CompanyName = companyName;
        Schema = schema;
    }

    public string Name { get; }
    public string CompanyName { get; }
    public string Schema { get; }

    /// <summary>
    /// Schema with every ']' doubled so it can sit between brackets in SQL text, e.g. a]b is
    /// written as [a]]b].
    /// </summary>
    private string SchemaId => Schema.Replace("]", "]]");

    /// <summary>
    /// Clears both caches; the classification must go too because it is computed from the table
    /// set.
    /// </summary>
    public void InvalidateCache() { _tables = null; _type = null; }

    public async Task<IReadOnlySet<string>> GetTablesAsync(CancellationToken ct = default)
    {
        if (_tables != null) return _tables;
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A query failure is swallowed, so the empty set is cached and returned by later calls
        // until InvalidateCache.
        try
        {
            var dt = await _sql.QueryAsync(Name,
                @"SELECT t.name FROM sys.tables t
                  JOIN sys.schemas s ON s.schema_id = t.schema_id
                  WHERE s.name = @schema", new[] { SqlExecutor.P("@schema", Schema) }, ct).ConfigureAwait(false);
            foreach (DataRow row in dt.Rows) set.Add((string)row["name"]);
        }
        catch { }
        _tables = set;
        return _tables;
    }

    /// <summary>
    /// Uses the case-insensitive set, so 'p_dossier' matches P_DOSSIER.
    /// </summary>
    public async Task<bool> TableExistsAsync(string table, CancellationToken ct = default) =>
        (await GetTablesAsync(ct).ConfigureAwait(false)).Contains(table);

    /// <summary>
    /// P_DOSSIER probes run only when that table exists. One payroll branch is chosen by the name
    /// (_DS suffix, then ORCHESTRA) or by T_SAL. Primary is then the first true flag in the
    /// priority chain below.
    /// </summary>
    public async Task<SageClassification> GetClassificationAsync(CancellationToken ct = default)
    {
        if (_type != null) return _type;
        var tables = await GetTablesAsync(ct).ConfigureAwait(false);

        bool hasDossier    = tables.Contains("P_DOSSIER");
        bool hasSysOtps    = tables.Contains("sysOTPs");
        bool hasSal        = tables.Contains("T_SAL");
        bool hasInfEntity  = tables.Contains("INF_ENTITY");
        bool hasEntreprise = tables.Contains("T_ENTREPRISE");

        bool endsDs        = Name.EndsWith("_DS", StringComparison.OrdinalIgnoreCase);
        bool isOrchestra   = string.Equals(Name, "ORCHESTRA", StringComparison.OrdinalIgnoreCase);

        bool sage100 = false, archive100 = false;
        if (hasDossier)
        {
            sage100 = await IsActiveSage100Async(ct).ConfigureAwait(false);
            // The archive check runs only when the database is not active; it is true only when
            // exactly one P_DOSSIER row has its second exercise starting on 1753-01-01 or
            // 1900-01-01 and its first exercise archived.
            if (!sage100)
            {
                archive100 = await CountIsOneAsync(
                    $@"SELECT COUNT(*) FROM [{SchemaId}].P_DOSSIER WHERE
                        (CAST(D_DebutExo02 AS datetime)='01/01/1753' OR CAST(D_DebutExo02 AS datetime)='01/01/1900') AND D_Archivage01=1",
                    ct).ConfigureAwait(false);
            }
        }

        bool paie = false, archivePaie = false;
        // Months from today to the latest Bulletin end date: last month gives -1 (Paie), two
        // months back gives -2 (ArchivePaie). int.MinValue means a null result or a failed query,
        // which leaves both flags false.
        if (endsDs)
        {
            int d = await ScalarIntAsync($"SELECT DATEDIFF(m,GETDATE(),MAX(Datefin)) FROM [{SchemaId}].Bulletin", ct).ConfigureAwait(false);
            if (d != int.MinValue) { paie = d >= -1; archivePaie = d < -1; }
        }
        else if (isOrchestra) { paie = true; }
        else if (hasSal)
        {
            // Months from today to the end of the month after the current pay period. With period
            // March, in April this reaches April 30 and gives 0 (Paie); in May it gives -1
            // (ArchivePaie).
            int d = await ScalarIntAsync(
                $"SELECT DATEDIFF(m,GETDATE(),EOMONTH(DATEFROMPARTS(AnneeEnCours,MoisEnCours,1),1)) FROM [{SchemaId}].T_PAI", ct).ConfigureAwait(false);
            if (d != int.MinValue) { paie = d >= 0; archivePaie = d < 0; }
        }

        // Short-circuits, so the view query runs only when INF_ENTITY is absent.
        bool bi   = hasInfEntity || await ViewExistsAsync("vsysOTPs", ct).ConfigureAwait(false);
        bool gp   = hasEntreprise;
        bool s1000 = hasSysOtps;
        // sysOTPs is not among these markers, so a database whose only marker is sysOTPs gets
        // Primary Autre while its Sage1000 flag stays set.
        bool autre = !endsDs && !isOrchestra && !hasDossier && !hasSal && !hasInfEntity && !hasEntreprise;

        // The first true flag wins, e.g. a _DS database with an active P_DOSSIER and bulletins
        // ending two months ago is ArchivePaie, not Sage100.
        SageDatabaseType primary =
            archivePaie ? SageDatabaseType.ArchivePaie :
            sage100     ? SageDatabaseType.Sage100 :
            autre       ? SageDatabaseType.Autre :
            bi          ? SageDatabaseType.BiReporting :
            gp          ? SageDatabaseType.GestionProduction :
            paie        ? SageDatabaseType.Paie :
            archive100  ? SageDatabaseType.ArchiveSage100 :
            s1000       ? SageDatabaseType.Sage1000 :
                           SageDatabaseType.Autre;

        _type = new SageClassification(sage100, archive100, paie, archivePaie, bi, gp, s1000, autre, primary);
        return _type;
    }

    /// <summary>
    /// Returns the valid exercises in index order. The result is empty when P_DOSSIER has no
    /// D_DebutExoNN column or when the query fails.
    /// </summary>
    public async Task<IReadOnlyList<Exercice>> GetExercicesAsync(CancellationToken ct = default)
    {
        // Nb exercices = nombre de colonnes D_DebutExoNN
        int count = await ScalarIntAsync(
            $@"SELECT COUNT(*) FROM sys.columns c
               JOIN sys.tables t ON t.object_id = c.object_id
               JOIN sys.schemas s ON s.schema_id = t.schema_id
               WHERE s.name = '{Schema.Replace("'", "''")}'
                 AND t.name = 'P_DOSSIER' AND c.name LIKE 'D[_]DebutExo[0-9][0-9]'", ct, 0).ConfigureAwait(false);
        if (count == 0) return Array.Empty<Exercice>();

        // One SELECT per exercise, e.g. count 2 gives Idx 1 from the 01 columns UNION ALL Idx 2
        // from the 02 columns. This assumes the columns are numbered 01 through count, with
        // matching D_FinExoNN and D_ArchivageNN.
        var unions = new System.Text.StringBuilder();
        for (int i = 1; i <= count; i++)
        {
            if (i > 1) unions.Append(" UNION ALL ");
            unions.Append($@"SELECT {i} AS Idx, D_DebutExo{i:00} AS D_Debut, D_FinExo{i:00} AS D_Fin, D_Archivage{i:00} AS D_Archivage
                   FROM [{SchemaId}].P_DOSSIER");
        }

        try
        {
            // Exercises whose start or end is '17530101' or '19000101' are dropped; D_Archivage
            // equal to 1 marks an exercise as archived.
            var dt = await _sql.QueryAsync(Name,
                $@"SELECT Idx, D_Debut, D_Fin, D_Archivage FROM ({unions}) u
                   WHERE D_Debut NOT IN ('17530101','19000101') AND D_Fin NOT IN ('17530101','19000101')
                   ORDER BY Idx", null, ct).ConfigureAwait(false);
            var list = new List<Exercice>();
            foreach (DataRow r in dt.Rows)
                list.Add(new Exercice(Convert.ToInt32(r["Idx"]),
                    Convert.ToDateTime(r["D_Debut"]), Convert.ToDateTime(r["D_Fin"]), Convert.ToInt32(r["D_Archivage"]) == 1));
            return list;
        }
        catch { return Array.Empty<Exercice>(); }
    }

    /// <summary>
    /// True when the highest-indexed exercise with valid dates is not archived. No exercise column,
    /// or no valid exercise, gives false.
    /// </summary>
    private async Task<bool> IsActiveSage100Async(CancellationToken ct)
    {
        int count = await ScalarIntAsync(
            $@"SELECT COUNT(*) FROM sys.columns c
               JOIN sys.tables t ON t.object_id = c.object_id
               JOIN sys.schemas s ON s.schema_id = t.schema_id
               WHERE s.name = '{Schema.Replace("'", "''")}'
                 AND t.name = 'P_DOSSIER' AND c.name LIKE 'D[_]DebutExo[0-9][0-9]'", ct, 0).ConfigureAwait(false);
        if (count == 0) return false;
        var unions = new System.Text.StringBuilder();
        for (int i = 1; i <= count; i++)
        {
            if (i > 1) unions.Append(" UNION ALL ");
            unions.Append($@"SELECT {i} AS Idx, D_DebutExo{i:00} AS D_Debut, D_FinExo{i:00} AS D_Fin, D_Archivage{i:00} AS D_Archivage
                   FROM [{SchemaId}].P_DOSSIER");
        }
        // TOP 1 with ORDER BY Idx DESC keeps only the latest valid exercise, so the outer count is
        // 1 exactly when its D_Archivage is 0.
        return await CountIsOneAsync(
            $@"SELECT COUNT(*) FROM (
                   SELECT TOP 1 D_Archivage
                   FROM ({unions}) u
                   WHERE D_Debut NOT IN ('17530101','19000101')
                     AND D_Fin   NOT IN ('17530101','19000101')
                   ORDER BY Idx DESC
               ) y
               WHERE D_Archivage = 0", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Exact match: a count of 2 is false, and a failure maps to 0, also false.
    /// </summary>
    private async Task<bool> CountIsOneAsync(string sql, CancellationToken ct) =>
        (await ScalarIntAsync(sql, ct, 0).ConfigureAwait(false)) == 1;

    /// <summary>
    /// Null results and exceptions both return fallback; the default int.MinValue lets callers tell
    /// "no value" from a real 0 or a negative month difference.
    /// </summary>
    private async Task<int> ScalarIntAsync(string sql, CancellationToken ct, int fallback = int.MinValue)
    {
        try
        {
            object? v = await _sql.ScalarAsync(Name, sql, null, ct).ConfigureAwait(false);
            return v == null ? fallback : Convert.ToInt32(v);
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Counts views with that name in Schema; a null result or a failure gives false.
    /// </summary>
    private async Task<bool> ViewExistsAsync(string view, CancellationToken ct)
    {
        try
        {
            object? v = await _sql.ScalarAsync(Name,
                @"SELECT COUNT(*) FROM sys.views v
                  JOIN sys.schemas s ON s.schema_id = v.schema_id
                  WHERE v.name = @v AND s.name = @schema",
                new[] { SqlExecutor.P("@v", view), SqlExecutor.P("@schema", Schema) }, ct).ConfigureAwait(false);
            return v != null && Convert.ToInt32(v) > 0;
        }
        catch { return false; }
    }

    public override string ToString() => Name;
}

/// <summary>
/// The flags are independent, so a database can match several types while Primary names exactly
/// one.
/// </summary>
public sealed record SageClassification(
    bool Sage100, bool ArchiveSage100, bool Paie, bool ArchivePaie,
    bool BiReporting, bool GestionProduction, bool Sage1000, bool Autre,
    SageDatabaseType Primary)
{
    /// <summary>
    /// Enum values without a case match nothing.
    /// </summary>
    public bool Matches(SageDatabaseType type) => type switch
    {
        SageDatabaseType.Sage100           => Sage100,
        SageDatabaseType.ArchiveSage100    => ArchiveSage100,
        SageDatabaseType.Paie              => Paie,
        SageDatabaseType.ArchivePaie       => ArchivePaie,
        SageDatabaseType.BiReporting       => BiReporting,
        SageDatabaseType.GestionProduction => GestionProduction,
        SageDatabaseType.Sage1000          => Sage1000,
        SageDatabaseType.Autre             => Autre,
        _ => false
    };

    /// <summary>
    /// Follows Primary only, ignoring the other flags.
    /// </summary>
    public string Label => Primary switch
    {
        SageDatabaseType.Sage100           => "Sage 100",
        SageDatabaseType.ArchiveSage100    => "Archive Sage 100",
        SageDatabaseType.Paie              => "Sage Paie",
        SageDatabaseType.ArchivePaie       => "Archive Sage Paie",
        SageDatabaseType.BiReporting       => "Sage BI Reporting",
        SageDatabaseType.GestionProduction => "Sage Gestion de production",
        SageDatabaseType.Sage1000          => "Sage 1000",
        SageDatabaseType.Autre             => "Autre",
        _ => "Inconnu"
    };
}

/// <summary>
/// Instance SQL Server Sage — racine de la découverte des bases.
/// </summary>
public sealed class SageServer
{
    private readonly SqlExecutor _sql;
    /// <summary>
    /// Emptied and refilled by every ListDatabasesAsync call.
    /// </summary>
    private readonly List<SageDatabase> _databases = new();

    /// <summary>
    /// Default account, kept when the server name has no instance part or when the lookup fails.
    /// </summary>
    public string ServiceAccount { get; private set; } = @"NT Service\MSSQLSERVER";

    public SageServer(SqlExecutor sql) => _sql = sql;

    public SqlExecutor Sql => _sql;
    public ConnectionConfig Config => _sql.Factory.Config;
    public IReadOnlyList<SageDatabase> Databases => _databases;

    /// <summary>
    /// Resolves the service account first, then replaces the database list.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await DiscoverServiceAccountAsync(ct).ConfigureAwait(false);
        await ListDatabasesAsync(ct).ConfigureAwait(false);
    }

    public async Task ListDatabasesAsync(CancellationToken ct = default)
    {
        _databases.Clear();
        // Shared mode: every entry takes the shared database as Name, and its CompanyName and
        // Schema come from the companies row.
        if (Config.Spc)
        {
            var dt = await _sql.QueryAsync(Config.SpcDatabase, "SELECT name, schemaName FROM cbase.companies ORDER BY name", null, ct).ConfigureAwait(false);
            foreach (DataRow r in dt.Rows)
                _databases.Add(new SageDatabase(_sql, Config.SpcDatabase, (string)r["name"], (string)r["schemaName"]));
        }
        else
        {
            // database_id above 4 skips the built-in system databases; each remaining database
            // uses its own name as company name and schema dbo.
            var dt = await _sql.QueryAsync("master", "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name", null, ct).ConfigureAwait(false);
            foreach (DataRow r in dt.Rows)
            {
                string name = (string)r["name"];
                _databases.Add(new SageDatabase(_sql, name, name, "dbo"));
            }
        }
    }

    /// <summary>
    /// Case-insensitive; returns the first match or null.
    /// </summary>
    public SageDatabase? GetByName(string name) =>
        _databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True only when master lists a login with that exact name; a null result or any error gives
    /// false.
    /// </summary>
    public async Task<bool> IsSysAdminAsync(CancellationToken ct = default)
    {
        try
        {
            object? v = await _sql.ScalarAsync("master",
                "SELECT COUNT(*) FROM sys.syslogins WHERE name='APPL_CBASE'", null, ct).ConfigureAwait(false);
            return v != null && Convert.ToInt32(v) > 0;
        }
        catch { return false; }
    }

    private async Task DiscoverServiceAccountAsync(CancellationToken ct)
    {
        // Reset first so a failed lookup never keeps an account from an earlier connection.
        ServiceAccount = @"NT Service\MSSQLSERVER";
        try
        {
            // instance : <host>\<NOM>
            int i = Config.ServerName.IndexOf('\\');
            if (i < 0) return;
            // E.g. HOST\NAME gives instance NAME, which is looked up as service 'SQL Server
            // (NAME)'.
            string instance = Config.ServerName[(i + 1)..];
            object? v = await _sql.ScalarAsync("master",
                "SELECT service_account FROM sys.dm_server_services WHERE servicename=@s",
                new[] { SqlExecutor.P("@s", "SQL Server (" + instance + ")") }, ct).ConfigureAwait(false);
            // Only a non-empty string replaces the default.
            if (v is string s && s.Length > 0) ServiceAccount = s;
        }
        catch { }
    }
}
