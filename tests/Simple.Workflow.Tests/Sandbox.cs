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
        private const string MachineKey = @"Software\Simple Software\JalnoNix\";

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

        /// <summary>A shell script that can be run.</summary>
        public string WriteScript(string name, string text)
        {
            string path = Write(name, "#!/bin/sh\n" + text);
            System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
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
        public static void SetQuickBooksFeature(bool installed) => SetMachineSetting("Features", "QuickBooksIntegration", installed ? "1" : null);

        /// <summary>Records a JalnoNix machine setting as an installer does; null removes it.</summary>
        public static void SetMachineSetting(string section, string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MachineKey + section))
            {
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value);
            }
        }

        public static string Mapping(string xpath, string field) => "<Mapping><XPath>" + xpath + "</XPath><Field>" + field + "</Field></Mapping>";

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
