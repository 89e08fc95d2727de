namespace Simple.Workflow.Engine
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Outcome of running a job file.
    /// </summary>
    public sealed class JobRunResult
    {
        public string JobPath { get; set; } = string.Empty;

        public bool Succeeded { get; set; }

        public Exception Error { get; set; }

        /// <summary>
        /// Created with the result and never replaced; callers append to it.
        /// </summary>
        public List<string> Log { get; } = new List<string>();
    }
}
