using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Simple.Workflow.Engine;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>
    /// Edits the step that runs a job of one of the products, and opens that job in its own
    /// product for editing.
    /// </summary>
    public partial class RunJalnoNixEditor : UserControl
    {
        public RunJalnoNixEditor()
        {
            InitializeComponent();
        }

        void Browse_Click(object sender, RoutedEventArgs e)
        {
            string path = FileBrowse.PickFile(FileBrowse.Resolve(ConfigPathBox.Text), SimpleProduct.AllJobsFilter, Window.GetWindow(this));
            if (path != null)
                ConfigPathBox.Text = FileBrowse.Store(path);
        }

        /// <summary>
        /// Export jobs open in the export window, capture jobs in the host's editor when it has
        /// one, and other jobs in their product started on them.
        /// </summary>
        void Edit_Click(object sender, RoutedEventArgs e)
        {
            string job = FileBrowse.Resolve(ConfigPathBox.Text);
            if (string.IsNullOrWhiteSpace(job)) return;
            SimpleProduct product = SimpleProduct.ForJobFile(job) ?? SimpleProduct.JalnoNix;

            string edited = null;
            if (product == SimpleProduct.Export)
                edited = ExportJobEditor.Edit(job, Window.GetWindow(this));
            else if (product == SimpleProduct.JalnoNix && WorkflowRuntime.CanEditCaptureJob)
                edited = WorkflowRuntime.EditCaptureJob(job, Path.GetDirectoryName(job));
            else if (product.CanEditFromCommandLine && !string.IsNullOrEmpty(product.InstalledPath))
                Process.Start(product.InstalledPath, product.EditArguments(job));
            else
                UserPrompt.Warn(product.DisplayName + " cannot open this job for editing from here.", "Edit the job", Window.GetWindow(this));

            // An editor that saved the job under another name hands that name back.
            if (!string.IsNullOrEmpty(edited))
                ConfigPathBox.Text = FileBrowse.Store(edited);
        }
    }
}
