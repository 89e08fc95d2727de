using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;

namespace Simple.ControlLibrary.DatabaseControl
{
    /// <summary>Inserts rows into a table of an ODBC data source.</summary>
    public sealed class TableRowWriter : IDisposable
    {
        private readonly OdbcConnection _connection;

        private TableRowWriter(OdbcConnection connection)
        {
            _connection = connection;
        }

        /// <summary>Connects to <paramref name="connectionString"/>, giving up after <paramref name="timeoutSeconds"/>.</summary>
        public static TableRowWriter Open(string connectionString, int timeoutSeconds) =>
            new TableRowWriter(OdbcCommands.Open(connectionString, timeoutSeconds));

        /// <summary>
        /// Inserts each row's values into <paramref name="columns"/>, in the same order, and
        /// returns how many rows were written. A row with no value in any column is skipped;
        /// an empty value is written as NULL.
        /// </summary>
        public int InsertRows(string table, IList<string> columns, IEnumerable<IList<string>> rows)
        {
            string sql = "INSERT INTO " + OdbcCommands.QuoteTable(table)
                + " (" + string.Join(", ", columns.Select(OdbcCommands.Quote)) + ") VALUES ("
                + string.Join(", ", columns.Select((c, i) => "{" + i + "}")) + ")";

            int written = 0;
            foreach (IList<string> row in rows)
            {
                if (row.All(string.IsNullOrEmpty)) continue;
                object[] values = row.Select(v => string.IsNullOrEmpty(v) ? (object)DBNull.Value : v).ToArray();
                using (OdbcCommand command = OdbcCommands.Command(_connection, sql, values))
                    written += command.ExecuteNonQuery();
            }
            return written;
        }

        /// <summary>Closes the connection.</summary>
        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
