using System;
using System.IO;
using Simple.FileFunctions;
using Simple.Workflow.Engine;
using Simple.Workflow.Menu;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>
    /// Folder and file pickers that aim the dialog at a sensible starting place, so someone
    /// can click Browse and move straight to what they want rather than making the journey
    /// through the whole computer every time.
    ///
    /// The starting folder is chosen in this order:
    ///   1. the folder already in the box, but only when that folder actually exists - a
    ///      path that has gone stale should not strand the dialog in an empty folder
    ///   2. the job's own folder, so a job keeps its data beside itself
    ///   3. the last folder used anywhere in the app
    /// </summary>
    internal static class FileBrowse
    {
        /// <summary>
        /// The path of the job being edited, or an empty string when it has not been saved
        /// anywhere yet. Read from the editor at browse time rather than captured once, so
        /// a job saved mid-edit immediately gives its own folder to the next Browse button
        /// rather than waiting for the editor to be reopened.
        /// </summary>
        public static string JobFilePath
        {
            get
            {
                ProcedureViewModel job = ProcedureEditorWindow.CurrentProcedure;
                // Empty rather than null when no editor is open, so the path helpers get a string
                // either way.
                return job != null ? job.FilePath : string.Empty;
            }
        }

        public static string JobFolder
        {
            get
            {
                try
                {
                    string file = JobFilePath;
                    if( string.IsNullOrEmpty( file ) ) return string.Empty;
                    string folder = Path.GetDirectoryName( file );
                    // Empty when the folder no longer exists, so the caller moves on to the last
                    // folder used.
                    return !string.IsNullOrEmpty( folder ) && Directory.Exists( folder ) ? folder : string.Empty;
                }
                catch( Exception ) { return string.Empty; }
            }
        }

        public const string ExecutableFilter =
            "Programs (*.exe;*.bat;*.cmd)|*.exe;*.bat;*.cmd|All files (*.*)|*.*";

        public const string IndexFileFilter =
            "Index files (*.idx;*.log)|*.idx;*.log|All files (*.*)|*.*";

        /// <summary>
        /// Resolves a stored path against the job being edited.
        /// </summary>
        public static string Resolve( string stored ) =>
            PathTokens.ResolveJobPath( stored, JobFilePath );

        /// <summary>
        /// Turns a chosen path into the form stored with the job being edited.
        /// </summary>
        public static string Store( string chosen ) =>
            PathTokens.StoreJobPath( chosen, JobFilePath );

        /// <summary>
        /// Shows the open dialog and returns the chosen path, or null when it is cancelled.
        /// A file name in the current text is used for its folder and suggested as the file,
        /// because InitialDirectory ignores a file name.
        /// </summary>
        public static string PickFile( string currentValue, string filter, System.Windows.Window owner )
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = filter,
                CheckFileExists = true
            };

            if( !string.IsNullOrWhiteSpace( currentValue ) )
            {
                try
                {
                    // The current text may name a folder rather than a file; in that case it is
                    // used as the starting folder with no file suggested.
                    if( Directory.Exists( currentValue ) )
                    {
                        dialog.InitialDirectory = currentValue;
                    }
                    else
                    {
                        string folder = Path.GetDirectoryName( currentValue );
                        if( !string.IsNullOrEmpty( folder ) && Directory.Exists( folder ) )
                            dialog.InitialDirectory = folder;
                        // Suggest the file already named, so opening again needs no retyping.
                        dialog.FileName = Path.GetFileName( currentValue );
                    }
                }
                catch( ArgumentException ) { /* a path with characters never allowed in one, so say nothing */ }
            }

            // Falls back to the job's folder or the last folder used when the text gave no
            // existing folder.
            if( string.IsNullOrEmpty( dialog.InitialDirectory ) )
                dialog.InitialDirectory = StartFolder();

            bool? result = owner != null ? dialog.ShowDialog( owner ) : dialog.ShowDialog();
            if( result != true ) return null;

            CurrentFolder.Remember( dialog.FileName );
            return dialog.FileName;
        }

        /// <summary>
        /// A folder is chosen by picking any file inside it with the standard open dialog,
        /// whose suggested file name tells people what to do.
        /// </summary>
        public static string PickFolder( string currentValue, System.Windows.Window owner )
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select any file in the folder you want to use",
                CheckFileExists = false,
                FileName = "(select a file in the folder)",
                Filter = "All files (*.*)|*.*"
            };

            if( !string.IsNullOrWhiteSpace( currentValue ) && Directory.Exists( currentValue ) )
                dialog.InitialDirectory = currentValue;
            else
                dialog.InitialDirectory = StartFolder();

            bool? result = owner != null ? dialog.ShowDialog( owner ) : dialog.ShowDialog();
            if( result != true ) return null;

            // Whatever name is accepted, only the folder part is returned, so the placeholder name
            // itself never matters.
            string folder = Path.GetDirectoryName( dialog.FileName );
            CurrentFolder.Remember( folder );
            return folder;
        }

        private static string StartFolder()
        {
            string job = JobFolder;
            if( !string.IsNullOrEmpty( job ) )
                return job;

            return SafeCurrentFolder();
        }

        private static string SafeCurrentFolder()
        {
            // Any failure reading the last folder gives an empty string, so the dialog opens at
            // its own default.
            try { return CurrentFolder.Current ?? string.Empty; }
            catch( Exception ) { return string.Empty; }
        }

        public static string JalnoNixJobFilter =>
            Reg32.GetOEMName( "JalnoNix" ) + " jobs (*.sic)|*.sic|All files (*.*)|*.*";

        public static string ProcedureFilter => WorkflowFileType.FileFilter;
    }
}
