using System;
using System.Collections.Generic;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Streams a QuickBooks query as an <see cref="IDataRowSource"/> so a downstream
    /// <c>AddRq</c> step can treat it like any other source. The query runs eagerly at
    /// <see cref="InitSource"/> and its rows are held as column-name → value dictionaries.
    /// </summary>
    public sealed class QbDataRowSource : IDataRowSource, IDisposable
    {
        private readonly DataFromQbSettings _settings;
        private readonly RunContext _context;
        private List<IReadOnlyDictionary<string, string>> _rows;
        private int _index = -1;

        public QbDataRowSource(DataFromQbSettings settings, RunContext context)
        {
            _settings = settings;
            _context = context;
        }

        public void InitSource(DataSourceOptions options)
        {
            // The whole query result is loaded here; a null result makes MoveNext return false
            // straight away.
            _rows = _context.QbTarget.Query(_settings.QueryType);
            // Resetting the index lets a second InitSource replay the rows from the first one.
            _index = -1;
        }

        public bool MoveNext()
        {
            _index++;
            return _rows != null && _index < _rows.Count;
        }

        public IReadOnlyDictionary<string, string> CurrentRow
        {
            get
            {
                // Returns null before the first MoveNext and after the last row, rather than
                // throwing.
                if (_rows == null || _index < 0 || _index >= _rows.Count)
                {
                    return null;
                }
                return _rows[_index];
            }
        }

        public void MarkProcessed(IReadOnlyDictionary<string, string> row, bool succeeded)
        {
            // No-op — QuickBooks query streams carry no per-row state to mark.
        }

        public void Dispose()
        {
        }
    }
}
