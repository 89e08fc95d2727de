using System;
using System.IO;
using System.Xml.Serialization;
using Simple.FileFunctions;
using Simple.Workflow.Engine;
using Simple.Workflow.Job;

namespace Simple.Workflow.Menu
{
    /// <summary>
    /// Where the workflow jobs live on disk: one folder, and one sub-folder of samples
    /// holding the samples list.
    /// </summary>
    public static class WorkflowJobs
    {
        /// <summary>
        /// The folder a job list's relative workflow paths resolve against by default.
        /// </summary>
        public const string FolderName = "Workflow Jobs";

        /// <summary>The samples sub-folder.</summary>
        public const string SamplesFolderName = "Samples";

        /// <summary>
        /// The samples list.
        /// </summary>
        public const string SamplesListName = "Samples.siw";

        /// <summary>
        /// The Workflow Jobs folder: the configured package folder when one is set,
        /// otherwise the Workflow Jobs folder in My Documents.
        /// </summary>
        public static string Folder
        {
            get
            {
                // Any usable configured folder takes precedence over My Documents.
                string configured = ConfiguredFolder();
                if (!string.IsNullOrEmpty(configured)) return configured;

                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    FolderName);
            }
        }

        /// <summary>
        /// The configured folder, or <see cref="string.Empty"/> when none is usable:
        /// unset, not rooted, or not creatable.
        /// </summary>
        private static string ConfiguredFolder()
        {
            string configured;
            try
            {
                configured = Folders.GetDefaultFolder(Folders.DefaultFolders.DefaultPackageFolder);
            }
            catch (Exception)
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(configured)) return string.Empty;
            configured = configured.Trim();

            try
            {
                // A relative configured folder is rejected, since it would resolve against
                // whatever the working directory happens to be.
                if (!Path.IsPathRooted(configured)) return string.Empty;

                if (Directory.Exists(configured)) return configured;

                // Reading Folder can create the configured folder on disk; if creation fails, My
                // Documents is used instead.
                Directory.CreateDirectory(configured);
                return configured;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Both sample paths follow Folder, so they move when the configured folder changes.
        /// </summary>
        public static string SamplesFolder { get { return Path.Combine(Folder, SamplesFolderName); } }

        public static string SamplesListPath { get { return Path.Combine(SamplesFolder, SamplesListName); } }
    }
}
