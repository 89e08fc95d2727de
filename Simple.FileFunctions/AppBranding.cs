namespace Simple.FileFunctions
{
    /// <summary>The name this application is shown under.</summary>
    public static class AppBranding
    {
        /// <summary>The workflow product's name, as branded on this machine.</summary>
        public static string Name => Reg32.GetOEMName("SimpleWorkflow");
    }
}
