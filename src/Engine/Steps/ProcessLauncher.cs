using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Starts another process and reports its exit code - the plumbing shared by the
    /// run-program and batch file steps.
    ///
    /// Batch files (.bat/.cmd) go through cmd.exe with a hand-assembled command line:
    /// "cmd.exe /c ""&lt;exe&gt;" &lt;args&gt;"". The working directory of every started
    /// process is the folder of the program or script.
    /// </summary>
    internal static class ProcessLauncher
    {
        /// <summary>Returned by Start when the caller asked not to wait.</summary>
        public const int NotWaited = -1;

        /// <summary>
        /// Starts the process, optionally waits for it, and returns its exit code, or
        /// <see cref="NotWaited"/> when it was not asked to wait.
        /// </summary>
        public static int Start(string exePath, string arguments, bool waitForExit)
        {
            using (Process process = Process.Start(BuildStartInfo(exePath, arguments)))
            {
                // If Process.Start returns null, nothing was started, and NotWaited is returned
                // even when waiting was asked for.
                if (!waitForExit || process == null) return NotWaited;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts the process and returns immediately without waiting for it to exit. Extra
        /// variables are layered onto the inherited environment rather than replacing it.
        /// </summary>
        public static Process Launch(string exePath, string arguments, IDictionary<string, string> environment)
        {
            ProcessStartInfo startInfo = BuildStartInfo(exePath, arguments);
            if (environment != null)
                foreach (KeyValuePair<string, string> item in environment)
                    startInfo.EnvironmentVariables[item.Key] = item.Value;
            return Process.Start(startInfo);
        }

        private static ProcessStartInfo BuildStartInfo(string exePath, string arguments)
        {
            if (string.IsNullOrWhiteSpace(exePath))
                throw new System.InvalidOperationException("This step has no program path configured.");

            ProcessStartInfo startInfo = IsBatchFile(exePath)
                ? BuildBatchStartInfo(exePath, arguments)
                : new ProcessStartInfo { FileName = exePath, Arguments = arguments ?? string.Empty, UseShellExecute = false };

            // Otherwise a .cmd job resolves "." relative to whichever directory the runner was
            // launched from.
            string workingDirectory = Path.GetDirectoryName(Path.GetFullPath(exePath));
            // Left unset when the folder cannot be found, so the runner's current directory
            // applies.
            if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
                startInfo.WorkingDirectory = workingDirectory;
            return startInfo;
        }

        private static bool IsBatchFile(string exePath)
        {
            string extension = (Path.GetExtension(exePath) ?? string.Empty).ToLowerInvariant();
            return extension == ".bat" || extension == ".cmd";
        }

        private static ProcessStartInfo BuildBatchStartInfo(string exePath, string arguments)
        {
            // With /c, cmd strips the outer quotes, so a path with spaces stays quoted, e.g. /c
            // ""C:\a b\x.cmd" arg".
            string cmdArgs = "/c \"\"" + exePath + "\"";
            if (!string.IsNullOrEmpty(arguments))
                cmdArgs += " " + arguments;
            cmdArgs += "\"";

            // UseShellExecute false is required for EnvironmentVariables in Launch to take effect.
            return new ProcessStartInfo { FileName = "cmd.exe", Arguments = cmdArgs, UseShellExecute = false };
        }
    }
}
