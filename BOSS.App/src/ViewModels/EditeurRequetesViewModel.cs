using System.Collections;
using System.Collections.Frozen;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using BOSS.App.Controls;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;

namespace BOSS.App.ViewModels
{
    public partial class EditeurRequetesViewModel : ViewModelBase
    {
        private readonly SageDatabase _db;
        private static AppSession Session => AppSession.Current;
        public override string HelpKey => "editeurrequetes";
        public string Schema => _db.Schema;

        /// <summary>Mots-clés T-SQL nommés (la complétion expose aussi les fonctions intégrées).</summary>
        public static readonly string[] Keywords = (
            new[]
            {
                "SELECT","FROM","WHERE","GROUP","BY","HAVING","ORDER","ASC","DESC","TOP","DISTINCT",
                "AS","WITH","INSERT","INTO","VALUES","UPDATE","SET","DELETE","TRUNCATE","MERGE","OUTPUT",
                "UNION","ALL","EXCEPT","INTERSECT","JOIN","INNER","LEFT","RIGHT","FULL","OUTER","CROSS",
                "APPLY","ON","AND","OR","NOT","IN","IS","NULL","LIKE","BETWEEN","EXISTS","ANY","SOME",
                "CASE","WHEN","THEN","ELSE","END","IIF","OVER","PARTITION","ROWS","RANGE",
                "DECLARE","BEGIN","COMMIT","ROLLBACK","TRANSACTION","TRAN","RETURN","IF","WHILE",
                "EXEC","EXECUTE","CREATE","ALTER","DROP","TABLE","VIEW","INDEX","PROCEDURE","FUNCTION",
                "TRIGGER","PRIMARY","KEY","FOREIGN","REFERENCES","CONSTRAINT","DEFAULT","IDENTITY",
                "UNIQUE","CHECK","COLLATE","CAST","CONVERT","TRY_CAST","TRY_CONVERT","PARSE","TRY_PARSE",
                // Fonctions les plus usuelles
                "ISNULL","COALESCE","NULLIF","COUNT","COUNT_BIG","SUM","AVG","MIN","MAX","STDEV","VAR","GROUPING",
                "ROW_NUMBER","RANK","DENSE_RANK","NTILE","LAG","LEAD","FIRST_VALUE","LAST_VALUE",
                "GETDATE","GETUTCDATE","SYSDATETIME","SYSUTCDATETIME","SYSDATETIMEOFFSET","CURRENT_TIMESTAMP",
                "DATEADD","DATEDIFF","DATEDIFF_BIG","DATEPART","DATENAME","DATEFROMPARTS","DATETIMEFROMPARTS",
                "DATETIME2FROMPARTS","TIMEFROMPARTS","DATETIMEOFFSETFROMPARTS","EOMONTH","DATETRUNC","DAY","MONTH","YEAR",
                "ISDATE","SWITCHOFFSET","TODATETIMEOFFSET","ASCII","CHAR","NCHAR","UNICODE","CHARINDEX","PATINDEX",
                "LEN","DATALENGTH","LTRIM","RTRIM","TRIM","LOWER","UPPER","REPLACE","REPLICATE","REVERSE",
                "SPACE","STUFF","SUBSTRING","STR","QUOTENAME","CONCAT","CONCAT_WS","STRING_AGG","STRING_SPLIT",
                "STRING_ESCAPE","TRANSLATE","SOUNDEX","DIFFERENCE","FORMAT",
                "ROUND","ABS","CEILING","FLOOR","POWER","SQRT","SIGN","SQUARE","RAND"
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        [ObservableProperty] private string _query = "";
        [ObservableProperty] private DataView? _result;
        [ObservableProperty] private string _statusText = "";
        [ObservableProperty] private bool _canExport;

        // ===== Complétion =====

        private readonly HashSet<string> _tables = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Case-insensitive keys let typed table names match regardless of the case stored in the
        /// catalog.
        /// </summary>
        private readonly Dictionary<string, List<string>> _columnsByTable = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _allColumns = new(); // colonnes distinctes, triées

        public EditeurRequetesViewModel(SageDatabase db)
        {
            _db = db;
            Title = "Éditeur de requêtes";
            Subtitle = $"Base {db.Name} — coloration & complétion";
        }

        public override async Task InitializeAsync()
        {
            try
            {
                // Clearing first lets a repeated initialization start over instead of adding
                // duplicates. If a query fails, the catch keeps whatever was loaded up to that
                // point.
                _tables.Clear();
                _columnsByTable.Clear();
                _allColumns.Clear();

                foreach (var t in await _db.GetTablesAsync())
                    _tables.Add(t);

                // Ordering by column_id keeps each table's list in definition order. _allColumns
                // is sorted separately below.
                var cols = await Session.Sql.QueryAsync(_db.Name, """
                    SELECT t.name AS T, c.name AS C
                    FROM sys.columns c
                    JOIN sys.tables t   ON c.object_id = t.object_id
                    JOIN sys.schemas s  ON t.schema_id = s.schema_id
                    WHERE s.name = @s
                    ORDER BY t.name, c.column_id
                    """, new[] { BOSS.Core.Data.SqlExecutor.P("@s", _db.Schema) });

                // The set merges column names shared by several tables, ignoring case.
                var all = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow r in cols.Rows)
                {
                    string t = (string)r["T"];
                    string c = (string)r["C"];
                    if (!_columnsByTable.TryGetValue(t, out var list))
                        _columnsByTable[t] = list = new List<string>();
                    list.Add(c);
                    all.Add(c);
                }
                _allColumns.AddRange(all);
            }
            catch { /* la complétion reste utilisable sans métadonnées */ }
        }

        private static bool IsIdent(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>Calcule les suggestions au pied d'une frappe (point de qualification > alias > FROM > partout).</summary>
        public (int Start, IReadOnlyList<SqlCompletionItem>) BuildCompletions(string text, int caret)
        {
            // An out-of-range caret yields no suggestions instead of an index exception.
            if (caret < 0 || caret > text.Length)
                return (caret, Array.Empty<SqlCompletionItem>());

            // Walk back over identifier characters to the start of the word being completed, which
            // is returned as Start. With the caret after "SELECT CO", s points at "C" and partial
            // is "CO".
            int s = caret;
            while (s > 0 && IsIdent(text[s - 1])) s--;
            string partial = text[s..caret];

            char dotBefore = s > 0 ? text[s - 1] : '\0';
            if (dotBefore == '.')
            {
                int qualEnd = s - 1;
                int qualStart = qualEnd;
                while (qualStart > 0 && IsIdent(text[qualStart - 1])) qualStart--;
                string qual = text[qualStart..qualEnd];

                var cols = ResolveColumns(text, qual);
                if (cols != null) return (s, FilterColumns(cols, partial));
                // A qualifier equal to the schema means a table name follows, so tables are
                // offered without repeating the schema.
                if (string.Equals(qual, Schema, StringComparison.OrdinalIgnoreCase))
                    return (s, FilterTables(partial, withSchema: false));
                return (s, Array.Empty<SqlCompletionItem>());
            }

            string prev = PrevToken(text, s);
            bool afterFrom = prev == "FROM" || prev == "JOIN" || prev == "UPDATE" || prev == "INTO";

            // After FROM/JOIN/UPDATE/INTO, tables are listed even with nothing typed. Elsewhere an
            // empty prefix offers nothing.
            if (afterFrom)
                return (s, FilterTables(partial, withSchema: true));

            if (partial.Length == 0)
                return (s, Array.Empty<SqlCompletionItem>());

            // Par défaut : mots-clés + colonnes des tables de la requête + tables (schéma), puis toutes colonnes.
            var list = new List<SqlCompletionItem>();
            list.AddRange(FilterKeywords(partial));
            // Columns already offered with their tables are skipped when the full column list is
            // appended, so none appears twice.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (col, tbls) in ReferencedColumns(text))
            {
                if (!col.StartsWith(partial, StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(new SqlCompletionItem(col, col, $"Colonne — {tbls}", 4));
                seen.Add(col);
            }
            list.AddRange(FilterTables(partial, withSchema: true));
            list.AddRange(FilterColumns(_allColumns.Where(c => !seen.Contains(c)), partial));
            // The 200 cap applies to the combined list. Keywords and referenced columns, added
            // first, are kept ahead of tables and the remaining columns.
            return (s, list.Take(200).ToList());
        }

        /// <summary>
        /// Returns the identifier just before pos, uppercased, after skipping whitespace. It
        /// returns empty when the nearest non-space character is punctuation, so "FROM A, " does
        /// not count as following FROM.
        /// </summary>
        private static string PrevToken(string text, int pos)
        {
            int e = pos - 1;
            while (e >= 0 && char.IsWhiteSpace(text[e])) e--;
            int end = e + 1;
            while (e >= 0 && IsIdent(text[e])) e--;
            return end > e + 1 ? text[(e + 1)..end].ToUpperInvariant() : "";
        }

        /// <summary>Colonnes des tables référencées via FROM/JOIN/UPDATE/INTO.</summary>
        private IEnumerable<(string Col, string Tables)> ReferencedColumns(string text)
        {
            // Plusieurs tables peuvent partager un nom de colonne : on les regroupe toutes sous le même nom.
            var groups = new SortedDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Only names found among this schema's tables contribute, and any schema prefix in the
            // text is not checked. Columns come out sorted by name, each with every referenced
            // table that has it, without repeats.
            foreach (Match tm in AliasRef.Matches(text))
            {
                if (!_columnsByTable.TryGetValue(tm.Groups["t"].Value, out var cols)) continue;
                string tbl = tm.Groups["t"].Value;
                foreach (var col in cols)
                {
                    if (!groups.TryGetValue(col, out var tables)) groups[col] = tables = new List<string>();
                    if (!tables.Contains(tbl, StringComparer.OrdinalIgnoreCase)) tables.Add(tbl);
                }
            }
            foreach (var (col, tables) in groups)
                yield return (col, string.Join(", ", tables));
        }

        /// <summary>
        /// A real table name wins over an alias of the same name. Among aliases, the first match in
        /// the text wins. It returns null when nothing resolves, which lets the caller try the
        /// schema.
        /// </summary>
        private List<string>? ResolveColumns(string text, string qualifier)
        {
            if (_columnsByTable.TryGetValue(qualifier, out var direct)) return direct;
            foreach (Match m in AliasRef.Matches(text))
            {
                string alias = m.Groups["a"].Value;
                if (alias.Length > 0 && !NotAlias.Contains(alias)
                    && string.Equals(alias, qualifier, StringComparison.OrdinalIgnoreCase)
                    && _columnsByTable.TryGetValue(m.Groups["t"].Value, out var cols))
                    return cols;
            }
            return null;
        }

        /// <summary>
        /// At most 200 tables are listed. withSchema only changes the inserted text and its label.
        /// </summary>
        private IReadOnlyList<SqlCompletionItem> FilterTables(string partial, bool withSchema)
            => _tables.Where(t => t.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
                      .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                      .Take(200)
                      .Select(t => new SqlCompletionItem(
                          withSchema ? $"{Schema}.{t}" : t,
                          t,
                          withSchema ? $"Table — insère {Schema}.{t}" : "Table",
                          1))
                      .ToList();

        private static IReadOnlyList<SqlCompletionItem> FilterColumns(IEnumerable<string> cols, string partial)
            => cols.Where(c => c.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
                   .Take(200)
                   .Select(c => new SqlCompletionItem(c, c, "Colonne", 2))
                   .ToList();

        private static IReadOnlyList<SqlCompletionItem> FilterKeywords(string partial)
            => Keywords.Where(k => k.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
                       .Select(k => new SqlCompletionItem(k, k, "Mot-clé SQL", 3))
                       .ToList();

        // ===== Exécution & export =====

        [RelayCommand]
        private async Task Execute()
        {
            if (string.IsNullOrWhiteSpace(Query)) return;
            IsBusy = true;
            // The previous result and _table are cleared before running, so a failed query leaves
            // nothing to export.
            Result = null;
            _table = null;
            CanExport = false;
            StatusText = "";
            try
            {
                var r = await Session.Sql.RunAsync(_db.Name, Query);
                if (r.HasTable)
                {
                    var table = r.Table!;
                    ConvertBinaryColumnsToHex(table);
                    _table = table;
                    Result = table.DefaultView;
                    StatusText = $"Nb de lignes : {table.Rows.Count}";
                    // Export is enabled only for a non-empty result.
                    CanExport = table.Rows.Count > 0;
                }
                else
                {
                    // A negative count means no row count applies, so a generic message replaces
                    // "-1 ligne(s)".
                    StatusText = r.RecordsAffected >= 0
                        ? $"{r.RecordsAffected} ligne(s) affectée(s)."
                        : "Instruction exécutée.";
                }
            }
            catch (Exception ex) { Dialogs.Error(ex.Message, "Erreur"); }
            finally { IsBusy = false; }
        }

        [RelayCommand]
        private void Export()
        {
            if (_table == null) return;
            var path = Dialogs.SaveFile("Fichier texte (tabulation)|*.txt|Fichier CSV (point-virgule)|*.csv", "txt", "Exporter le résultat");
            if (path == null) return;
            try
            {
                // Only a .csv extension, in any case, selects the semicolon. Every other path gets
                // a tab.
                var sep = Path.GetExtension(path).ToUpperInvariant() == ".CSV" ? ";" : "\t";
                var cols = _table.Columns.Cast<DataColumn>().ToArray();
                // A value holding the separator, a quote or a line break is quoted, its quotes doubled.
                string Cell(string v) => v.IndexOfAny([sep[0], '"', '\r', '\n']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
                var sb = new StringBuilder();
                sb.AppendLine(string.Join(sep, cols.Select(c => Cell(c.ColumnName))));
                // Rows come from the hex-converted table, so binary columns export as the same
                // truncated hex text shown on screen.
                foreach (DataRow r in _table.Rows)
                    sb.AppendLine(string.Join(sep, cols.Select(c => Cell(r[c]?.ToString() ?? ""))));
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                Dialogs.Info("Exportation réussie.", "Succès");
            }
            catch (Exception ex) { Dialogs.Error("Erreur lors de l'exportation : " + ex.Message, "BOSS"); }
        }

        // Dernier résultat tabulaire, source de l'export.
        private DataTable? _table;

        [RelayCommand]
        private void QualifyTables()
        {
            if (string.IsNullOrWhiteSpace(Query)) return;
            Query = AddSchemaPrefix(Query, _db.Schema);
        }

        /// <summary>Ajoute le schéma aux noms de tables nus qui suivent FROM/JOIN/UPDATE/INTO.</summary>
        private static string AddSchemaPrefix(string query, string schema) =>
            TableRef.Replace(query, m =>
            {
                // Group 3 is the table reference, and one that already contains a dot is left as
                // is. Groups 1 and 2 keep the keyword's case and the original spacing, so "from
                // F_X a" becomes "from  {schema}.F_X a". References starting with "(" or with a
                // non-word character such as "#" never match and stay unchanged.
                string name = m.Groups[3].Value;
                return name.Contains('.') ? m.Value : $"{m.Groups[1].Value}{m.Groups[2].Value}{schema}.{name}";
            });

        /// <summary>Remplace les colonnes brutes (timestamp / varbinary) par leur forme hexadécimale.</summary>
        private static void ConvertBinaryColumnsToHex(DataTable dt)
        {
            // ToList takes a snapshot of the binary columns first, because the loop adds and
            // removes columns in the same collection.
            foreach (var col in dt.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(byte[])).ToList())
            {
                string name = col.ColumnName;
                int index = col.Ordinal;
                // The copy gets a temporary name because the original column still holds the name.
                // It takes over the name only after the original is removed.
                var hex = new DataColumn(name + "__hex", typeof(string));
                dt.Columns.Add(hex);
                foreach (DataRow row in dt.Rows)
                    row[hex] = row[col] is byte[] b ? ToHex(b) : "";
                dt.Columns.Remove(col);
                hex.ColumnName = name;
                // This restores the original position. Otherwise the hex column would stay last
                // after Add.
                hex.SetOrdinal(index);
            }
        }

        /// <summary>
        /// At most 32 bytes are shown. An 8-byte value gives "0x" plus 16 hex digits. A 40-byte
        /// value gives "0x", 64 hex digits and "… (40 octets)".
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            int shown = Math.Min(bytes.Length, 32);
            string h = "0x" + Convert.ToHexString(bytes, 0, shown);
            return bytes.Length > 32 ? $"{h}… ({bytes.Length} octets)" : h;
        }

        /// <summary>
        /// AliasRef can capture these words as an alias right after a table name, as in "FROM T
        /// WHERE". This set keeps them from ever resolving as aliases.
        /// </summary>
        private static readonly HashSet<string> NotAlias = new(StringComparer.OrdinalIgnoreCase)
        { "INNER","LEFT","RIGHT","OUTER","FULL","CROSS","JOIN","ON","WHERE","GROUP","ORDER","HAVING","UNION","SET","AS","VALUES" };

        // FROM|JOIN|UPDATE|INTO  [schéma.]table  [AS] [alias]
        private static readonly Regex AliasRef = new(
            @"\b(?:FROM|JOIN|UPDATE|INTO)\s+(?:\[?\w+\]?\.)?\[?(?<t>\w+)\]?(?:\s+(?:AS\s+)?(?<a>\w+))?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // (FROM|JOIN|UPDATE|INTO) + espaces + [schéma.]table  — sous-requêtes ignorées.
        private static readonly Regex TableRef = new(
            @"\b(FROM|JOIN|UPDATE|INTO)\b(\s+)(?!\()(\[?\w+\]?(?:\.\[?\w+\]?)?)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
