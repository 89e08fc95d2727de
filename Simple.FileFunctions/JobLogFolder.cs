using System;
using System.Globalization;
using System.IO;

namespace Simple.FileFunctions
{
    /// <summary>Where a JalnoNix job writes its daily log: one folder per job in the log folder, one file per day.</summary>
    public static class JobLogFolder
    {
        /// <summary>The log folder of the job <paramref name="configPath"/>, or empty when no job is named.</summary>
        public static string Resolve(string configPath)
        {
            if (string.IsNullOrWhiteSpace(configPath)) return string.Empty;
            return Path.Combine(Folders.GetDefaultFolder(Folders.DefaultFolders.DefaultLog), Path.GetFileNameWithoutExtension(configPath));
        }

        /// <summary>The file pattern of today's log files, such as <c>20261214*.log</c>.</summary>
        public static string TodaysPattern() => DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "*.log";
    }
}
