using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;

namespace Simple.ControlLibrary.DatabaseControl
{
    /// <summary>
    /// Reads rows from an ODBC data source and runs updates on it. Values go into SQL as
    /// <c>{0}</c>, <c>{1}</c> placeholders numbering the arguments.
    /// </summary>
    public sealed class TableRowReader : IDisposable
    {
        private readonly OdbcConnection _connection;

        private TableRowReader(OdbcConnection connection)
        {
            _connection = connection;
        }

        /// <summary>Connects to <paramref name="connectionString"/>, giving up after <paramref name="timeoutSeconds"/>.</summary>
        public static TableRowReader Open(string connectionString, int timeoutSeconds) =>
            new TableRowReader(OdbcCommands.Open(connectionString, timeoutSeconds));

        /// <summary>
        /// The rows <paramref name="sql"/> returns, each column by name with its value in its own
        /// type (<see cref="DBNull"/> for NULL). A repeated column name keeps its first value.
        /// </summary>
        public List<Dictionary<string, object>> ReadRowsTyped(string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            using (OdbcCommand command = OdbcCommands.Command(_connection, sql, args))
            using (OdbcDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        if (!row.ContainsKey(name)) row[name] = reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>The rows <paramref name="sql"/> returns, as text (see <see cref="ToText"/>).</summary>
        public List<Dictionary<string, string>> ReadRows(string sql, params object[] args) =>
            ReadRowsTyped(sql, args).Select(ToText).ToList();

        /// <summary>A typed row as text: NULL as empty, numbers and dates in the invariant culture.</summary>
        public static Dictionary<string, string> ToText(Dictionary<string, object> row)
        {
            var text = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> column in row)
                text[column.Key] = column.Value == null || column.Value == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(column.Value, CultureInfo.InvariantCulture);
            return text;
        }

        /// <summary>A select of every row of <paramref name="table"/>.</summary>
        public string BuildSelectAll(string table) => "SELECT * FROM " + QuoteTable(table);

        /// <summary>An identifier quoted for SQL, with any quote inside it doubled.</summary>
        public string Quote(string identifier) => OdbcCommands.Quote(identifier);

        /// <summary>A table name quoted part by part, so <c>schema.table</c> keeps its schema.</summary>
        public string QuoteTable(string name) => OdbcCommands.QuoteTable(name);

        /// <summary>Runs an update, insert or delete and returns the number of rows it touched.</summary>
        public int ExecuteNonQuery(string sql, object[] args)
        {
            using (OdbcCommand command = OdbcCommands.Command(_connection, sql, args))
                return command.ExecuteNonQuery();
        }

        /// <summary>Closes the connection.</summary>
        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
