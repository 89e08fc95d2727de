using System;
using System.IO;
using Simple.FileFunctions;

namespace Simple.Workflow.Menu
{
    /// <summary>
    /// The folder the Open and Save dialogs start in: wherever the user last
    /// chose a file or folder, otherwise the Workflow Jobs folder.
    /// </summary>
    public static class CurrentFolder
    {
        private const string Section = "Workflow";
        private const string Setting = "CurrentFolder";

        public static string Current
        {
            get
            {
                string remembered = Remembered;
                // An empty or vanished remembered folder falls back to the Workflow Jobs folder.
                return string.IsNullOrEmpty(remembered) ? WorkflowJobs.Folder : remembered;
            }
        }

        /// <remarks>
        /// A folder is remembered, and a selected file contributes its folder. The
        /// file itself is never retained.
        /// </remarks>
        public static void Remember(string chosenPath)
        {
            // Blank input leaves the remembered folder unchanged rather than clearing it.
            if (string.IsNullOrWhiteSpace(chosenPath)) return;

            try
            {
                // A path that is not an existing folder is taken as a file, and its parent is
                // used.
                string folder = Directory.Exists(chosenPath)
                    ? chosenPath
                    : Path.GetDirectoryName(chosenPath);
                // A parent that does not exist is not recorded, so the setting only ever names a
                // folder that existed when written.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                Write(folder);
            }
            catch (Exception)
            {
                // A folder that cannot be read is not recorded.
            }
        }

        /// <summary>
        /// Writing empty makes Current fall back to the Workflow Jobs folder.
        /// </summary>
        public static void Clear() { Write(string.Empty); }

        private static string Remembered
        {
            get
            {
                try
                {
                    string value = Reg32.GetVBSetting(Setting, Section, string.Empty);
                    if (string.IsNullOrWhiteSpace(value)) return string.Empty;

                    value = value.Trim();
                    // A remembered folder that has since been deleted reads as empty.
                    return Directory.Exists(value) ? value : string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        private static void Write(string value)
        {
            // Registry failures are ignored; the folder is then simply not remembered.
            try { Reg32.SetVBSetting(Setting, Section, value ?? string.Empty); }
            catch (Exception) { }
        }
    }
}
