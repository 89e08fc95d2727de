/*
 * Picks the program a step runs: the browse dialog starts from the box's path via
 * FileBrowse.Resolve, and a non-null choice goes back into the box via FileBrowse.Store.
 */
using System.Windows;
using System.Windows.Controls;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>Edits the step that runs any program.</summary>
    public partial class RunProgramEditor : UserControl
    {
        public RunProgramEditor()
        {
            InitializeComponent();
        }

        void Browse_Click(object sender, RoutedEventArgs e)
        {
            string path = FileBrowse.PickFile(FileBrowse.Resolve(ExePathBox.Text), FileBrowse.ExecutableFilter, Window.GetWindow(this));
            if (path != null)
                ExePathBox.Text = FileBrowse.Store(path);
        }
    }
}
