/*
 * Gathers the QuickBooks actions in one window: the Online settings dialog, a check of which
 * Desktop company file is open, and adding the job list to, or removing it from, the Desktop File
 * menu. Each long action runs its QuickBooks call on a worker thread between Busy and Report,
 * which disable and then re-enable all four action buttons, so a second action cannot start while
 * one is pending. Adding the menu first calls the save delegate passed in, so the list subscribed
 * matches what is on screen.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Simple.FileFunctions;
using Simple.Workflow.Engine.Qbxml;
using Simple.Workflow.Menu;

namespace Simple.Workflow.UI
{
    /// <summary>
    /// One place to connect the app to QuickBooks: the QuickBooks Online sign-in, the open
    /// company file, and the job list on the QuickBooks Desktop File menu.
    /// </summary>
    public partial class QuickBooksConnectorWindow : Window
    {
        /// <summary>
        /// Saves the open job list before it is put on the QuickBooks File menu.
        /// </summary>
        private readonly Action _saveList;

        /// <summary>
        /// saveList may be null, in which case AddMenu_Click skips the save.
        /// </summary>
        public QuickBooksConnectorWindow( Action saveList )
        {
            InitializeComponent();
            _saveList = saveList;
            string product = AppBranding.Name;
            IntroText.Text = "Connect " + product + " to QuickBooks. " +
                "Workflow jobs can read from and write to QuickBooks Online and QuickBooks Desktop, " +
                "and can be run from the QuickBooks Desktop File menu.";
            AddText.Text = "Put the jobs in the open job list on the QuickBooks Desktop File menu, so they can be run from inside QuickBooks. " +
                "Restart QuickBooks to see them.";
            RemoveText.Text = "Take " + product + " off the QuickBooks Desktop File menu.";
        }

        /// <summary>
        /// Opens the QuickBooks Online connection settings.
        /// </summary>
        private void Online_Click( object sender, RoutedEventArgs e )
        {
            // Opened modally; the status line and buttons are left as they are.
            new QboConnectionWindow { Owner = this }.ShowDialog();
        }

        private async void ShowCompany_Click( object sender, RoutedEventArgs e )
        {
            Busy( "Asking QuickBooks which company file is open..." );
            try
            {
                // Runs on a worker thread while QuickBooks answers; Report re-enables the buttons
                // on both the success and the error path.
                string company = await Task.Run( () => QbCompanyInfo.GetCurrentCompanyName() );
                Report( "QuickBooks company file: " + company );
            }
            catch( Exception ex )
            {
                Report( "Could not reach QuickBooks." );
                UserPrompt.Error( "Could not reach QuickBooks", ex, this );
            }
        }

        private async void AddMenu_Click( object sender, RoutedEventArgs e )
        {
            Busy( "Adding the job list to the QuickBooks File menu..." );
            try
            {
                // Save what is on screen first, so changes to the job list are not lost
                // when the menu is switched on.
                _saveList?.Invoke();

                // The save above runs on the UI thread, and if it throws, the menu is left
                // unchanged and the catch reports the error.
                MenuSubscriptionResult result = await Task.Run( () => QbMenuSubscription.Add() );
                // A failed result is reported with its StatusMessage, while exceptions go to the
                // catch; both paths end in Report.
                Report( result.Succeeded
                    ? "Added " + result.MenuItemCount + " job(s) to the QuickBooks File menu. Restart QuickBooks to see them."
                    : "Could not add the menu: " + result.StatusMessage );
            }
            catch( Exception ex )
            {
                Report( "Could not add the menu." );
                UserPrompt.Error( "Could not add the menu", ex, this );
            }
        }

        private async void RemoveMenu_Click( object sender, RoutedEventArgs e )
        {
            Busy( "Removing " + AppBranding.Name + " from the QuickBooks File menu..." );
            try
            {
                // Removing does not call the save delegate.
                MenuSubscriptionResult result = await Task.Run( () => QbMenuSubscription.Remove() );
                Report( result.Succeeded
                    ? "Removed " + AppBranding.Name + " from the QuickBooks File menu. Restart QuickBooks to see the change."
                    : "Could not remove the menu: " + result.StatusMessage );
            }
            catch( Exception ex )
            {
                Report( "Could not remove the menu." );
                UserPrompt.Error( "Could not remove the menu", ex, this );
            }
        }

        /// <summary>
        /// Busy and Report are paired around every long action; a path that skipped Report would
        /// leave all four buttons disabled.
        /// </summary>
        private void Busy( string message )
        {
            StatusText.Text = message;
            SetActionsEnabled( false );
        }

        private void Report( string message )
        {
            StatusText.Text = message;
            SetActionsEnabled( true );
        }

        /// <summary>
        /// Only these four buttons are toggled; the close handler stays usable while a call is
        /// pending.
        /// </summary>
        private void SetActionsEnabled( bool enabled )
        {
            OnlineButton.IsEnabled = enabled;
            CompanyButton.IsEnabled = enabled;
            AddButton.IsEnabled = enabled;
            RemoveButton.IsEnabled = enabled;
        }

        private void Close_Click( object sender, RoutedEventArgs e ) { Close(); }
    }
}
