/*
 * Shows one workflow job list at a time, held in _list, and runs, edits, adds and removes its
 * jobs. OpenList loads a list, makes it the current one and draws it through ShowEntries. Each
 * change to the list goes through SaveList, which writes the list and records its path as current.
 * A job kept inside the list is edited as a copy and saved by saving the whole list. A job in its
 * own file is edited and written back at its resolved path. A run happens on a worker thread, and
 * its log lines are sent back to the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Simple.Workflow.Engine;
using Simple.Workflow.Job;
using Simple.Workflow.Menu;

namespace Simple.Workflow.UI
{
    /// <summary>
    /// The workflow job list: its jobs, run with their log shown here, edited, added and
    /// removed, and other lists opened in its place.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts as an empty list, so the window still has a list when the first load fails.
        /// </summary>
        private WorkflowJobList _list = new WorkflowJobList();

        /// <summary>
        /// Opens the list at <paramref name="jobListPath"/> with <paramref name="selectJobName"/>
        /// selected; null opens the resolved list with its first job selected.
        /// </summary>
        public MainWindow( string jobListPath, string selectJobName )
        {
            InitializeComponent();
            WindowPlacement.Attach( this, "MainWindow" );
            // A null path falls back to the resolved list path; when the named job is not found,
            // OpenList selects the first job.
            OpenList( jobListPath ?? WorkflowJobList.ResolvedPath, selectJobName );
        }

        /// <summary>
        /// Null when nothing is selected; each command that needs a job returns early on null.
        /// </summary>
        private WorkflowJobEntry Selected => JobList.SelectedItem as WorkflowJobEntry;

        private void OpenList( string path, string selectJobName )
        {
            try
            {
                // _list is replaced only when Load succeeds, so a failed open keeps the list,
                // title and current path already in place.
                _list = WorkflowJobList.Load( path );
            }
            catch( Exception ex )
            {
                UserPrompt.Error( "Could not open the job list", ex, this );
                return;
            }

            // The list on screen is the one the QuickBooks File menu and the next start use.
            WorkflowJobList.CurrentPath = _list.SourcePath;
            RecentJobLists.Remember( _list.SourcePath );
            Title = "Workflow Jobs - " + _list.SourcePath;
            // A name that is not found selects the first job, and an empty list selects nothing.
            ShowEntries( _list.FindByName( selectJobName ) ?? _list.Procedures.FirstOrDefault() );
        }

        private void ShowEntries( WorkflowJobEntry select )
        {
            // Clearing ItemsSource first makes the list view read Procedures again even though the
            // same collection object is assigned.
            JobList.ItemsSource = null;
            JobList.ItemsSource = _list.Procedures;
            JobList.SelectedItem = select;
        }

        /// <summary>Saves the list where it belongs and makes that the current list.</summary>
        private void SaveList()
        {
            // Save may throw. SaveList_Click reports that to the user, while other callers get the
            // exception, and CurrentPath is then left unchanged.
            _list.Save();
            WorkflowJobList.CurrentPath = _list.SourcePath;
        }

        private async void Run_Click( object sender, RoutedEventArgs e )
        {
            WorkflowJobEntry entry = Selected;
            if( entry == null ) return;

            WorkflowProcedure procedure;
            // The job is loaded before the button is disabled, so a job that cannot be loaded is
            // reported and no run starts.
            try { procedure = _list.LoadProcedure( entry ); }
            catch( Exception ex ) { UserPrompt.Error( "Could not load the workflow job", ex, this ); return; }

            // source is passed to the runner. For a job in its own file, it is also where persist
            // writes the procedure back; an embedded job lives inside the list, so persisting it
            // means saving the list.
            string source = _list.ResolveEntryFolderSource( entry );
            // A run that moves its progress cursor writes it back where the job came from.
            Action<WorkflowProcedure> persist = entry.IsEmbedded
                ? (Action<WorkflowProcedure>)( p => SaveList() )
                : p => WorkflowProcedureFile.Save( p, source );

            // The saved log-level preference is copied onto the runtime before each run, so a
            // changed preference takes effect on the next run.
            WorkflowRuntime.LogLevelThisRun = LogLevelPreference.Level;
            LogBox.Clear();
            // Disabling Run stops a second run from starting while this one is in flight.
            RunButton.IsEnabled = false;
            // The run happens off the UI thread, each log line is shown as it comes.
            JobRunResult result = await Task.Run( () => JobRunner.RunProcedure( procedure, source,
                line => Dispatcher.BeginInvoke( new Action( () => LogBox.AppendText( line + Environment.NewLine ) ) ),
                persist: persist ) );
            // The await resumes on the UI thread, so the button can be touched here.
            RunButton.IsEnabled = true;

            if( !result.Succeeded )
                UserPrompt.Error( "The workflow job did not complete", result.Error, this );
        }

        private void Edit_Click( object sender, RoutedEventArgs e )
        {
            WorkflowJobEntry entry = Selected;
            if( entry == null ) return;

            try
            {
                if( entry.IsEmbedded )
                {
                    // A copy is edited, so a cancelled edit leaves the list's job as it was.
                    EditEmbedded( entry, WorkflowProcedureFile.Clone( entry.Job ) );
                    return;
                }

                string path = _list.ResolveEntryPath( entry );
                new ProcedureEditorWindow( new ProcedureViewModel( _list.LoadProcedure( entry ), path ) ) { Owner = this }.ShowDialog();
            }
            catch( Exception ex )
            {
                UserPrompt.Error( "Could not open the workflow job", ex, this );
            }
        }

        /// <summary>Edits a job kept in the list; saving puts it in the list and saves the list.</summary>
        private void EditEmbedded( WorkflowJobEntry entry, WorkflowProcedure procedure )
        {
            // The empty path means the job has no file of its own; SaveHandler decides how it is
            // stored instead.
            var model = new ProcedureViewModel( procedure, string.Empty )
            {
                SaveHandler = () =>
                {
                    // The entry takes the edited object: the clone when editing, or the fresh
                    // procedure from New.
                    entry.Job = procedure;
                    // Contains tells a new job from one already listed, so a new job saved twice
                    // in one editor session is added once.
                    if( !_list.Procedures.Contains( entry ) )
                    {
                        // A new job is listed under the name it was saved with.
                        if( !string.IsNullOrWhiteSpace( procedure.ProcedureName ) ) entry.Name = procedure.ProcedureName;
                        _list.Procedures.Add( entry );
                    }
                    SaveList();
                }
            };
            // The list is redrawn with the entry selected only when the editor closes with a true
            // result.
            if( new ProcedureEditorWindow( model ) { Owner = this }.ShowDialog() == true )
                ShowEntries( entry );
        }

        private void New_Click( object sender, RoutedEventArgs e )
        {
            string name = "New Job";
            // Names are tried as New Job, New Job 2, New Job 3 and so on. For example, with New
            // Job and New Job 2 already listed, the loop stops at New Job 3.
            for( int number = 2; _list.FindByName( name ) != null; number++ )
                name = "New Job " + number;

            // The entry is not added here; EditEmbedded adds it only when the editor saves.
            EditEmbedded( new WorkflowJobEntry { Name = name }, new WorkflowProcedure { ProcedureName = name } );
        }

        private void Add_Click( object sender, RoutedEventArgs e )
        {
            var dialog = new OpenFileDialog
            {
                Title = "Add a workflow job file",
                Filter = WorkflowFileType.FileFilter,
                InitialDirectory = CurrentFolder.Current
            };
            if( dialog.ShowDialog( this ) != true ) return;
            CurrentFolder.Remember( dialog.FileName );

            try
            {
                // Loading the file both checks that it is a workflow job and supplies its name. A
                // job without a name is listed under its file name, so Daily.siw becomes Daily.
                string name = WorkflowProcedureFile.Load( dialog.FileName ).ProcedureName;
                var entry = new WorkflowJobEntry
                {
                    Name = string.IsNullOrWhiteSpace( name ) ? Path.GetFileNameWithoutExtension( dialog.FileName ) : name,
                    FileName = _list.StorablePath( dialog.FileName )
                };
                _list.Procedures.Add( entry );
                ShowEntries( entry );
                // SaveList_Click reports a failed save itself, so the catch below only sees load
                // errors.
                SaveList_Click( sender, e );
            }
            catch( Exception ex )
            {
                UserPrompt.Error( "That file is not a workflow job", ex, this );
            }
        }

        private void Remove_Click( object sender, RoutedEventArgs e )
        {
            WorkflowJobEntry entry = Selected;
            if( entry == null ) return;
            if( !UserPrompt.Confirm( "Remove \"" + entry.Name + "\" from the list? A job file stays on disk.", "Remove job", this ) ) return;

            _list.Procedures.Remove( entry );
            // After a removal the first remaining job is selected, or nothing when the list is
            // empty.
            ShowEntries( _list.Procedures.FirstOrDefault() );
            SaveList_Click( sender, e );
        }

        private void SaveList_Click( object sender, RoutedEventArgs e )
        {
            try { SaveList(); }
            catch( Exception ex ) { UserPrompt.Error( "Could not save the job list", ex, this ); }
        }

        private void Open_Click( object sender, RoutedEventArgs e )
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open a job list",
                Filter = "Job lists (*.xml;*.siw)|*.xml;*.siw|All files (*.*)|*.*",
                InitialDirectory = CurrentFolder.Current
            };
            if( dialog.ShowDialog( this ) != true ) return;
            CurrentFolder.Remember( dialog.FileName );

            // A single job file is refused here; it belongs in a list through Add.
            if( !WorkflowFile.IsJobList( dialog.FileName ) )
            {
                UserPrompt.Warn( dialog.FileName + " is not a job list. Use Add Job File to put a single job in the list.", "Open a job list", this );
                return;
            }
            OpenList( dialog.FileName, null );
        }

        private void Recent_SubmenuOpened( object sender, RoutedEventArgs e )
        {
            // The menu is rebuilt each time it opens, so it shows the recent paths as they stand
            // now.
            RecentMenu.Items.Clear();
            foreach( string path in RecentJobLists.Paths )
            {
                var item = new MenuItem { Header = path };
                // Each handler captures the path of its own loop pass, because foreach gives every
                // iteration a fresh variable.
                item.Click += ( s, args ) => OpenRecent( path );
                RecentMenu.Items.Add( item );
            }
            // An empty list of recent files shows a disabled placeholder, so the submenu still
            // opens.
            if( RecentMenu.Items.Count == 0 )
                RecentMenu.Items.Add( new MenuItem { Header = "(none)", IsEnabled = false } );
        }

        private void OpenRecent( string path )
        {
            // The file is checked before OpenList runs, so a file that has gone produces a warning
            // rather than a load error.
            if( !File.Exists( path ) )
            {
                // A list that has gone is dropped from the recent lists.
                RecentJobLists.Forget( path );
                UserPrompt.Warn( path + " no longer exists.", "Open a job list", this );
                return;
            }
            OpenList( path, null );
        }

        private void QuickBooks_Click( object sender, RoutedEventArgs e )
        {
            // The connector window is handed SaveList, so it can save this list and make it the
            // current one.
            new QuickBooksConnectorWindow( SaveList ) { Owner = this }.ShowDialog();
        }

        private void Close_Click( object sender, RoutedEventArgs e ) { Close(); }
    }
}
