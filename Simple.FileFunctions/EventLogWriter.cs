using System;
using System.Diagnostics;

namespace Simple.FileFunctions
{
    /// <summary>Writes to the system event log. Never throws: a log that cannot be written is skipped.</summary>
    public static class EventLogWriter
    {
        /// <summary>The event source entries are written under.</summary>
        public static string DefaultSource { get; set; } = "Simple Software";

        /// <summary>Writes an error, with the exception's full text when there is one.</summary>
        public static void WriteError(string message, Exception exception, int eventId)
        {
            Write(exception == null ? message : message + Environment.NewLine + exception, EventLogEntryType.Error, eventId);
        }

        /// <summary>Writes a warning.</summary>
        public static void WriteWarning(string message, int eventId)
        {
            Write(message, EventLogEntryType.Warning, eventId);
        }

        private static void Write(string message, EventLogEntryType type, int eventId)
        {
            try { EventLog.WriteEntry(DefaultSource, message ?? string.Empty, type, eventId); }
            catch (Exception) { }
        }
    }
}
