using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Simple.ControlLibrary.DatabaseControl;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Reads rows from an ODBC table or custom select, hands them out one at a time as text, and
    /// can flag each one processed by writing back to the same table. InitSource must run before
    /// MoveNext, CurrentRow or MarkProcessed.
    /// </summary>
    public sealed class OdbcDataRowSource : IDataRowSource, IDisposable, ILineItemSource
    {
        // ADO DataTypeEnum values: adInteger = 3, adBoolean = 11.
        private const int AdoInteger = 3;
        private const int AdoBoolean = 11;

        private const int ConnectTimeoutSeconds = 30;

        /// <summary>
        /// The table a custom select reads, as the select writes it: the name after its FROM,
        /// quoted parts included.
        /// </summary>
        private static readonly Regex CustomSelectTable =
            new Regex(@"\bFROM\s+((?:\[[^\]]*\]|""[^""]*""|`[^`]*`|[^\s,;()\[\]""`])+)", RegexOptions.IgnoreCase);

        private readonly DataFromOdbcSettings _settings;
        private readonly string _jobFilePath;

        private TableRowReader _reader;
        private List<Dictionary<string, string>> _rows;

        /// <summary>
        /// The same rows as <see cref="_rows"/>, kept with their native values so a paired write can key
        /// an UPDATE on what came out - see <see cref="MarkProcessed"/>.
        /// </summary>
        private List<Dictionary<string, object>> _typedRows;
        /// <summary>
        /// Starts before the first row, so the first MoveNext lands on index 0.
        /// </summary>
        private int _index = -1;

        private string _progressField = string.Empty;
        private string _processedValue = string.Empty;
        private int _progressFieldType;
        private bool _canMarkProcessed;
        private Action<string> _log = _ => { };

        /// <summary>
        /// Pairs each row the engine hands out with its position in <see cref="_rows"/>, so
        /// <see cref="MarkProcessed"/> can find the matching native values again.
        /// </summary>
        private readonly Dictionary<IReadOnlyDictionary<string, string>, int> _rowOrdinals
            = new Dictionary<IReadOnlyDictionary<string, string>, int>();

        /// <summary>
        /// A null job file path becomes empty, so job-relative tokens in the connection string
        /// resolve against nothing.
        /// </summary>
        public OdbcDataRowSource(DataFromOdbcSettings settings, string jobFilePath = null)
        {
            this._settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this._jobFilePath = jobFilePath ?? string.Empty;
        }

        public Action<string> Log
        {
            get { return this._log; }
            // A null logger is replaced by one that does nothing, so calls to the log never need a
            // null check.
            set { this._log = value ?? (_ => { }); }
        }

        public void InitSource(DataSourceOptions options)
        {
            options = options ?? new DataSourceOptions();
            this.EnsureConnected();

            var parameters = new List<object>();
            var sql = this.BuildSelect(options, parameters);

            // The rows are read once here, so rows added to the table after this call are not seen
            // until the next InitSource.
            this._typedRows = this._reader.ReadRowsTyped(sql, parameters.ToArray());

            this._rows = new List<Dictionary<string, string>>(this._typedRows.Count);
            this._rowOrdinals.Clear();
            for (int i = 0; i < this._typedRows.Count; i++)
            {
                var text = TableRowReader.ToText(this._typedRows[i]);
                this._rows.Add(text);
                // The key is the text dictionary itself, compared by reference, so only the exact
                // instance handed out through CurrentRow finds its ordinal again; an equal copy
                // does not.
                this._rowOrdinals[text] = i;
            }
            this._index = -1;

            this._progressField = options.ProgressField;
            this._processedValue = options.ProcessedValue;
            this._progressFieldType = options.ProgressFieldType;
            // Marking is only possible for ChangeValue with a progress field; for every other
            // process type MarkProcessed returns without writing.
            this._canMarkProcessed = options.ProcessType == RecordProcessType.ChangeValue
                                    && !string.IsNullOrEmpty(this._progressField);
        }

        private string BuildConnectionString()
        {
            var connectionString = PathTokens.ResolveJobPath(this._settings.ConnectionString, this._jobFilePath);

            if (!string.IsNullOrEmpty(this._settings.UserId))
            {
                // Credentials are appended last, so a UID or PWD already inside the connection
                // string comes before these.
                connectionString += $";UID={this._settings.UserId};PWD={this._settings.Password}";
            }
            return connectionString;
        }

        private void EnsureConnected()
        {
            // One connection is opened lazily and reused by InitSource and GetLineItems until
            // Dispose.
            if (this._reader != null)
            {
                return;
            }
            this._reader = TableRowReader.Open(this.BuildConnectionString(), ConnectTimeoutSeconds);
        }

        /// <summary>
        /// Assembles the query. Values go in as {0}, {1}, ... placeholders bound to
        /// <paramref name="parameters"/>, and identifiers are quoted by <see cref="TableRowReader.Quote"/>.
        /// </summary>
        private string BuildSelect(DataSourceOptions options, List<object> parameters)
        {
            var select = this._settings.UseCustomSelect
                ? this._settings.SelectString
                : this._reader.BuildSelectAll(this._settings.SelectString);

            switch (options.ProcessType)
            {
                case RecordProcessType.ChangeValue:
                    // ChangeValue selects only rows still holding the unprocessed value, so rows
                    // marked by an earlier run drop out of the next one.
                    return $"{select} WHERE {this.BuildChangeValueFilter(options, parameters)}";

                case RecordProcessType.TrackProgressByValue:
                    var progressField = this._reader.Quote(options.ProgressField);
                    // The placeholder number is the parameter's position, so it must be taken
                    // before the value is added: with no parameters yet this gives {0}.
                    var placeholder = "{" + parameters.Count + "}";
                    parameters.Add(options.CurrentProgress ?? string.Empty);
                    // Rows come back in ascending progress order above the last value seen, so a
                    // run resumes after where the previous one stopped.
                    return $"{select} WHERE {progressField} > {placeholder} ORDER BY {progressField} ASC";

                default:
                    return select;
            }
        }

        private string BuildChangeValueFilter(DataSourceOptions options, List<object> parameters)
        {
            var field = this._reader.Quote(options.ProgressField);

            // A boolean flag is compared against a literal 0 rather than a parameter. An
            // unprocessed value of "0" or one containing "false" in any case selects the false
            // rows; anything else, including empty, selects the true ones.
            if (options.ProgressFieldType == AdoBoolean)
            {
                var unprocessed = options.UnprocessedValue ?? string.Empty;
                if (unprocessed.IndexOf("false", StringComparison.OrdinalIgnoreCase) >= 0
                    || unprocessed == "0")
                {
                    return $"{field} = 0";
                }
                return $"{field} <> 0";
            }

            var placeholder = "{" + parameters.Count + "}";
            object value = options.UnprocessedValue ?? string.Empty;
            // An integer column gets the unprocessed value as a number when it parses; otherwise
            // it is bound as the text it was given.
            if (options.ProgressFieldType == AdoInteger
                && int.TryParse(options.UnprocessedValue, out var intValue))
            {
                value = intValue;
            }
            parameters.Add(value);
            return $"{field} = {placeholder}";
        }

        public bool MoveNext()
        {
            this._index++;
            // Always advances, so after the end further calls keep returning false and CurrentRow
            // stays null.
            return this._rows != null && this._index < this._rows.Count;
        }

        public IReadOnlyDictionary<string, string> CurrentRow =>
            (this._rows == null || this._index < 0 || this._index >= this._rows.Count)
                ? null
                : this._rows[this._index];

        /// <summary>
        /// Reads the rows of this source's table whose <paramref name="matchField"/> equals
        /// <paramref name="matchValue"/>.
        /// </summary>
        public List<IReadOnlyDictionary<string, string>> GetLineItems(string matchField, string matchValue)
        {
            this.EnsureConnected();

            // Always reads the whole table, the one a custom select names when the step uses one.
            string sql = "SELECT * FROM " + this.TableSql()
                + $" WHERE {this._reader.Quote(matchField)} = {{0}}";

            var rows = this._reader.ReadRows(sql, matchValue ?? string.Empty);

            var result = new List<IReadOnlyDictionary<string, string>>(rows.Count);
            foreach (var row in rows)
            {
                result.Add(row);
            }
            return result;
        }

        public void MarkProcessed(IReadOnlyDictionary<string, string> row, bool succeeded)
        {
            if (!this._canMarkProcessed || row == null)
            {
                return;
            }

            // A failed row keeps its unprocessed value, so the next run picks it up again.
            if (!succeeded)
            {
                // Leave the record to be retried next run.
                return;
            }

            if (!this._rowOrdinals.TryGetValue(row, out var ordinal))
            {
                this._log($"Cannot mark a row processed in {this._settings.SelectString}: it did not come from this data source.");
                return;
            }

            // The WHERE is built from the typed values rather than the text copy, so each column
            // compares in its own type.
            var originalValues = this._typedRows[ordinal];

            var parameters = new List<object>();
            var sql = new StringBuilder("UPDATE ").Append(this.TableSql())
                .Append(" SET ").Append(this._reader.Quote(this._progressField)).Append(" = {0}");
            // The flag column needs its new value in the column's own type, so the placeholder takes a
            // value rather than the text it arrived as - otherwise a boolean or number column would be
            // given a quoted string.
            parameters.Add(this.CoerceProgressValue(this._processedValue));

            var where = new StringBuilder();
            foreach (var column in originalValues)
            {
                // Binary columns are left out of the match, so two rows differing only in binary
                // data both get updated.
                if (!IsComparable(column.Value))
                {
                    continue;
                }

                if (where.Length > 0)
                {
                    where.Append(" AND ");
                }
                var name = this._reader.Quote(column.Key);
                // NULL columns need IS NULL, because "= NULL" never matches in SQL.
                if (column.Value == null || column.Value == DBNull.Value)
                {
                    where.Append(name).Append(" IS NULL");
                }
                else
                {
                    where.Append(name).Append(" = {").Append(parameters.Count).Append('}');
                    parameters.Add(column.Value);
                }
            }

            // With no comparable columns the WHERE would be empty and the UPDATE would hit every
            // row of the table.
            if (where.Length == 0)
            {
                this._log($"Cannot mark a row processed in {this._settings.SelectString}: none of its columns can be compared back to identify it.");
                return;
            }

            sql.Append(" WHERE ").Append(where);

            var updated = this._reader.ExecuteNonQuery(sql.ToString(), parameters.ToArray());
            if (updated == 0)
            {
                this._log($"Warning: marking a row processed in {this._settings.SelectString} matched no rows, so it will be processed again on the next run.");
            }
        }

        /// <summary>
        /// The table as SQL text: the one a custom select names, as written there, or else the
        /// step's table name, quoted.
        /// </summary>
        private string TableSql() => this._settings.UseCustomSelect
            ? CustomSelectTable.Match(this._settings.SelectString).Groups[1].Value
            : this._reader.QuoteTable(this._settings.SelectString);

        /// <summary>
        /// Whether a column can be put back into a parameter as itself; binary columns are left out.
        /// </summary>
        private static bool IsComparable(object value) => !(value is byte[]);

        private object CoerceProgressValue(string value)
        {
            // An empty processed value writes NULL into the flag column.
            if (string.IsNullOrEmpty(value))
            {
                return DBNull.Value;
            }
            switch (this._progressFieldType)
            {
                case AdoInteger when int.TryParse(value, out var intValue):
                    return intValue;

                case AdoBoolean when bool.TryParse(value, out var boolValue):
                    return boolValue;

                // A boolean text that is not "true" or "false" counts as true unless it is exactly
                // "0".
                case AdoBoolean:
                    return value != "0";
            }
            return value;
        }

        public void Dispose()
        {
            if (this._reader != null)
            {
                this._reader.Dispose();
                this._reader = null;
            }
        }
    }
}
