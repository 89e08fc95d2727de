namespace Simple.Workflow.Menu
{
    /// <summary>
    /// The workflow job file type as the Open and Save dialogs offer it.
    /// </summary>
    public static class WorkflowFileType
    {
        /// <summary>The dialog filter for <c>.siw</c> workflow jobs.</summary>
        public const string FileFilter = "Workflow jobs (*.siw)|*.siw|All files (*.*)|*.*";
    }
}
