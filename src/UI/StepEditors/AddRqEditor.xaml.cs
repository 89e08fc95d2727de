using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Simple.Workflow.Engine.Qbxml;
using Simple.Workflow.Job;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>
    /// Edits the step that adds records to QuickBooks: the data source, the
    /// record type, how rows are processed and the field mappings.
    /// </summary>
    public partial class AddRqEditor : UserControl
    {
        ObservableCollection<XPathFieldMapping> _mappings;
        bool _loading;

        public AddRqEditor()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // WPF keeps this editor when another step of the same kind is selected and only
            // changes its DataContext, so the set-up is redone for the newly selected step.
            DataContextChanged += (s, e) => { if (IsLoaded) OnLoaded(s, null); };
            // Subscribed once, as the set-up may run again; while it runs, _loading keeps the
            // stored type from being written straight back.
            AllRowsRadio.Checked += ProcessType_Changed;
            ChangeValueRadio.Checked += ProcessType_Changed;
            ProgressRadio.Checked += ProcessType_Changed;
        }

        AddRqStepViewModel ViewModel => DataContext as AddRqStepViewModel;

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            AddRqStepViewModel vm = ViewModel;
            if (vm == null) return;

            // While this is set, the handlers below ignore the changes made by filling in the
            // controls.
            _loading = true;
            try
            {
                AddTypeCombo.ItemsSource = QbxmlSchemaPaths.AddTypes();

                // Any data source step but this one can feed it.
                ProcedureViewModel procedure = ProcedureEditorWindow.CurrentProcedure;
                if (procedure != null)
                {
                    // Names are compared without case, so a step never lists itself as its own
                    // source even when its name differs only in case.
                    string[] sources = procedure.DataSourceStepNames
                        .Where(n => !string.Equals(n, vm.StepName, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    DataSourceCombo.ItemsSource = sources;
                    LineItemSourceCombo.ItemsSource = sources;
                }

                RefreshFieldChoices();

                // The grid edits a copy; every add or remove writes the whole list back into the
                // settings, keeping their order. Edits inside a mapping reach the settings only if
                // the copy shares the mapping objects.
                _mappings = new ObservableCollection<XPathFieldMapping>(vm.Settings.Mappings);
                _mappings.CollectionChanged += (s, args) => {
                    vm.Settings.Mappings.Clear();
                    vm.Settings.Mappings.AddRange(_mappings);
                };
                MappingGrid.ItemsSource = _mappings;

                // Each radio is set from the stored type; a type matching none leaves all three
                // unchecked.
                SelectProcessType(vm.Settings.ProcessType);
                SelectProgressType(vm.Settings.ProgressFieldType);
                // Set here too, as the handler skips it while loading and an editor kept from
                // another step would keep that step's state.
                ProgressFields.IsEnabled = AllRowsRadio.IsChecked != true;
            }
            finally
            {
                _loading = false;
            }
        }

        void SelectProcessType(RecordProcessType type)
        {
            AllRowsRadio.IsChecked = type == RecordProcessType.AllRecords;
            ChangeValueRadio.IsChecked = type == RecordProcessType.ChangeValue;
            ProgressRadio.IsChecked = type == RecordProcessType.TrackProgressByValue;
        }

        void ProcessType_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || ViewModel == null) return;

            if (AllRowsRadio.IsChecked == true)
                ViewModel.Settings.ProcessType = RecordProcessType.AllRecords;
            else if (ChangeValueRadio.IsChecked == true)
                ViewModel.Settings.ProcessType = RecordProcessType.ChangeValue;
            else if (ProgressRadio.IsChecked == true)
                ViewModel.Settings.ProcessType = RecordProcessType.TrackProgressByValue;

            // The progress fields matter only when rows are not all processed every time.
            ProgressFields.IsEnabled = AllRowsRadio.IsChecked != true;
        }

        // The progress field's type is kept as an ADO type number, held in
        // each item's Tag.
        void SelectProgressType(int adoType)
        {
            foreach (ComboBoxItem item in ProgressTypeCombo.Items)
            {
                int type;
                // A tag that is not a number never matches.
                if (int.TryParse(Convert.ToString(item.Tag), out type) && type == adoType)
                {
                    ProgressTypeCombo.SelectedItem = item;
                    return;
                }
            }
            // A stored type not in the list shows the first item; the settings keep their number
            // until the user picks another.
            ProgressTypeCombo.SelectedIndex = 0;
        }

        void ProgressType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || ViewModel == null) return;

            var item = ProgressTypeCombo.SelectedItem as ComboBoxItem;
            if (item == null) return;

            int type;
            if (int.TryParse(Convert.ToString(item.Tag), out type))
                ViewModel.Settings.ProgressFieldType = type;
        }

        /// <summary>
        /// Both losing focus and selection changes refresh, so a record type typed into the box is
        /// picked up as well as one chosen from the list.
        /// </summary>
        void AddType_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            RefreshFieldChoices();
        }

        void AddType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            RefreshFieldChoices();
        }

        // The fields a mapping can target are the paths of the chosen
        // record type's add request.
        void RefreshFieldChoices()
        {
            AddRqStepViewModel vm = ViewModel;
            if (vm == null) return;

            string addType = vm.Settings.AddType;
            var paths = new List<string>();
            if (!string.IsNullOrWhiteSpace(addType))
                paths.AddRange(QbxmlSchemaPaths.PathsFor(addType + "AddRq"));
            XPathColumn.ItemsSource = paths;

            RefreshValueChoices();
        }

        // The values a mapping can take are the procedure's source fields as
        // %tokens%.
        void RefreshValueChoices()
        {
            var values = new List<string>();
            ProcedureViewModel procedure = ProcedureEditorWindow.CurrentProcedure;
            if (procedure != null && procedure.Procedure != null && procedure.Procedure.SourceFields != null)
            {
                foreach (string field in procedure.Procedure.SourceFields)
                {
                    if (!string.IsNullOrWhiteSpace(field))
                        values.Add("%" + field + "%");
                }
            }
            // The value choices are kept in the grid's Tag for its columns to read.
            MappingGrid.Tag = values;
        }

        void AddMapping_Click(object sender, RoutedEventArgs e)
        {
            if (_mappings == null) return;
            _mappings.Add(new XPathFieldMapping());
            // The new, empty mapping is selected so it can be filled in at once.
            MappingGrid.SelectedIndex = _mappings.Count - 1;
        }

        void RemoveMapping_Click(object sender, RoutedEventArgs e)
        {
            var mapping = MappingGrid.SelectedItem as XPathFieldMapping;
            if (mapping != null)
                _mappings.Remove(mapping);
        }
    }
}
