using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Simple.ControlLibrary.DatabaseControl;

namespace Simple.Workflow.Tests
{
    /// <summary>A temporary folder for one test, with helpers for the files, databases and installs a job needs.</summary>
    internal sealed class Sandbox : IDisposable
    {
        private const string FeatureKey = @"Software\Simple Software\JalnoNix\Features";

        public Sandbox()
        {
            Folder = Path.Combine(Path.GetTempPath(), "wf-test-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; }

        public string PathOf(string name) => Path.Combine(Folder, name);

        public string Write(string name, string text)
        {
            File.WriteAllText(PathOf(name), text);
            return PathOf(name);
        }

        /// <summary>A job file of the given steps, each as (name, kind number, TypeData inner XML).</summary>
        public string WriteJob(string name, string connection, params (string Name, int Kind, string TypeData)[] steps)
        {
            string xml = "<SimpleQBProcedure><ProcedureName>" + name + "</ProcedureName>"
                + (connection == null ? "" : "<Connection>" + connection + "</Connection>");
            foreach (var step in steps)
                xml += "<Step><StepName>" + step.Name + "</StepName><StepType>" + step.Kind + "</StepType><TypeData>" + step.TypeData + "</TypeData></Step>";
            return Write(name + ".siw", xml + "</SimpleQBProcedure>");
        }

        /// <summary>A SQLite database reached through the ODBC driver, made with the given statements.</summary>
        public string Database(string name, params string[] statements)
        {
            string connection = "Driver=SQLite3;Database=" + PathOf(name);
            using (TableRowReader reader = TableRowReader.Open(connection, 10))
                foreach (string sql in statements) reader.ExecuteNonQuery(sql, new object[0]);
            return connection;
        }

        public static List<Dictionary<string, string>> Query(string connection, string sql)
        {
            using (TableRowReader reader = TableRowReader.Open(connection, 10))
                return reader.ReadRows(sql);
        }

        /// <summary>Records the QuickBooks Integration feature as the installer does, or takes it away.</summary>
        public static void SetQuickBooksFeature(bool installed)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(FeatureKey))
                key.SetValue("QuickBooksIntegration", installed ? "1" : "0");
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
