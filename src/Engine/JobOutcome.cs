namespace Simple.Workflow.Engine
{
    /// <summary>
    /// Turns a step's exit code into whether the run continues and the message to log.
    /// </summary>
    public static class JobOutcome
    {
        /// <summary>The step completed.</summary>
        public const int Completed = 0;

        /// <summary>The user canceled the step.</summary>
        public const int Canceled = 1;

        /// <summary>The step failed.</summary>
        public const int Error = 2;

        /// <summary>
        /// Whether a step's exit code means the steps after it should not run. Completed and
        /// -1 (no answer) both let the run continue.
        /// </summary>
        public static bool ShouldStopRun(int exitCode)
        {
            // Any other code, including negatives other than -1, stops the run.
            return exitCode != Completed && exitCode != -1;
        }

        /// <summary>The diagnostic line to write when a step's exit code ends the run.</summary>
        public static string Describe(string stepName, int exitCode)
        {
            switch (exitCode)
            {
                case Canceled:
                    return "\"" + stepName + "\" was canceled, so the steps after it will not run.";
                case Error:
                    return "\"" + stepName + "\" stopped on an error, so the steps after it will not run.";
                default:
                    // Codes other than 1 and 2 are printed as-is for diagnosis.
                    return "\"" + stepName + "\" reported failure (exit code " + exitCode.ToString() + "), " +
                        "so the steps after it will not run.";
            }
        }
    }
}
