using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Simple.FileFunctions;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>
    /// Edits the step that hands a folder to the external viewer. The editor
    /// only deals in the folder and the %tokens% in it - what a token means is
    /// the engine's business when it reaches the step.
    /// </summary>
    public partial class OpenFolderInViewEditor : UserControl
    {
        // The standard folder tokens offered in the token menu.
        static readonly string[] FolderTokens = {"%CONFIGFILEFOLDER%", "%DEFAULTINPUT%", "%DEFAULTOUTPUT%", "%DEFAULTLOG%", "%DEFAULTBACKUP%", "%DEFAULTTEMP%", "%DEFAULTCONFIG%", "%INSTALLDIR%", "%MYDOCUMENTS%", "%MYPICTURES%", "%MYDESKTOP%", "%COMMONDOCUMENTS%", "%APPDATA%", "%COMMONAPPDATA%"};

        public OpenFolderInViewEditor()
        {
            InitializeComponent();

            // The viewer is shown under the name the OEM branding gives it.
            string viewer = Reg32.GetOEMName("SimpleView");
            // The viewer's name comes from the branding, so it is built into the text here rather
            // than set in markup.
            InstructionsText.Text = "Opens a folder in " + viewer + " so the documents in it can be looked through - typically after an earlier step has written them." +
                " The path may contain %tokens%: a folder token from the list, or one naming a field of the QuickBooks record the job was started from." +
                " " + viewer + " is left open for whoever is at the screen, so the steps after this one do not wait for it.";
            FolderLabel.Text = "Folder to open in " + viewer;
        }

        void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // Tokens in the stored path are resolved so the picker opens at the real folder; the
            // chosen path is stored back through Store, and a cancelled pick leaves the box as it
            // was.
            string path = FileBrowse.PickFolder(FileBrowse.Resolve(FolderBox.Text), Window.GetWindow(this));
            if (path != null)
                FolderBox.Text = FileBrowse.Store(path);
        }

        void TokenButton_Click(object sender, RoutedEventArgs e)
        {
            // The menu may not exist yet if the button is clicked before the template is set up.
            if (TokenMenu == null) return;
            TokenMenu.ItemsSource = FolderTokens;
            TokenMenu.PlacementTarget = TokenButton;
            TokenMenu.Placement = PlacementMode.Bottom;
            TokenMenu.IsOpen = true;
        }

        void Token_Click(object sender, RoutedEventArgs e)
        {
            string token = (sender as MenuItem)?.Tag as string;
            if (string.IsNullOrEmpty(token)) return;
            int caret = FolderBox.SelectionStart;
            // The selection, if any, is replaced by the token; with none, the token is inserted at
            // the caret. For example, caret 4 with "ab" selected in "C:\xab\y" gives
            // "C:\x%APPDATA%\y".
            FolderBox.Text = FolderBox.Text.Remove(caret, FolderBox.SelectionLength).Insert(caret, token);
            // The caret goes just past the inserted token, so a further token follows it.
            FolderBox.CaretIndex = caret + token.Length;
            FolderBox.Focus();
        }
    }
}
