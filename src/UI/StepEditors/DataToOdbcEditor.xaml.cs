using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Simple.Workflow.Job;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>
    /// Edits the step that writes rows to an ODBC data source: the data
    /// source step feeding it, the password and the field mappings.
    /// </summary>
    public partial class DataToOdbcEditor : UserControl
    {
        ObservableCollection<XPathFieldMapping> _mappings;
        bool _loading;

        public DataToOdbcEditor()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // WPF keeps this editor when another step of the same kind is selected and only
            // changes its DataContext, so the set-up is redone for the newly selected step.
            DataContextChanged += (s, e) => { if (IsLoaded) OnLoaded(s, null); };
        }

        DataToOdbcStepViewModel ViewModel => DataContext as DataToOdbcStepViewModel;

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            DataToOdbcStepViewModel vm = ViewModel;
            if (vm == null) return;

            _loading = true;
            try
            {
                // A password box can not be bound, so it is filled in here.
                PasswordBox.Password = vm.Settings.Password ?? string.Empty;

                ProcedureViewModel procedure = ProcedureEditorWindow.CurrentProcedure;
                if (procedure != null)
                {
                    // The step itself is left out of its own sources, comparing names without
                    // case.
                    DataSourceCombo.ItemsSource = procedure.DataSourceStepNames
                        .Where(n => !string.Equals(n, vm.StepName, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                }

                // As in the add-records editor, adds and removes rewrite the settings' whole list
                // in grid order.
                _mappings = new ObservableCollection<XPathFieldMapping>(vm.Settings.Mappings);
                _mappings.CollectionChanged += (s, args) => {
                    vm.Settings.Mappings.Clear();
                    vm.Settings.Mappings.AddRange(_mappings);
                };
                MappingGrid.ItemsSource = _mappings;
            }
            finally
            {
                _loading = false;
            }
        }

        void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_loading || ViewModel == null) return;
            // Every key press saves the whole password into the settings.
            ViewModel.Settings.Password = PasswordBox.Password;
        }

        void AddMapping_Click(object sender, RoutedEventArgs e)
        {
            if (_mappings == null) return;
            _mappings.Add(new XPathFieldMapping());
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
