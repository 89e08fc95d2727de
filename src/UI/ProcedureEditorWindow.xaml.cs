/*
 * Edits one workflow job through a ProcedureViewModel that is the window's data context, and
 * publishes it in the static CurrentProcedure while the window is open so other code can read the
 * job's path. Save and Export follow the same sequence: commit the focused text, run Validate, and
 * only then hand the job to the view model, showing any exception as an error. Validate checks
 * step names for blanks and case-insensitive duplicates, then checks each step's named sources
 * against those names. The Add Step menu is rebuilt on every click and disables QuickBooks step
 * kinds when QuickBooks is unavailable.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Simple.FileFunctions;
using Simple.Workflow.Menu;
using Simple.Workflow.UI.StepEditors;

namespace Simple.Workflow.UI
{
    public partial class ProcedureEditorWindow : Window
    {
        private readonly ProcedureViewModel _viewModel;

        /// <summary>
        /// Set when an editor is constructed and cleared when that editor closes, so with two
        /// editors open it holds the later one, and closing either sets it to null.
        /// </summary>
        public static ProcedureViewModel CurrentProcedure { get; private set; }

        public ProcedureEditorWindow( ProcedureViewModel viewModel )
        {
            InitializeComponent();
            // Checked after InitializeComponent but before DataContext is set, so a missing view
            // model fails at construction rather than at the first binding or click.
            _viewModel = viewModel ?? throw new ArgumentNullException( nameof( viewModel ) );
            DataContext = _viewModel;
            CurrentProcedure = _viewModel;
            WindowPlacement.Attach( this, "ProcedureEditorWindow" );
            Closed += ( s, e ) => CurrentProcedure = null;
        }

        private void AddStep_Click( object sender, RoutedEventArgs e )
        {
            var menu = new ContextMenu();
            // Read once per menu opening, so every item in one menu agrees on availability.
            bool quickBooksAvailable = WorkflowRuntime.IsQuickBooksEnabled;

            foreach( var kind in StepViewModel.CreatableKinds )
            {
                // The Click handler adds this copy, so each item adds the kind it shows.
                var capturedKind = kind;
                var item = new MenuItem { Header = StepViewModel.DescribeKind( kind ) };

                if( !quickBooksAvailable && Simple.Workflow.Job.StepKinds.NeedsQuickBooks( kind ) )
                {
                    // Disabled rather than hidden, so people know the step exists and why
                    // it cannot be used, instead of wondering whether it has disappeared.
                    item.IsEnabled = false;
                    item.ToolTip = QuickBooksUnavailableReason();
                    // WPF does not show a tooltip on a disabled item unless this is set, and the
                    // reason would never be seen.
                    ToolTipService.SetShowOnDisabled( item, true );
                }
                else
                {
                    item.ToolTip = StepViewModel.DescribeKindDetail( kind );
                    item.Click += ( s, args ) => _viewModel.AddStep( capturedKind );
                }

                menu.Items.Add( item );
            }

            // The menu opens under the clicked element; sender must be a UIElement or this cast
            // throws.
            menu.PlacementTarget = (UIElement) sender;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Why the QuickBooks step kinds cannot be used, worded for the reason at hand,
        /// so someone is never told to install a connector that is already installed.
        /// </summary>
        private static string QuickBooksUnavailableReason()
        {
            // Installation is checked first, so the licensing message only appears when the
            // integration is installed.
            if( !InstallCapabilities.QuickBooksInstalled )
            {
                // A per-user install cannot have the integration, so its advice is to reinstall as
                // administrator rather than to select a feature.
                return InstallCapabilities.IsPerUserInstall
                    ? "The QuickBooks integration is not available in a per-user installation. Reinstall as an administrator to enable it."
                    : "The QuickBooks integration is not installed. Run the installer again and select the QuickBooks Integration feature to enable it.";
            }

            // Reached when the integration is installed but the QuickBooks step kinds are still
            // unavailable, which the message attributes to the license.
            return "QuickBooks is not included in this installation's " + Reg32.GetOEMName( "JalnoNix" ) +
                " license. Contact your supplier to add the QuickBooks feature.";
        }

        private void Save_Click( object sender, RoutedEventArgs e )
        {
            // Must run before Validate, so a step name just typed into a still-focused box is the
            // one checked and saved.
            CommitFocusedText();
            string problem = Validate();
            if( problem != null )
            {
                UserPrompt.Warn( problem, "Cannot save yet", this );
                return;
            }

            try
            {
                _viewModel.Save();
                // DialogResult becomes true only after Save returns; a failed save leaves the
                // window open with the edits intact.
                DialogResult = true;
                Close();
            }
            catch( Exception ex )
            {
                UserPrompt.Error( "Could not save the workflow job", ex, this );
            }
        }

        private void Export_Click( object sender, RoutedEventArgs e )
        {
            CommitFocusedText();
            string problem = Validate();
            if( problem != null )
            {
                UserPrompt.Warn( problem, "Cannot export yet", this );
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = WorkflowFileType.FileFilter,
                Title = "Export workflow job",
                FileName = SuggestedFileName,
                InitialDirectory = ExportFolder
            };

            // Cancelling stops here, before any folder is remembered.
            if( dialog.ShowDialog( this ) != true ) return;

            // Remembered before the export is tried, so the folder is kept even when writing
            // fails.
            CurrentFolder.Remember( dialog.FileName );

            try
            {
                // Unlike Save, a successful export leaves the editor open and the job still being
                // edited.
                _viewModel.Export( dialog.FileName );
                UserPrompt.Info( "Exported to " + dialog.FileName, "Export workflow job", this );
            }
            catch( Exception ex )
            {
                UserPrompt.Error( "Could not export the workflow job", ex, this );
            }
        }

        /// <summary>
        /// Enter clicks Save, the default button, while a text box still has focus and before
        /// its binding has written what was typed; this writes it first. An editable combo
        /// box's text box is bound through the combo box.
        /// </summary>
        private static void CommitFocusedText()
        {
            var box = Keyboard.FocusedElement as TextBox;
            if( box == null ) return;
            // In an editable ComboBox the focused TextBox belongs to its template, so
            // TemplatedParent finds the ComboBox whose Text carries the binding.
            var combo = box.TemplatedParent as ComboBox;
            var binding = combo != null ? combo.GetBindingExpression( ComboBox.TextProperty ) : box.GetBindingExpression( TextBox.TextProperty );
            // A box with no binding has nothing to commit.
            binding?.UpdateSource();
        }

        private string SuggestedFileName
        {
            get
            {
                // Example: a name of "  Q1: Sales " is trimmed to "Q1: Sales", and since ':' is an
                // invalid file-name character on Windows, the result is "Q1_ Sales.siw".
                string name = string.IsNullOrWhiteSpace( _viewModel.ProcedureName )
                    ? "Workflow Job"
                    : _viewModel.ProcedureName.Trim();

                foreach( char c in Path.GetInvalidFileNameChars() )
                    name = name.Replace( c, '_' );

                return name + ".siw";
            }
        }

        private string ExportFolder
        {
            get
            {
                // Default to the job's own folder when it has one, rather than somewhere new.
                try
                {
                    // Any exception from an unusual path is swallowed below, and the app's last
                    // folder is used instead.
                    string current = _viewModel.FilePath;
                    if( !string.IsNullOrEmpty( current ) )
                    {
                        string folder = Path.GetDirectoryName( current );
                        // A folder that has since been moved or deleted is skipped, so the dialog
                        // does not open somewhere that no longer exists.
                        if( !string.IsNullOrEmpty( folder ) && Directory.Exists( folder ) )
                            return folder;
                    }
                }
                catch( Exception ) { }

                return CurrentFolder.Current;
            }
        }

        /// <summary>
        /// Explains why a job cannot be saved or exported yet, or returns null when it is OK.
        /// Catching this while the job is still being built is much easier on people than
        /// finding out about it when the job runs.
        /// </summary>
        private string Validate()
        {
            // Collected once and reused by the blank check, the duplicate check and every lookup
            // in MissingSourceFor.
            var names = _viewModel.Steps.Select( s => s.StepName ).ToList();

            // Checked first, so the messages below always have a real name to quote.
            if( names.Any( string.IsNullOrWhiteSpace ) )
                return "Every step needs a name.";

            // Case is ignored, so "Load" and "load" clash; GroupBy keeps first-appearance order,
            // so the earliest duplicated name in step order is the one reported.
            string duplicate = names
                .GroupBy( n => n, StringComparer.OrdinalIgnoreCase )
                .Where( g => g.Count() > 1 )
                .Select( g => g.Key )
                .FirstOrDefault();

            if( duplicate != null )
                return "More than one step is called \"" + duplicate + "\". " +
                    "Step names are how other steps refer to them, so they must be unique.";

            // Steps are checked in order, and only the first broken reference is reported.
            foreach( var step in _viewModel.Steps )
            {
                string missing = MissingSourceFor( step, names );
                if( missing != null )
                    return "Step \"" + step.StepName + "\" reads from \"" + missing +
                        "\", but there is no step with that name.";
            }

            return null;
        }

        /// <summary>
        /// Returns the first source name a step reads that matches no step name, ignoring case, or
        /// null; a blank source counts as unset rather than missing, and step types not listed here
        /// are never flagged.
        /// </summary>
        private static string MissingSourceFor( StepViewModel step, System.Collections.Generic.List<string> names )
        {
            Func<string, string> check = source =>
                !string.IsNullOrWhiteSpace( source ) &&
                !names.Contains( source, StringComparer.OrdinalIgnoreCase ) ? source : null;

            if( step is AddRqStepViewModel addRq )
            {
                // The line-item source is only checked when the step uses it, so a leftover value
                // in an unused field does not block saving.
                string missing = check( addRq.Settings.DataSource );
                if( missing == null && addRq.Settings.UseLineItemDb )
                    missing = check( addRq.Settings.LineItemDataSource );
                return missing;
            }

            if( step is DataToOdbcStepViewModel dataToOdbc )
                return check( dataToOdbc.Settings.DataSource );

            // When both are missing, the merge source is reported before the match source.
            if( step is MatchAndMergeStepViewModel matchAndMerge )
                return check( matchAndMerge.Settings.MergeSource ) ??
                    check( matchAndMerge.Settings.MatchSource );

            return null;
        }

        private void QboSettings_Click( object sender, RoutedEventArgs e )
        {
            // Opened modally over the editor; its result is not read here.
            new QboConnectionWindow { Owner = this }.ShowDialog();
        }

        private void Cancel_Click( object sender, RoutedEventArgs e )
        {
            // False tells the caller that the edits were not saved.
            DialogResult = false;
            Close();
        }
    }
}
