/*
 * Reads a whole comma-separated file into memory on InitSource and yields one row per line through
 * MoveNext and CurrentRow. The file is either a configured path or the most recently written file
 * in a configured folder; MarkProcessed and Dispose do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Index-file data source: a comma-separated, newline-delimited file where the fields
    /// after the first on each line are addressable as %1, %2, ...
    ///
    /// It never deletes its input. A final empty line is past-end, not a data row.
    /// </summary>
    public sealed class IdxDataRowSource : IDataRowSource
    {
        private readonly DataFromIdxSettings _settings;
        private readonly string _jobFilePath;
        private Dictionary<string, string> _currentRow;
        private string[] _lines = Array.Empty<string>();
        /// <summary>
        /// -1 means before the first row; MoveNext advances it before reading.
        /// </summary>
        private int _index = -1;

        public IdxDataRowSource(DataFromIdxSettings settings, string jobFilePath = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _jobFilePath = jobFilePath ?? string.Empty;
        }

        public void InitSource(DataSourceOptions options)
        {
            string filePath = ResolveFilePath();
            // A missing file, a missing folder, or a folder with no files leaves no lines, so the
            // first MoveNext returns false.
            _lines = File.Exists(filePath)
                ? File.ReadAllLines(filePath, Encoding.Default)
                : Array.Empty<string>();
            _index = -1;
            _currentRow = null;
        }

        private string ResolveFilePath()
        {
            if (!_settings.UseFolder)
                return PathTokens.ResolveJobPath(_settings.IndexFile, _jobFilePath);

            string folder = PathTokens.ResolveJobPath(_settings.IndexFolder, _jobFilePath);
            if (!Directory.Exists(folder)) return string.Empty;

            // Picks the file with the latest LastWriteTime, whatever its extension.
            return new DirectoryInfo(folder)
                .GetFiles()
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => f.FullName)
                .FirstOrDefault() ?? string.Empty;
        }

        public bool MoveNext()
        {
            _index++;
            // An empty final line is treated as past-end, not as a data row.
            while (_index < _lines.Length && (string.IsNullOrEmpty(_lines[_index]) && _index == _lines.Length - 1))
                _index++;

            if (_index >= _lines.Length)
            {
                _currentRow = null;
                return false;
            }

            // Splits on every comma; field 0 is dropped and the rest are keyed by position, so
            // "A,B,C" gives 1=B and 2=C. An empty line before the end yields a row with no keys.
            string[] values = _lines[_index].Split(',');
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < values.Length; i++)
                row[i.ToString()] = values[i];
            _currentRow = row;
            return true;
        }

        public IReadOnlyDictionary<string, string> CurrentRow => _currentRow;

        /// <summary>
        /// Rows are not removed or marked in the file, so InitSource reads the same lines again
        /// next time.
        /// </summary>
        public void MarkProcessed(IReadOnlyDictionary<string, string> row, bool succeeded) { }

        public void Dispose() { }
    }
}
