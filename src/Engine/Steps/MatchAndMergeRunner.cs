/*
 * Copies mapped columns from one ODBC step's rows into another ODBC step's table. Both steps'
 * settings are looked up by name, and both connections stay open for the whole run. The match
 * step's rows are indexed by the text of their match field. Each merge row whose merge-field text
 * finds an entry gets one UPDATE through the merge connection. That UPDATE identifies the row by
 * its own read values, so no key column is needed. Rows with no key or no match are counted and
 * reported in the closing log line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using Simple.ControlLibrary.DatabaseControl;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Copies fields from the rows of one data source into the rows of another whose match fields
    /// hold the same value.
    /// </summary>
    public static class MatchAndMergeRunner
    {
        /// <summary>
        /// Used as the connection timeout for both readers.
        /// </summary>
        private const int ConnectTimeoutSeconds = 30;

        public static void Run(MatchAndMergeSettings settings, RunContext context)
        {
            // Both named steps are read as ODBC read-step settings, so their connection,
            // credentials and table or select text are reused here.
            var matchSettings = context.FindStep(settings.MatchSource).TypeDataAs<DataFromOdbcSettings>();
            var mergeSettings = context.FindStep(settings.MergeSource).TypeDataAs<DataFromOdbcSettings>();

            // Checked before any connection opens. Only the merge side needs a plain table name;
            // the match side may still use a custom select.
            if (mergeSettings.UseCustomSelect)
            {
                throw new InvalidOperationException(
                    $"Match and Merge cannot write back to \"{settings.MergeSource}\" because that step uses a " +
                    $"custom selection string rather than a table name, so there is no table to update.");
            }

            using (var matchReader = OpenReader(matchSettings, context))
            using (var mergeReader = OpenReader(mergeSettings, context))
            {
                // All match rows are read into memory before the merge side is read.
                var matchRows = matchReader.ReadRowsTyped(SelectSql(matchReader, matchSettings));

                // First match wins, compared case-insensitively on the value's invariant text.
                var byMatchField = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in matchRows)
                {
                    // The key is null when the match field is unset or absent from the row, and
                    // such rows are skipped. A DB null gives an empty key, which can still match.
                    var key = TextOf(row, settings.MatchField);
                    if (key != null && !byMatchField.ContainsKey(key))
                    {
                        // For duplicates, the row read first is kept: two match rows with "A"
                        // leave only the first in the index.
                        byMatchField[key] = row;
                    }
                }

                var mergeRows = mergeReader.ReadRowsTyped(SelectSql(mergeReader, mergeSettings));

                var written = 0;
                var unmatched = 0;
                foreach (var mergeRow in mergeRows)
                {
                    var key = TextOf(mergeRow, settings.MergeField);
                    if (key == null)
                    {
                        unmatched++;
                        continue;
                    }
                    if (!byMatchField.TryGetValue(key, out var matchRow))
                    {
                        unmatched++;
                        continue;
                    }

                    // SelectString is a table name here because custom selects were rejected
                    // above. A row whose update is skipped or hits nothing counts as neither
                    // written nor unmatched.
                    if (UpdateRow(mergeReader, mergeSettings.SelectString, mergeRow, matchRow, settings.Mappings, context.Log))
                    {
                        written++;
                    }
                }

                // For example, 10 merge rows with 6 updated and 3 unmatched log "6 of 10 row(s)
                // updated ... (3 had no matching row)".
                context.Log($"{written} of {mergeRows.Count} row(s) updated in {mergeSettings.SelectString}" +
                            (unmatched > 0 ? $" ({unmatched} had no matching row)" : string.Empty));
            }
        }

        /// <summary>
        /// A custom select is used as written; otherwise the reader builds a select of all columns
        /// from the named table.
        /// </summary>
        private static string SelectSql(TableRowReader reader, DataFromOdbcSettings settings) =>
            settings.UseCustomSelect ? settings.SelectString : reader.BuildSelectAll(settings.SelectString);

        /// <summary>
        /// A value as text - <see cref="DBNull"/> as empty, a name that is absent or null as <c>null</c>.
        /// </summary>
        private static string TextOf(Dictionary<string, object> row, string column)
        {
            if (string.IsNullOrEmpty(column) || !row.TryGetValue(column, out var value))
            {
                return null;
            }
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }
            // Invariant culture makes both sides format the same way whatever the machine's
            // culture: an int 42 and the string "42" give the same key.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes one merge row's selected target fields (<see cref="FieldMergeMapping.Field"/>) from
        /// the matched row's columns (<see cref="FieldMergeMapping.MergeField"/>), keyed on the merge
        /// row's own values. Returns <c>false</c> - and writes nothing - unless at least one column could
        /// still be identified, rather than updating every row of the table because the filter came out
        /// empty.
        /// </summary>
        private static bool UpdateRow(TableRowReader mergeReader, string mergeTable,
            Dictionary<string, object> mergeRow, Dictionary<string, object> matchRow,
            List<FieldMergeMapping> mappings, Action<string> log)
        {
            // SET and WHERE share this list, and placeholders are numbered by each value's
            // position in it.
            var parameters = new List<object>();
            var sql = new StringBuilder("UPDATE ").Append(mergeReader.QuoteTable(mergeTable)).Append(" SET ");

            var set = 0;
            foreach (var mapping in mappings)
            {
                // A mapping whose source column is missing from the matched row is skipped. If
                // every mapping is skipped, no query runs.
                if (!matchRow.TryGetValue(mapping.MergeField, out var value))
                {
                    continue;
                }
                if (set > 0)
                {
                    sql.Append(", ");
                }
                // With two mappings this gives SET A = {0}, B = {1}, and the WHERE placeholders
                // then start at {2}.
                sql.Append(mergeReader.Quote(mapping.Field)).Append(" = {").Append(parameters.Count).Append('}');
                // A null value becomes DBNull so the parameter is bound as SQL NULL.
                parameters.Add(value ?? DBNull.Value);
                set++;
            }
            if (set == 0)
            {
                return false;
            }

            var where = new StringBuilder();
            // Every merge-row column as originally read is compared, including the ones being
            // overwritten.
            foreach (var column in mergeRow)
            {
                if (column.Value is byte[])
                {
                    continue; // binary columns are not compared
                }
                if (where.Length > 0)
                {
                    where.Append(" AND ");
                }
                var name = mergeReader.Quote(column.Key);
                // IS NULL is needed because = NULL is never true in SQL.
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
            // A row made only of binary columns leaves no filter, so it is skipped.
            if (where.Length == 0)
            {
                return false;
            }

            sql.Append(" WHERE ").Append(where);

            // If other rows hold identical values, the same filter updates them too, and the call
            // still counts as one row written.
            var updated = mergeReader.ExecuteNonQuery(sql.ToString(), parameters.ToArray());
            if (updated == 0)
            {
                log($"Warning: a Match and Merge update in {mergeTable} matched no rows.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tokens in the connection string are resolved against the run, and UID/PWD are appended
        /// only when a user id is set.
        /// </summary>
        private static TableRowReader OpenReader(DataFromOdbcSettings settings, RunContext context)
        {
            var connectionString = PathTokens.Resolve(settings.ConnectionString, context);
            if (!string.IsNullOrEmpty(settings.UserId))
            {
                connectionString += $";UID={settings.UserId};PWD={settings.Password}";
            }
            return TableRowReader.Open(connectionString, ConnectTimeoutSeconds);
        }
    }
}
