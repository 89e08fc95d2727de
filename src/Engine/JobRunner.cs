/*
 * Runs one workflow job and reports the outcome in a JobRunResult instead of throwing. Both public
 * entry points lead into the private Run. The path variant loads the job from disk, and
 * RunProcedure passes in a procedure already in memory along with a persist callback. Run checks
 * the QuickBooks licence against the job's steps first. It then builds a RunContext, fills it with
 * host tables, then tokens from the context file, then caller parameters, and hands it to
 * ProcedureRunner. Each message goes to the result's log and to the optional callback, and
 * WriteLog can save that log to a text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Simple.FileFunctions;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// Loads a saved workflow job file and runs it.
    /// </summary>
    public static class JobRunner
    {
        /// <summary>
        /// A null procedure makes the private Run load jobPath from disk, and persist stays null,
        /// so the context has no way to write the procedure back.
        /// </summary>
        public static JobRunResult Run(
            string jobPath,
            Action<string> log = null,
            string contextPath = null,
            IDictionary<string, string> parameters = null,
            IEnumerable<HostDataTable> hostTables = null)
            => Run(procedure: null, jobPath, log, contextPath, parameters, hostTables, persist: null);

        /// <summary>
        /// Runs a job that is already loaded into memory.
        /// </summary>
        public static JobRunResult RunProcedure(
            WorkflowProcedure procedure,
            string pathSource,
            Action<string> log = null,
            string contextPath = null,
            IDictionary<string, string> parameters = null,
            IEnumerable<HostDataTable> hostTables = null,
            Action<WorkflowProcedure> persist = null)
        {
            if (procedure == null)
            {
                throw new ArgumentNullException("procedure");
            }
            // A missing persist becomes a no-op, so an in-memory run always has a non-null
            // PersistProcedure, unlike a run loaded by path.
            return Run(procedure, pathSource, log, contextPath, parameters, hostTables, persist ?? (p => { }));
        }

        /// <param name="persist">Writes the procedure back wherever it came from; null when the
        /// run has nowhere to write it.</param>
        private static JobRunResult Run(
            WorkflowProcedure procedure,
            string jobPath,
            Action<string> log,
            string contextPath,
            IDictionary<string, string> parameters,
            IEnumerable<HostDataTable> hostTables,
            Action<WorkflowProcedure> persist)
        {
            // A null path is stored as an empty string, so JobPath in the result is never null.
            var result = new JobRunResult { JobPath = jobPath ?? string.Empty };

            // The result log is filled even when the caller passed no callback.
            Action<string> say = message =>
            {
                result.Log.Add(message);
                log?.Invoke(message);
            };

            // Failures in loading, the licence check or the steps are all caught below, so callers
            // check Succeeded and Error rather than catching.
            try
            {
                if (procedure == null)
                {
                    if (string.IsNullOrWhiteSpace(jobPath)) throw new InvalidOperationException("No job file was specified.");
                    if (!File.Exists(jobPath)) throw new FileNotFoundException("Job file not found: " + jobPath, jobPath);

                    // A job list holds several jobs, so a path naming one cannot run until a
                    // single job is chosen.
                    if (WorkflowFile.IsJobList(jobPath))
                    {
                        throw new InvalidOperationException(jobPath + " is a job list, not a single job. Name the job to run as well, with /job:\"<name>\".");
                    }

                    say("Loading " + jobPath);
                    procedure = WorkflowProcedureFile.Load(jobPath);
                }
                say(string.Format("Running workflow job \"{0}\" ({1} step(s))", procedure.ProcedureName, procedure.Steps.Count));

                // The licence check runs before the context is built, so a job with QuickBooks
                // steps stops before any step runs.
                var problem = QuickBooksFeatureProblem(procedure);
                if (problem != null)
                {
                    throw new InvalidOperationException(problem);
                }

                using (var context = new RunContext(procedure, jobPath, say))
                {
                    context.PersistProcedure = persist;
                    if (hostTables != null)
                    {
                        foreach (var table in hostTables)
                        {
                            if (table == null) continue;
                            context.HostTables.Add(table);
                            say(string.Format("Received host table \"{0}\" with {1} row(s).", table.Name, table.Rows.Count));
                        }
                    }

                    if (!string.IsNullOrEmpty(contextPath))
                    {
                        var contextTokens = Simple.Workflow.Menu.QbContextTokens.Load(contextPath);
                        foreach (var kvp in contextTokens.Values)
                        {
                            // Assigning by key replaces a repeated token instead of throwing as
                            // Add would.
                            context.QbContextTokens[kvp.Key] = kvp.Value;
                        }
                        say(string.Format("Loaded {0} QuickBooks context token(s).", contextTokens.Values.Count));
                    }

                    // Named arguments from the calling application. Applied after the context
                    // file, so an explicitly-named value always wins.
                    if (parameters != null && parameters.Count > 0)
                    {
                        foreach (var kvp in parameters)
                        {
                            // Empty keys are skipped and null values are stored as empty strings,
                            // but the logged count and key list still include every entry.
                            if (string.IsNullOrEmpty(kvp.Key)) continue;
                            context.QbContextTokens[kvp.Key] = kvp.Value ?? string.Empty;
                        }
                        say(string.Format("Received {0} parameter(s) from the calling application: ", parameters.Count) + string.Join(", ", parameters.Keys));
                    }

                    ProcedureRunner.Run(context);
                }

                say("Workflow job finished.");
                // This is reached only after the steps finish and the context is disposed without
                // an exception.
                result.Succeeded = true;
            }
            catch (Exception exc)
            {
                // The exception is kept so WriteLog can append its full text, including the stack
                // trace.
                result.Error = exc;
                result.Succeeded = false;
                say("ERROR: " + exc.Message);
            }

            return result;
        }

        /// <summary>
        /// When this installation is not licensed for QuickBooks, names the steps that need it,
        /// so the run stops with that reason rather than failing later.
        /// </summary>
        private static string QuickBooksFeatureProblem(WorkflowProcedure procedure)
        {
            if (WorkflowRuntime.IsQuickBooksEnabled) return null;

            var offenders = new List<string>();
            foreach (var step in procedure.Steps)
            {
                // Only steps whose type StepKinds flags are listed, in step order; steps named A
                // and B give "A", "B" in the message.
                if (!StepKinds.NeedsQuickBooks(step.StepType)) continue;
                offenders.Add("\"" + step.StepName + "\"");
            }

            if (offenders.Count == 0) return null;

            return "This workflow job uses QuickBooks, which is not included in this installation's "
                 + Reg32.GetOEMName("JalnoNix") + " license. The step(s) that need it: "
                 + string.Join(", ", offenders)
                 + ". Contact your supplier to add the QuickBooks feature.";
        }

        /// <summary>Convenience for headless callers: write the run's log to a text file.</summary>
        public static void WriteLog(JobRunResult result, string path)
        {
            var builder = new StringBuilder();
            foreach (var line in result.Log) builder.AppendLine(line);
            // When the run failed, a blank line separates the log from the exception text.
            if (result.Error != null) builder.AppendLine().AppendLine(result.Error.ToString());
            File.WriteAllText(path, builder.ToString());
        }
    }
}
