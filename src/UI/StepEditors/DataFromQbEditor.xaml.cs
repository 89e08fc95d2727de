using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Simple.Workflow.Engine;
using Simple.Workflow.Engine.Qbxml;
using Simple.Workflow.Engine.Steps;
using Simple.Workflow.Job;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>
    /// Edits the step that reads records from QuickBooks, with a preview of
    /// the first rows the query returns.
    /// </summary>
    public partial class DataFromQbEditor : UserControl
    {
        // The most rows read for a preview.
        const int PreviewRowLimit = DataPreviewWindow.MaxRows;

        public DataFromQbEditor()
        {
            InitializeComponent();
            Loaded += (object s, RoutedEventArgs e) => {
                QueryTypeCombo.ItemsSource = QbxmlSchemaPaths.QueryTypes();
            };
        }

        async void Preview_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as DataFromQbStepViewModel;
            if (vm == null) return;

            DataFromQbSettings settings = vm.Settings;
            if (string.IsNullOrWhiteSpace(settings.QueryType))
            {
                // Asked before anything is queried, as a query needs a record type.
                UserPrompt.Info("Choose a record type to query first.", "Preview", Window.GetWindow(this));
                return;
            }

            // The preview asks the QuickBooks that the edited job connects to.
            ProcedureViewModel procedure = ProcedureEditorWindow.CurrentProcedure;
            QuickBooksConnection connection = procedure != null ? procedure.Procedure.Connection : QuickBooksConnection.Desktop;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The query runs off the UI thread so the window keeps painting; the settings
                // object is read there as it stands when the click happens.
                List<IReadOnlyDictionary<string, string>> rows = await Task.Run(() => ReadRows(settings, connection));
                // The wait cursor is cleared before the window opens, or it would stay over the
                // preview.
                Mouse.OverrideCursor = null;
                DataPreviewWindow.ShowRows(rows, "QuickBooks preview", Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                UserPrompt.Error("Preview failed", ex, Window.GetWindow(this));
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // Runs the query outside of any job, in a context of its own which
        // discards the log.
        static List<IReadOnlyDictionary<string, string>> ReadRows(DataFromQbSettings settings, QuickBooksConnection connection)
        {
            var rows = new List<IReadOnlyDictionary<string, string>>();
            // The empty log target and the throwaway procedure keep a preview from touching any
            // real job's state or log.
            using (var context = new RunContext(new WorkflowProcedure { Connection = connection }, string.Empty, _ => { }))
            {
                var source = new QbDataRowSource(settings, context);
                source.InitSource(new DataSourceOptions());
                // The limit is tested after MoveNext, so one row past the limit may be read but is
                // never kept; at most 200 rows are returned.
                while (source.MoveNext() && rows.Count < PreviewRowLimit)
                    rows.Add(source.CurrentRow);
            }
            return rows;
        }
    }
}
