using System;
using System.IO;
using System.Reflection;
using Simple.FileFunctions;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// Locates the installed JalnoNix.exe, expected in the folder containing this program.
    /// </summary>
    public static class JalnoNixProgram
    {
        /// <summary>File name of the JalnoNix executable.</summary>
        public const string ExeName = "JalnoNix.exe";

        /// <summary>
        /// Where JalnoNix is expected on this computer, or just the file name when the folder
        /// cannot be determined.
        /// </summary>
        public static string DefaultPath
        {
            get
            {
                string folder = ApplicationFolder();
                // When the folder cannot be found the bare file name is returned, so launching
                // relies on the search path.
                return string.IsNullOrEmpty(folder)
                    ? ExeName
                    : Path.Combine(folder, ExeName);
            }
        }

        /// <summary>True when JalnoNix.exe is present at <see cref="DefaultPath"/>.</summary>
        public static bool IsInstalled
        {
            get
            {
                try { return File.Exists(DefaultPath); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// The path to JalnoNix.exe to launch: the standard location when it is present,
        /// else <paramref name="configuredPath"/> when it names an existing file, else the file
        /// chosen through <paramref name="askUser"/> when it exists.
        /// Returns an empty string when JalnoNix cannot be found.
        /// </summary>
        public static string Resolve(string configuredPath, Func<string> askUser = null)
        {
            // The standard location wins over a configured path even when both exist.
            if (IsInstalled)
                return DefaultPath;

            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                try
                {
                    if (File.Exists(configuredPath))
                        return configuredPath;
                }
                catch (Exception) { }
            }

            if (askUser == null)
                return string.Empty;

            string chosen = askUser();
            // A cancelled or nonexistent choice returns empty, the same as not found.
            return !string.IsNullOrWhiteSpace(chosen) && File.Exists(chosen) ? chosen : string.Empty;
        }

        /// <summary>Shown when no JalnoNix location resolved.</summary>
        public static string NotFoundMessage
        {
            get
            {
                return Reg32.GetOEMName("JalnoNix") +
                    " could not be found. It is expected at:" + Environment.NewLine + DefaultPath +
                    Environment.NewLine + Environment.NewLine +
                    "Browse to JalnoNix.exe if it is installed somewhere else.";
            }
        }

        private static string ApplicationFolder()
        {
            try
            {
                Assembly entry = Assembly.GetEntryAssembly();
                if (entry != null && !string.IsNullOrEmpty(entry.Location))
                    return Path.GetDirectoryName(entry.Location);

                // Falls back to the base directory when there is no entry assembly, as under some
                // hosts.
                return AppDomain.CurrentDomain.BaseDirectory;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
