/*
 * Sets up the Match And Merge step editor on load, and again when its DataContext changes while it
 * is loaded. It fills both source combos with the names of the procedure's Data From ODBC steps.
 * It binds the grid to an observable copy of the step's mappings. Each add to or removal from that
 * copy rewrites vm.Settings.Mappings completely, so the step settings follow the grid's rows.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Simple.Workflow.Job;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>
    /// Edits a Match And Merge step's sources and merge field-mapping grid.
    /// </summary>
    public partial class MatchAndMergeEditor : UserControl
    {
        /// <summary>
        /// This collection is rebuilt on every set-up and stays null until the first one.
        /// </summary>
        private ObservableCollection<FieldMergeMapping> _mappings;

        public MatchAndMergeEditor()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // WPF keeps this editor when another step of the same kind is selected and only
            // changes its DataContext, so the set-up is redone for the newly selected step.
            DataContextChanged += (s, e) => { if (IsLoaded) OnLoaded(s, null); };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            MatchAndMergeStepViewModel vm = DataContext as MatchAndMergeStepViewModel;
            // Any other DataContext leaves the editor as it is.
            if (vm == null) return;

            ProcedureViewModel procedure = ProcedureEditorWindow.CurrentProcedure;
            if (procedure != null)
            {
                string[] sources = procedure.Steps
                    .Where(s => s.Kind == StepKind.DataFromOdbc)
                    .Select(s => s.StepName)
                    .ToArray();
                MergeSourceCombo.ItemsSource = sources;
                MatchSourceCombo.ItemsSource = sources;
            }

            // The grid gets a copy, so its row changes reach the settings only through the handler
            // below.
            _mappings = new ObservableCollection<FieldMergeMapping>(vm.Settings.Mappings);
            _mappings.CollectionChanged += delegate
            {
                vm.Settings.Mappings.Clear();
                // Clearing and refilling the list keeps the settings in the grid's row order.
                vm.Settings.Mappings.AddRange(_mappings);
            };
            MappingGrid.ItemsSource = _mappings;
        }

        private void AddMapping_Click(object sender, RoutedEventArgs e)
        {
            if (_mappings == null) return;
            _mappings.Add(new FieldMergeMapping());
            // The new row is selected, ready to be filled in.
            MappingGrid.SelectedIndex = _mappings.Count - 1;
        }

        private void RemoveMapping_Click(object sender, RoutedEventArgs e)
        {
            FieldMergeMapping selected = MappingGrid.SelectedItem as FieldMergeMapping;
            if (selected != null) _mappings.Remove(selected);
        }
    }
}
