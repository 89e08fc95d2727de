using Simple.Workflow.Job;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// How a data source step treats records that were already processed.
    /// </summary>
    public sealed class DataSourceOptions
    {
        /// <summary>How processed records are recognised and marked.</summary>
        public RecordProcessType ProcessType { get; set; }

        /// <summary>
        /// Its meaning is not shown here; any value is carried as-is.
        /// </summary>
        public int ProgressFieldType { get; set; }

        /// <summary>The field whose value marks a record as processed.</summary>
        public string ProgressField { get; set; } = string.Empty;

        /// <summary>
        /// Empty by default, like the other string options, never null unless set so.
        /// </summary>
        public string CurrentProgress { get; set; } = string.Empty;

        public string UnprocessedValue { get; set; } = string.Empty;

        public string ProcessedValue { get; set; } = string.Empty;
    }
}
