using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Simple.FileFunctions;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Runs a product of this same ecosystem - JalnoNix, or any of its tools - as a step's process.
    /// </summary>
    public static class RunJalnoNixRunner
    {
        /// <summary>
        /// Switches that only take effect when a process starts, so a step naming any of them gets a
        /// fresh copy rather than the window already open.
        /// </summary>
        private static readonly string[] StartupOnlySwitches = { "/h", "/v", "/t", "/e", "/s", "/q", "/c" };

        /// <summary>Raises the step's own diagnostic level to the one this run was started with, if any.</summary>
        private static DiagLevel EffectiveLogLevel(RunJalnoNixSettings settings)
        {
            var asked = settings.LogLevel;
            var thisRun = WorkflowRuntime.LogLevelThisRun;
            // Takes the higher of the two levels, so a step can never log less than the run asked
            // for: a step at Off in a run started at a higher level uses the run's level.
            return asked <= thisRun ? thisRun : asked;
        }

        /// <summary>
        /// Follows the child's own daily log while it runs, when logging is on.
        /// </summary>
        private static LogTail StartLogTail(DiagLevel logLevel, string configPath, RunContext context)
        {
            if (logLevel == DiagLevel.Off)
            {
                return null;
            }

            var folder = JobLogFolder.Resolve(configPath);
            if (string.IsNullOrEmpty(folder))
            {
                context.Log("Logging is on, but this job's log folder could not be worked out, so its output will not appear here. It is still written to the job's own log.");
                return null;
            }

            try
            {
                // Every tailed line is indented by two spaces in the step's log.
                return new LogTail(folder, JobLogFolder.TodaysPattern(), line => context.Log("  " + line), null, 500);
            }
            catch
            {
                // Failing to tail the log does not fail the step; it only loses the live output.
                return null;
            }
        }

        public static int Run(RunJalnoNixSettings settings, RunContext context)
        {
            var configPath = PathTokens.Resolve(settings.ConfigPath, context);
            // A job file no product claims is run with JalnoNix.
            var product = SimpleProduct.ForJobFile(configPath) ?? SimpleProduct.JalnoNix;

            var exePath = ResolveExe(settings, product, context);
            var extraArgs = PathTokens.Resolve(settings.CmdLineArgs, context);

            // A job that names none of the startup-only switches is handed to a window already open
            // when there is one.
            if (product.SupportsJobHandoff && !string.IsNullOrEmpty(configPath)
                && !MentionsAny(extraArgs, StartupOnlySwitches))
            {
                // The handoff path builds its own arguments, so the mode switches, /t and the job
                // argument added below do not apply there.
                return RunReusingOpenCopy(settings, context, product, configPath, exePath, extraArgs);
            }

            var arguments = new StringBuilder();

            if (!string.IsNullOrEmpty(configPath))
            {
                arguments.Append(product.JobArgument(configPath)).Append(' ');
            }

            // Field substitutions for one run - the /1 to /5 switches.
            if (product.SupportsIndexFieldValues)
            {
                AppendFieldValues(settings, context, arguments);
            }

            // For the coversheet product these come from the step's checkboxes and may be empty.
            var runSwitches = RunSwitchesFor(product, settings);

            // The product's mode switches are added only when the step's own arguments name none of them.
            if (product.RunSwitches.Length > 0 && !MentionsAny(extraArgs, product.RunSwitches))
            {
                foreach (var runSwitch in runSwitches)
                {
                    arguments.Append(runSwitch).Append(' ');
                }

                context.Log(
                    runSwitches.Length == 0
                        ? $"{product.DisplayName} is being opened without printing or hiding, as the step asks."
                        : $"{product.DisplayName} is being run with {string.Join(" ", runSwitches)}; name one of those in the step's arguments to choose the mode yourself.");
            }

            if (!string.IsNullOrEmpty(extraArgs))
            {
                arguments.Append(extraArgs).Append(' ');
            }

            // Exit when the batch is done, but only when a later step waits on it.
            if (product.SupportsExitAfterBatch && settings.WaitForFinish
                && context.HasMoreStepsAfterCurrent && !HasSwitch(extraArgs, 't'))
            {
                arguments.Append(SimpleProduct.ExitAfterBatchSwitch).Append(' ');
                context.Log($"Later steps follow, so {product.DisplayName} is being told to exit when the batch finishes (/t).");
            }

            // /w is added when the step does not ask for minimized, unless the step's own
            // arguments already name /w.
            if (product.SupportsRunMinimized && !settings.RunMinimized && !HasSwitch(extraArgs, 'w'))
            {
                arguments.Append(SimpleProduct.ShowWindowSwitch).Append(' ');
                context.Log($"This step asks for {product.DisplayName} to stay on screen while it processes (/w).");
            }

            // The diagnostic level goes on the command line as /d.
            var logLevel = EffectiveLogLevel(settings);
            // /d is not added when the level is Off or the step already passes its own /d.
            if (logLevel != DiagLevel.Off && !HasSwitch(extraArgs, 'd'))
            {
                arguments.Append("/d:" + (int)logLevel).Append(' ');
            }

            // Every part ends with a trailing space, trimmed here once.
            var argsString = arguments.ToString().TrimEnd();
            context.Log($"Running: \"{exePath}\" {argsString}");

            int exitCode;
            using (LogTail logTail = StartLogTail(logLevel, configPath, context))
            {
                exitCode = ProcessLauncher.Start(exePath, argsString, settings.WaitForFinish);
                // One last poll after the process returns picks up lines written just before it
                // ended.
                logTail?.Poll();
            }

            context.Log("Done running.");
            return exitCode;
        }

        /// <summary>
        /// Runs the configured job in a window already open, when there is one, or in a newly started
        /// copy otherwise.
        /// </summary>
        private static int RunReusingOpenCopy(RunJalnoNixSettings settings, RunContext context,
            SimpleProduct product, string configPath, string exePath, string extraArgs)
        {
            var arguments = new StringBuilder();
            if (product.SupportsIndexFieldValues)
            {
                AppendFieldValues(settings, context, arguments);
            }
            if (!string.IsNullOrEmpty(extraArgs))
            {
                arguments.Append(extraArgs).Append(' ');
            }
            var logLevel = EffectiveLogLevel(settings);
            if (logLevel != DiagLevel.Off && !HasSwitch(extraArgs, 'd'))
            {
                arguments.Append("/d:" + (int)logLevel).Append(' ');
            }
            // Tabs become spaces so the handed-over arguments are one space-separated string.
            var jobArgs = arguments.ToString().Replace('\t', ' ').TrimEnd();

            int exitCode;
            using (LogTail logTail = StartLogTail(logLevel, configPath, context))
            {
                exitCode = RunInOpenOrNewCopy(settings, context, product, configPath, exePath, extraArgs, jobArgs);
                logTail?.Poll();
            }

            context.Log("Done running.");
            return exitCode;
        }

        /// <summary>
        /// Runs one step's job in a window the runtime can hand it to, or starts one for the step when
        /// there is none.
        /// </summary>
        private static int RunInOpenOrNewCopy(RunJalnoNixSettings settings, RunContext context,
            SimpleProduct product, string configPath, string exePath, string extraArgs, string jobArgs)
        {
            var handoff = JobHandoff.TryRunInExisting(
                Path.GetFileNameWithoutExtension(exePath),
                configPath,
                jobArgs,
                context.Log);

            if (handoff != null)
            {
                using (handoff)
                {
                    context.Log($"Running {Path.GetFileName(configPath)} in the {product.DisplayName} window already open"
                        + (jobArgs.Length > 0 ? " with " + jobArgs : "") + ".");
                    // When the step does not wait, the job is handed over and no result is awaited.
                    return settings.WaitForFinish ? handoff.WaitForResult() : ProcessLauncher.NotWaited;
                }
            }

            context.Log($"No {product.DisplayName} window is free, so a new one is being started. It stays open afterward for the next job.");

            var arguments = new StringBuilder();
            arguments.Append(product.JobArgument(configPath)).Append(' ');
            if (jobArgs.Length > 0)
            {
                arguments.Append(jobArgs).Append(' ');
            }

            if (product.SupportsRunMinimized && !settings.RunMinimized && !HasSwitch(extraArgs, 'w'))
            {
                arguments.Append(SimpleProduct.ShowWindowSwitch).Append(' ');
                context.Log($"This step asks for {product.DisplayName} to stay on screen while it processes (/w).");
            }

            var argsString = arguments.ToString().TrimEnd();
            // The token is passed through the environment so the launched copy can be found again
            // and linked to this step.
            var handoffToken = Guid.NewGuid().ToString("N");
            context.Log($"Running: \"{exePath}\" {argsString}");

            var process = ProcessLauncher.Launch(exePath, argsString,
                new Dictionary<string, string> { [JobHandoff.TokenVariable] = handoffToken });
            if (process == null)
            {
                // A launch that yields no process returns -1 like an unwaited run.
                return ProcessLauncher.NotWaited;
            }

            if (!settings.WaitForFinish)
            {
                process.Dispose();
                return ProcessLauncher.NotWaited;
            }

            // Linked to the copy that was just launched, so its result comes back through the handoff.
            var owner = JobHandoff.AttachToLaunched(process, handoffToken, context.Log);
            // When the new copy cannot be attached, the step falls back to waiting for the process
            // itself and returns its exit code.
            if (owner != null)
            {
                using (owner)
                {
                    return owner.WaitForResult();
                }
            }

            using (process)
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Whether an arguments string names the given switch, with or without a :value.
        /// </summary>
        private static bool HasSwitch(string args, char letter) => HasSwitch(args, letter.ToString());

        /// <summary>Which switches a product gets for this run - the step's own coversheet checkboxes for the coversheet product.</summary>
        private static string[] RunSwitchesFor(SimpleProduct product, RunJalnoNixSettings settings)
        {
            // Products are compared by key, so any product other than the coversheet keeps its
            // fixed switches.
            if (product.ProductKey != SimpleProduct.Coversheet.ProductKey)
            {
                return product.RunSwitches;
            }

            var switches = new List<string>();
            if (settings.PrintCoversheets)
            {
                switches.Add(SimpleProduct.PrintSwitch);
            }

            if (settings.HideCoversheetWindow)
            {
                switches.Add(SimpleProduct.HideSwitch);
            }

            return switches.ToArray();
        }

        /// <summary>Whether an arguments string mentions any switch in the given list.</summary>
        private static bool MentionsAny(string args, string[] names)
        {
            foreach (var name in names)
            {
                if (HasSwitch(args, name))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool HasSwitch(string args, string name)
        {
            if (string.IsNullOrWhiteSpace(args) || string.IsNullOrEmpty(name))
            {
                return false;
            }
            // Leading slashes or backslashes are stripped, so "/t", "\t" and "t" all look for the
            // same switch.
            var wanted = name.TrimStart('/', '\\');
            foreach (var token in args.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only tokens starting with / or \ and at least two characters long count as
                // switches; values and bare text are skipped.
                if (token.Length < 2 || (token[0] != '/' && token[0] != '\\'))
                {
                    continue;
                }
                var switchText = token.Substring(1);
                // A ":value" suffix is dropped, so "/d:3" matches the name "d".
                var colon = switchText.IndexOf(':');
                if (colon >= 0)
                {
                    switchText = switchText.Substring(0, colon);
                }
                if (string.Equals(switchText, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static void AppendFieldValues(RunJalnoNixSettings settings, RunContext context, StringBuilder arguments)
        {
            // Fields 1 to 5 become /1 to /5; a field that resolves to blank is left out.
            for (int i = 1; i <= RunJalnoNixSettings.FieldValueCount; i++)
            {
                var value = PathTokens.Resolve(settings[i], context);
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }
                // Embedded double quotes are removed because the value itself is wrapped in
                // quotes.
                value = value.Replace("\"", string.Empty);
                arguments.Append($"/{i}:\"{value}\" ");
            }
        }

        /// <summary>
        /// The product's installed path, else the step's own or the default path, asking the user for
        /// the file when running interactively. A path found elsewhere is remembered on the step.
        /// </summary>
        private static string ResolveExe(RunJalnoNixSettings settings, SimpleProduct product, RunContext context)
        {
            var installed = product.InstalledPath;
            if (!string.IsNullOrEmpty(installed))
            {
                return installed;
            }

            Func<string> askUser = null;
            if (WorkflowRuntime.IsInteractive)
            {
                askUser = () => UserPrompt.PickExistingFile(
                    JalnoNixProgram.NotFoundMessage,
                    Reg32.GetOEMName("JalnoNix"),
                    JalnoNixProgram.ExeName);
            }

            var found = JalnoNixProgram.Resolve(settings.ExePath, askUser);
            if (string.IsNullOrEmpty(found))
            {
                throw new InvalidOperationException(
                    $"{Reg32.GetOEMName("JalnoNix")} could not be found. It is expected at {JalnoNixProgram.DefaultPath}.");
            }

            // Only a path differing from both the default and the step's saved path is written
            // back to the step.
            if (!string.Equals(found, JalnoNixProgram.DefaultPath, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(found, settings.ExePath, StringComparison.OrdinalIgnoreCase))
            {
                settings.ExePath = found;
                context.Log($"Remembered JalnoNix.exe at {found}");
            }

            return found;
        }
    }
}
