using System;
using System.Collections.Generic;
using System.Linq;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Streams a <see cref="HostDataTable"/> (already populated by the host) as an
    /// <see cref="IDataRowSource"/>.
    /// </summary>
    public sealed class HostDataRowSource : IDataRowSource, IDisposable, ILineItemSource
    {
        private readonly DataFromHostSettings _settings;
        private readonly HostDataTable _table;
        private IReadOnlyDictionary<string, string> _currentRow;
        private int _index = -1;

        public HostDataRowSource(DataFromHostSettings settings, HostDataTable table)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // A null table becomes an empty one named after the settings, so the step reads zero
            // rows instead of failing.
            _table = table ?? new HostDataTable { Name = settings.TableName };
        }

        public Action<string> Log { get; set; }

        public void InitSource(DataSourceOptions options)
        {
            _index = -1;
            _currentRow = null;
            Log?.Invoke($"Reading {_table.Rows.Count} row(s) from host table \"{_table.Name}\".");
        }

        public bool MoveNext()
        {
            _index++;
            if (_index >= _table.Rows.Count)
            {
                _currentRow = null;
                return false;
            }
            // Each row is built afresh from the table, so a caller holding an earlier row keeps
            // its own dictionary.
            _currentRow = _table.RowAsDictionary(_index);
            return true;
        }

        public IReadOnlyDictionary<string, string> CurrentRow => _currentRow;

        public void MarkProcessed(IReadOnlyDictionary<string, string> row, bool succeeded)
        {
            // The host owns the table shape; flag-column writes have no place here.
        }

        /// <summary>
        /// Multi-card support: every host row whose key column equals the requested match
        /// value (case-insensitively) becomes a line item for that transaction. Strategies:
        ///   1. When a match field is named and that column exists in the table, compare
        ///      values directly.
        ///   2. Otherwise fall back to the settings' KeyColumn, then to the document key column.
        ///   3. If none of these columns is present, no line items are returned.
        /// </summary>
        public List<IReadOnlyDictionary<string, string>> GetLineItems(string matchField, string matchValue)
        {
            string effectiveColumn = ResolveMatchColumn(matchField);
            var result = new List<IReadOnlyDictionary<string, string>>();
            // No usable column means no line items; the caller gets an empty list, never null.
            if (string.IsNullOrEmpty(effectiveColumn))
            {
                return result;
            }

            // Every call scans the whole table, so the cost is rows times the number of main
            // records.
            for (int i = 0; i < _table.Rows.Count; i++)
            {
                var row = _table.RowAsDictionary(i);
                // A null cell value and a null match value both compare as empty, so they match
                // each other.
                if (row.TryGetValue(effectiveColumn, out string value) &&
                    string.Equals(value ?? string.Empty, matchValue ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(row);
                }
            }
            return result;
        }

        private string ResolveMatchColumn(string requested)
        {
            if (!string.IsNullOrWhiteSpace(requested) && HasColumn(requested))
            {
                return requested;
            }
            if (HasColumn(_settings.KeyColumn))
            {
                return _settings.KeyColumn;
            }
            // The fixed document key column is the last fallback; null tells GetLineItems to
            // return nothing.
            return HasColumn(HostDataTable.DocumentKeyColumn) ? HostDataTable.DocumentKeyColumn : null;
        }

        private bool HasColumn(string name)
        {
            // Column names match case-insensitively, so "key" finds a column named "KEY".
            return !string.IsNullOrWhiteSpace(name) && _table.Columns.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
            _currentRow = null;
        }
    }
}
