namespace Simple.Workflow.Job
{
    /// <summary>
    /// Read-only metadata about workflow step kinds.
    /// </summary>
    public static class StepKinds
    {
        /// <summary>True when a step of this kind talks to QuickBooks and therefore needs a resolved connection.</summary>
        public static bool NeedsQuickBooks(StepKind kind)
        {
            // A kind added here also needs a QuickBooks connection resolved before the run starts.
            return kind == StepKind.AddRq || kind == StepKind.DataFromQb || kind == StepKind.ModQb;
        }

        /// <summary>True when a step of this kind produces rows a following step can read.</summary>
        public static bool IsDataSource(StepKind kind)
        {
            // AddRqRunner resolves its sources through these kinds, so a new reader kind must be
            // added here as well.
            return kind == StepKind.DataFromIdx
                || kind == StepKind.DataFromOdbc
                || kind == StepKind.DataFromQb
                || kind == StepKind.DataFromHost;
        }
    }
}
