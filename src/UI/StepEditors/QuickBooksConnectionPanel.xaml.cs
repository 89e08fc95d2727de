using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Simple.Workflow.Engine.Qbxml;

namespace Simple.Workflow.UI.StepEditors
{
    /// <summary>
    /// Where and how the procedure reaches QuickBooks: the installed
    /// QuickBooks program or QuickBooks Online.
    /// </summary>
    public partial class QuickBooksConnectionPanel : UserControl
    {
        // The SDK is looked for once per panel, the first time the desktop
        // option is chosen (or is already chosen when the page opens).
        bool _sdkChecked;

        public QuickBooksConnectionPanel()
        {
            InitializeComponent();

            // Each panel gets a group name of its own, so the two choices of
            // one panel do not interfere with those of another; and the
            // procedure is set directly, as the panel is sometimes made before
            // it has been put into the window's tree.
            string group = "QbTarget_" + Guid.NewGuid().ToString("N");
            DesktopOption.GroupName = group;
            OnlineOption.GroupName = group;
            // Set here and again on Loaded, in case nothing was current when the panel was made.
            DataContext = ProcedureEditorWindow.CurrentProcedure;

            // Subscribed after the group names are set; the check runs at most once, whichever of
            // this and Loaded comes first.
            DesktopOption.Checked += (object s, RoutedEventArgs e) => CheckDesktopSdkOnce();

            // Chosen already when the page opens - an existing procedure - so
            // there is no change to notice, and the SDK is looked for now.
            Loaded += (object s, RoutedEventArgs e) => {
                if (DataContext == null)
                    DataContext = ProcedureEditorWindow.CurrentProcedure;
                if (DesktopOption.IsChecked == true)
                    CheckDesktopSdkOnce();
            };
        }

        /// <summary>
        /// Checks for the QuickBooks SDK the first time the desktop option is
        /// chosen; when it is missing, the SDK check is run once the page has
        /// finished loading.
        /// </summary>
        void CheckDesktopSdkOnce()
        {
            // Set before the SDK is looked at, so a missing SDK is reported once per panel even if
            // the option is chosen again.
            if (_sdkChecked)
                return;
            _sdkChecked = true;

            if (QbSdkCheck.IsAvailable)
                return;

            // Dispatched rather than run straight away, so no dialog is opened
            // while the page is still being set up.
            Dispatcher.BeginInvoke(new Action(() => QbSdkCheck.EnsureAvailable(Window.GetWindow(this))), DispatcherPriority.Loaded);
        }

        void QboSettings_Click(object sender, RoutedEventArgs e)
        {
            // Modal, so the settings window closes before the user can go back to this page.
            new QboConnectionWindow {Owner = Window.GetWindow(this)}.ShowDialog();
        }
    }
}
