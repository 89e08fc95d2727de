using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Simple.FileFunctions
{
    /// <summary>
    /// Hands a job to a copy of a product and waits for its exit code, through files in one
    /// shared folder:
    /// <list type="bullet">
    /// <item>a copy that is open and free for a job keeps a <c>exe.pid.free</c> marker there;</item>
    /// <item>a job for it is written as <c>exe.pid.token.job</c>, the job file and its arguments on two lines;</item>
    /// <item>a copy that finished the job of a token, or was started with that token in
    /// <see cref="TokenVariable"/>, reports with <see cref="ReportResult"/>, as <c>token.result</c>.</item>
    /// </list>
    /// </summary>
    public sealed class JobHandoff : IDisposable
    {
        /// <summary>The environment variable that gives a launched copy its token.</summary>
        public const string TokenVariable = "JALNONIX_HANDOFF_TOKEN";

        private const int PollMs = 100;

        private readonly string _token;
        private readonly Process _process;
        private readonly Action<string> _log;

        private JobHandoff(string token, Process process, Action<string> log)
        {
            _token = token;
            _process = process;
            _log = log ?? (_ => { });
        }

        /// <summary>The folder the markers, jobs and results are exchanged in.</summary>
        private static string Folder => Path.Combine(Path.GetTempPath(), "JalnoNix Handoff");

        /// <summary>
        /// Hands the job to a free copy of <paramref name="exeName"/> that is already open, or
        /// returns null when none is.
        /// </summary>
        public static JobHandoff TryRunInExisting(string exeName, string configPath, string jobArgs, Action<string> log)
        {
            if (!Directory.Exists(Folder)) return null;
            foreach (string marker in Directory.GetFiles(Folder, exeName + ".*.free"))
            {
                string copy = Path.GetFileNameWithoutExtension(marker);
                Process process = LiveProcess(copy.Substring(exeName.Length + 1));
                if (process == null)
                {
                    // A marker left by a copy that has gone.
                    TryDelete(marker);
                    continue;
                }

                string token = Guid.NewGuid().ToString("N");
                string claim = Path.Combine(Folder, token + ".tmp");
                // Moving the marker is the claim: of two runners, only one move succeeds.
                try { File.Move(marker, claim); }
                catch (IOException) { continue; }
                File.WriteAllText(claim, configPath + Environment.NewLine + jobArgs);
                File.Move(claim, Path.Combine(Folder, copy + "." + token + ".job"));
                log?.Invoke("Handed the job to " + exeName + " (process " + process.Id + ").");
                return new JobHandoff(token, process, log);
            }
            return null;
        }

        /// <summary>
        /// Links to a copy just started with <paramref name="token"/> in <see cref="TokenVariable"/>,
        /// or returns null when there is no process.
        /// </summary>
        public static JobHandoff AttachToLaunched(Process process, string token, Action<string> log)
        {
            if (process == null || string.IsNullOrEmpty(token)) return null;
            return new JobHandoff(token, process, log);
        }

        /// <summary>
        /// The product's side: reports the exit code of the job of <paramref name="token"/>.
        /// </summary>
        public static void ReportResult(string token, int exitCode)
        {
            Directory.CreateDirectory(Folder);
            string temporary = Path.Combine(Folder, token + ".tmp");
            File.WriteAllText(temporary, exitCode.ToString(CultureInfo.InvariantCulture));
            File.Move(temporary, ResultPath(token));
        }

        /// <summary>
        /// Waits for the copy to report the job's exit code. A copy that ends without reporting
        /// gives its own exit code, or -1 when that cannot be read.
        /// </summary>
        public int WaitForResult()
        {
            string result = ResultPath(_token);
            while (true)
            {
                if (File.Exists(result)) return ReadResult(result);
                if (HasEnded())
                {
                    // The report may land just as the process ends.
                    if (File.Exists(result)) return ReadResult(result);
                    _log("The program ended without reporting the job's result.");
                    try { return _process.ExitCode; }
                    catch (InvalidOperationException) { return -1; }
                }
                Thread.Sleep(PollMs);
            }
        }

        private bool HasEnded()
        {
            try { return _process.HasExited; }
            catch (InvalidOperationException) { return true; }
        }

        private static int ReadResult(string path)
        {
            string text = File.ReadAllText(path).Trim();
            TryDelete(path);
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code) ? code : -1;
        }

        private static string ResultPath(string token) => Path.Combine(Folder, token + ".result");

        private static Process LiveProcess(string pidText)
        {
            if (!int.TryParse(pidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int pid)) return null;
            try
            {
                Process process = Process.GetProcessById(pid);
                return process.HasExited ? null : process;
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Lets go of the copy's process.</summary>
        public void Dispose()
        {
            _process?.Dispose();
        }
    }
}
