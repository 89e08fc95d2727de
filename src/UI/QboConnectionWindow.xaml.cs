/*
 * Edits the QuickBooks Online app credentials held in one QboCredentials object, which is loaded
 * when the window opens and saved on Save and before each sign-in. Every action first copies the
 * boxes into that object with CaptureFields and then acts on it: Connect waits for the browser
 * sign-in, Test asks for the company name on a worker thread, and Disconnect clears the sign-in.
 * ShowStatus redraws the status line and button states from the object after each change.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using Simple.FileFunctions;
using Simple.Workflow.Engine.Online;

namespace Simple.Workflow.UI
{
    /// <summary>
    /// How the app connects to QuickBooks Online, using the Client ID and Client Secret of
    /// the user's own Intuit app and a browser sign-in to authorize a company.
    /// </summary>
    public partial class QboConnectionWindow : Window
    {
        /// <summary>
        /// The one object the boxes are read into and that QboSignIn and QboTarget work on, so
        /// changes made by sign-in or disconnect show up in ShowStatus.
        /// </summary>
        private readonly QboCredentials _credentials;

        public QboConnectionWindow()
        {
            InitializeComponent();
            IntroText.Text = AppBranding.Name +
                " connects to QuickBooks Online as your own Intuit app. " +
                "Create an app at developer.intuit.com, copy its Client ID and Client Secret here, " +
                "then sign in to authorize the company you want jobs to write to.";

            _credentials = QboCredentials.Load();
            ClientIdBox.Text = _credentials.ClientId;
            ClientSecretBox.Password = _credentials.ClientSecret;
            SandboxCheck.IsChecked = _credentials.UseSandbox;
            // Shown so it can be copied into the Intuit app; the box is never read back.
            RedirectUriBox.Text = QboSignIn.RedirectUri;

            ShowStatus();
        }

        private void ShowStatus()
        {
            if( _credentials.IsConnected )
            {
                StatusText.Text = "Connected to company " + _credentials.RealmId +
                    ( _credentials.UseSandbox ? " (sandbox)" : string.Empty ) +
                    ( _credentials.LastRefreshedUtc == default ? string.Empty
                        : ", last refreshed " + _credentials.LastRefreshedUtc.ToLocalTime() );
            }
            else
            {
                StatusText.Text = _credentials.HasAppCredentials
                    ? "Not connected. Sign in to authorize a company."
                    : "Enter your Intuit app's Client ID and Client Secret, then sign in.";
            }

            // Connect stays available whether or not a company is connected; Test and Disconnect
            // need a stored connection.
            ConnectButton.IsEnabled = true;
            TestButton.IsEnabled = _credentials.IsConnected;
            DisconnectButton.IsEnabled = _credentials.IsConnected;
        }

        private void CaptureFields()
        {
            _credentials.ClientId = ClientIdBox.Text.Trim();
            // The secret is taken exactly as typed, without the Trim applied to the Client ID.
            _credentials.ClientSecret = ClientSecretBox.Password;
            _credentials.UseSandbox = SandboxCheck.IsChecked == true;
        }

        private async void Connect_Click( object sender, RoutedEventArgs e )
        {
            CaptureFields();

            if( !_credentials.HasAppCredentials )
            {
                UserPrompt.Info( "Enter the Client ID and Client Secret from your Intuit app first.",
                    "Sign in", this );
                return;
            }

            // Saved before the browser round trip, so the entered app details are kept even if
            // sign-in fails or is abandoned.
            _credentials.Save();
            StatusText.Text = "Waiting for you to finish signing in in your browser...";
            // Disabled while waiting, so a second click cannot start another sign-in; the finally
            // block re-enables it.
            ConnectButton.IsEnabled = false;

            try
            {
                // The await resumes on the UI thread, so ShowStatus and the prompts below can use
                // the controls.
                await QboSignIn.ConnectAsync( _credentials );
                ShowStatus();
                UserPrompt.Info( "Connected to QuickBooks Online.", "Sign in", this );
            }
            catch( Exception ex )
            {
                ShowStatus();
                UserPrompt.Error( "Could not sign in", ex, this );
            }
            finally
            {
                ConnectButton.IsEnabled = true;
            }
        }

        private async void Test_Click( object sender, RoutedEventArgs e )
        {
            CaptureFields();
            TestButton.IsEnabled = false;
            StatusText.Text = "Asking QuickBooks Online which company this is...";

            try
            {
                // The company lookup runs on a thread-pool thread so the window stays responsive,
                // and the QboTarget is disposed before the name is returned.
                string name = await Task.Run( () =>
                {
                    using( var target = new QboTarget( _credentials ) )
                    {
                        return target.GetCompanyName();
                    }
                } );

                StatusText.Text = "Connected to " + name + ( _credentials.UseSandbox ? " (sandbox)" : string.Empty );
            }
            catch( Exception ex )
            {
                StatusText.Text = "Connection test failed.";
                UserPrompt.Error( "Connection test failed", ex, this );
            }
            finally
            {
                // Re-enabled from the connection state as it stands after the test, success or
                // failure.
                TestButton.IsEnabled = _credentials.IsConnected;
            }
        }

        private void Disconnect_Click( object sender, RoutedEventArgs e )
        {
            if( !UserPrompt.Confirm(
                "Forget the stored QuickBooks Online sign-in?" + Environment.NewLine + Environment.NewLine +
                "Your Client ID and Secret are kept, so you can sign in again without re-entering them.",
                "Disconnect", this ) )
                return;

            // Afterward, ShowStatus shows the sign-in prompt, because the app credentials remain.
            QboSignIn.Disconnect( _credentials );
            ShowStatus();
        }

        private void Save_Click( object sender, RoutedEventArgs e )
        {
            CaptureFields();
            // Saves without signing in, so app details can be stored before the first sign-in.
            _credentials.Save();
            DialogResult = true;
            Close();
        }

        private void Close_Click( object sender, RoutedEventArgs e ) { Close(); }
    }
}
