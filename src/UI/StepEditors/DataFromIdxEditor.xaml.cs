using System.Windows;
using System.Windows.Controls;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>Edits the step that reads rows from a delimited text file, or the newest file in a folder.</summary>
    public partial class DataFromIdxEditor : UserControl
    {
        public DataFromIdxEditor()
        {
            InitializeComponent();
        }

        void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            string path = FileBrowse.PickFolder(FileBrowse.Resolve(FolderBox.Text), Window.GetWindow(this));
            if (path != null)
                FolderBox.Text = FileBrowse.Store(path);
        }

        void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            string path = FileBrowse.PickFile(FileBrowse.Resolve(FileBox.Text), FileBrowse.IndexFileFilter, Window.GetWindow(this));
            if (path != null)
                FileBox.Text = FileBrowse.Store(path);
        }
    }
}
