/*
 * Reads every row from the step's data source, turns each one into values for the destination
 * columns named by the mappings, and inserts them all through one TableRowWriter call. The source
 * must be initialised with the step's processing options before MoveNext is called. Source rows
 * are marked processed only if the writer reports every row inserted. For progress tracked by
 * value, the last row's progress field is then also saved as the new cursor.
 */
using System.Collections.Generic;
using Simple.ControlLibrary.DatabaseControl;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    public static class DataToOdbcRunner
    {
        public static void Run(DataToOdbcSettings settings, RunContext context)
        {
            var source = context.GetDataSource(settings.DataSource);
            // InitSource has to come before MoveNext, because these options decide which rows the
            // source hands out and how MarkProcessed behaves later.
            source.InitSource(new DataSourceOptions
            {
                ProcessType = settings.ProcessType,
                ProgressField = settings.ProgressField,
                ProgressFieldType = settings.ProgressFieldType,
                CurrentProgress = settings.CurrentProgress,
                UnprocessedValue = settings.UnprocessedValue,
                ProcessedValue = settings.ProcessedValue,
            });

            // The column list follows the mapping order, and each row's values are added in that
            // same order, so values line up with columns by position.
            var columns = new List<string>();
            foreach (var mapping in settings.Mappings)
            {
                columns.Add(mapping.XPath);
            }

            var valueRows = new List<IList<string>>();
            var processedRows = new List<IReadOnlyDictionary<string, string>>();

            while (source.MoveNext())
            {
                var values = new List<string>();
                foreach (var mapping in settings.Mappings)
                {
                    // Percent signs are stripped to get the source field name, so a Field of
                    // "%Name%" looks up "Name". When the row has no such field, the Field text
                    // itself, percent signs included, is written as a literal value.
                    var fieldName = mapping.Field.Replace("%", string.Empty);
                    values.Add(source.CurrentRow.TryGetValue(fieldName, out var value) ? value : mapping.Field);
                }

                valueRows.Add(values);
                // The row dictionaries are kept because they can only be marked processed after
                // the write's outcome is known.
                processedRows.Add(source.CurrentRow);
            }

            var connectionString = PathTokens.Resolve(settings.ConnectionString, context);
            if (!string.IsNullOrEmpty(settings.UserId))
            {
                // Credentials are appended only when a user id is set; otherwise the resolved
                // connection string is used as it stands.
                connectionString += $";UID={settings.UserId};PWD={settings.Password}";
            }

            int importedCount;
            using (var writer = TableRowWriter.Open(connectionString, 30))
            {
                importedCount = writer.InsertRows(settings.DestTable, columns, valueRows);
            }

            // Source rows are marked processed only when every row was written, so a row that was
            // never imported is not lost from the next run.
            if (importedCount == valueRows.Count)
            {
                foreach (var row in processedRows)
                {
                    source.MarkProcessed(row, succeeded: true);
                }

                // The cursor moves past the rows written and is saved, so the next run resumes
                // after them.
                if (settings.ProcessType == RecordProcessType.TrackProgressByValue && processedRows.Count > 0
                    && processedRows[processedRows.Count - 1].TryGetValue(settings.ProgressField, out var progress))
                {
                    // With the ODBC source, value-tracked rows arrive in ascending order of the
                    // progress field, so the last row holds the highest value. A later run then
                    // selects only rows above it. SaveProcedure persists the changed setting.
                    settings.CurrentProgress = progress;
                    context.SaveProcedure();
                }
            }
            else
            {
                context.Log($"Warning: only {importedCount} of {valueRows.Count} row(s) had any mapped value and were " +
                            $"written, so no source rows have been marked processed - fix the field mappings and " +
                            $"re-run rather than losing the unwritten rows.");
            }

            context.Log($"{importedCount} of {valueRows.Count} row(s) imported into {settings.DestTable}");
        }
    }
}
