using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Text;

namespace Simple.ControlLibrary.DatabaseControl
{
    /// <summary>Connections and commands shared by <see cref="TableRowReader"/> and <see cref="TableRowWriter"/>.</summary>
    internal static class OdbcCommands
    {
        public static OdbcConnection Open(string connectionString, int timeoutSeconds)
        {
            var connection = new OdbcConnection(connectionString) { ConnectionTimeout = timeoutSeconds };
            try
            {
                connection.Open();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>An identifier quoted for SQL, with any quote inside it doubled.</summary>
        public static string Quote(string identifier) => "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"") + "\"";

        /// <summary>A table name quoted part by part, so <c>schema.table</c> keeps its schema.</summary>
        public static string QuoteTable(string name) => string.Join(".", (name ?? string.Empty).Split('.').Select(Quote));

        /// <summary>
        /// A command for <paramref name="sql"/> whose <c>{0}</c>, <c>{1}</c> placeholders become
        /// <c>?</c> markers, each bound to the argument it numbers in the order the placeholders
        /// stand, since ODBC binds by position. Text inside quotes is left alone.
        /// </summary>
        public static OdbcCommand Command(OdbcConnection connection, string sql, object[] args)
        {
            var command = new OdbcCommand { Connection = connection, CommandTimeout = connection.ConnectionTimeout };
            var text = new StringBuilder(sql.Length);
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '{')
                {
                    int close = sql.IndexOf('}', i + 1);
                    if (close > i && int.TryParse(sql.Substring(i + 1, close - i - 1), out int number))
                    {
                        if (args == null || number < 0 || number >= args.Length)
                            throw new ArgumentException("The SQL names parameter {" + number + "}, which was not given.", nameof(args));
                        text.Append('?');
                        command.Parameters.Add(new OdbcParameter("p" + command.Parameters.Count, args[number] ?? DBNull.Value));
                        i = close;
                        continue;
                    }
                }
                text.Append(c);
            }
            command.CommandText = text.ToString();
            return command;
        }
    }
}
