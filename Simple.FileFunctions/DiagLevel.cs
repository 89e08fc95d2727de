namespace Simple.FileFunctions
{
    /// <summary>
    /// How much a product logs, ordered by detail. The number goes on a product's command line
    /// as <c>/d:</c>.
    /// </summary>
    public enum DiagLevel
    {
        /// <summary>No logging.</summary>
        None = 0,

        /// <summary>No logging; the same level as <see cref="None"/>.</summary>
        Off = None,

        /// <summary>Progress notes.</summary>
        Info = 1,

        /// <summary>Everything, with repeated detail left out.</summary>
        ReducedLogsAll = 2
    }
}
