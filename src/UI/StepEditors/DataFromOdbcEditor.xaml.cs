using System.Windows;
using System.Windows.Controls;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>Edits the step that reads rows from a database table or a custom select.</summary>
    public partial class DataFromOdbcEditor : UserControl
    {
        bool _loading;

        public DataFromOdbcEditor()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // WPF keeps this editor when another step of the same kind is selected and only
            // changes its DataContext, so the set-up is redone for the newly selected step.
            DataContextChanged += (s, e) => { if (IsLoaded) OnLoaded(s, null); };
        }

        DataFromOdbcStepViewModel ViewModel => DataContext as DataFromOdbcStepViewModel;

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // A password box can not be bound, so it is filled in here.
            _loading = true;
            PasswordBox.Password = ViewModel.Settings.Password ?? string.Empty;
            _loading = false;
        }

        void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_loading || ViewModel == null) return;
            ViewModel.Settings.Password = PasswordBox.Password;
        }
    }
}
