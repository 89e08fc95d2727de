// Stand-in for JalnoNix.exe and the other product executables (SimpleView, SimpleCoverSheet,
// SimpleSend, SimpleExport, SimpleWorkflow): not the real programs. It records its command
// line in the job's daily log, reports through the job handoff when started with a token,
// and exits 0, or 2 when the job it is given does not exist.
using System;
using System.IO;
using System.Linq;
using Simple.FileFunctions;

namespace SimpleProducts
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string job = JobOf(args);
            bool exists = string.IsNullOrEmpty(job) || File.Exists(job) || Directory.Exists(job);
            int exitCode = exists ? 0 : 2;

            string folder = JobLogFolder.Resolve(job);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
                string commandLine = Path.GetFileName(Environment.GetCommandLineArgs()[0]) + " "
                    + string.Join(" ", args.Select(a => a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a));
                File.AppendAllText(Path.Combine(folder, JobLogFolder.TodaysPattern().Replace("*", string.Empty)),
                    commandLine + Environment.NewLine + (exists ? "Job done." : "The job " + job + " does not exist.") + Environment.NewLine);
            }

            string token = Environment.GetEnvironmentVariable(JobHandoff.TokenVariable);
            if (!string.IsNullOrEmpty(token)) JobHandoff.ReportResult(token, exitCode);
            return exitCode;
        }

        /// <summary>The job named by <c>/c:</c>, or else the first argument that is not a switch.</summary>
        private static string JobOf(string[] args)
        {
            string config = args.FirstOrDefault(a => a.StartsWith("/c:", StringComparison.OrdinalIgnoreCase));
            return config != null ? config.Substring(3).Trim('"') : args.FirstOrDefault(a => !IsSwitch(a)) ?? string.Empty;
        }

        /// <summary>A switch such as <c>/w</c> or <c>/d:2</c>; a path such as <c>/home/jobs</c> is not one.</summary>
        private static bool IsSwitch(string arg) =>
            arg.StartsWith("/", StringComparison.Ordinal) && arg.Split(':')[0].IndexOf('/', 1) < 0;
    }
}
