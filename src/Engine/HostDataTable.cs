using System;
using System.Collections.Generic;
using System.Linq;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// A named table of rows handed to later data sources in the same run. Held by
    /// <see cref="RunContext"/>.
    /// </summary>
    public sealed class HostDataTable
    {
        /// <summary>The name analytics fields address this table by.</summary>
        public const string DocumentsTableName = "Documents";

        /// <summary>The conventional name of the line-item table.</summary>
        public const string LineItemsTableName = "LineItems";

        /// <summary>The per-document key column of <see cref="DocumentsTableName"/>.</summary>
        public const string DocumentKeyColumn = "JalnoNixDocumentKey";

        public string Name { get; set; } = string.Empty;

        public List<string> Columns { get; } = new List<string>();

        public List<string[]> Rows { get; } = new List<string[]>();

        /// <summary>Adds a row; values are stored positionally and null values become empty strings.</summary>
        public void AddRow(IEnumerable<string> values)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));
            // The row is copied into a new array, so later changes to the caller's sequence do not
            // affect it.
            Rows.Add(values.Select(v => v ?? string.Empty).ToArray());
        }

        /// <summary>
        /// Keys ignore case; an index out of range gives an empty dictionary rather than throwing.
        /// </summary>
        public IReadOnlyDictionary<string, string> RowAsDictionary(int index)
        {
            var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (index < 0 || index >= Rows.Count)
                return dictionary;

            string[] row = Rows[index];
            for (int i = 0; i < Columns.Count; i++)
            {
                string name = Columns[i];
                // When two columns share a name (case-insensitively), the first one wins.
                if (string.IsNullOrEmpty(name) || dictionary.ContainsKey(name))
                    continue;
                // A row shorter than the column list yields empty strings for the missing cells.
                dictionary[name] = i < row.Length ? row[i] ?? string.Empty : string.Empty;
            }
            return dictionary;
        }
    }
}
