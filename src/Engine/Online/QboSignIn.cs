using System;
using System.Threading;
using System.Threading.Tasks;
using Simple.ControlLibrary.OAuth;

namespace Simple.Workflow.Engine.Online
{
    /// <summary>
    /// Connects the stored app credentials to a QuickBooks Online company through the browser
    /// sign-in; the authorization code arrives on a loopback redirect URI.
    ///
    /// Interactive only - this opens a browser and waits for a person.
    /// </summary>
    public static class QboSignIn
    {
        internal static string AuthorizationEndpoint => QboClient.OnServer("https://appcenter.intuit.com/connect/oauth2");
        internal const string Scopes = "com.intuit.quickbooks.accounting openid";

        /// <summary>
        /// The loopback redirect URI has to match one of the redirect URIs registered for the app,
        /// character for character.
        /// </summary>
        public const string RedirectUri = "http://localhost:8080/simpleqb/";

        /// <summary>
        /// Runs the whole browser round trip and stores the result. Throws rather than telling
        /// the caller what happened: a started round trip that times out, is cancelled, or comes
        /// back without a company is a failed attempt, and the caller has exactly two things to do
        /// with that - say so, and keep whatever was connected before.
        /// </summary>
        public static async Task ConnectAsync(QboCredentials credentials, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (credentials == null) throw new ArgumentNullException("credentials");
            if (!credentials.HasAppCredentials)
            {
                throw new InvalidOperationException("Enter the Client ID and Client Secret from your Intuit app before connecting.");
            }

            // The null argument is passed where no extra value applies. The flow waits for the
            // browser redirect to the loopback URI.
            var result = await LoopbackAuthorizationCodeFlow.RunAsync(
                AuthorizationEndpoint,
                QboClient.TokenEndpoint,
                credentials.ClientId,
                credentials.ClientSecret,
                RedirectUri,
                Scopes,
                null,
                cancellationToken).ConfigureAwait(false);

            string realmId;
            if (!result.RedirectParameters.TryGetValue("realmId", out realmId) || string.IsNullOrEmpty(realmId))
            {
                // Without this the app holds a valid token for an account it cannot name, and
                // every later run fails somewhere less obvious.
                throw new InvalidOperationException(
                    "QuickBooks did not say which company was authorized. Make sure a company is "
                    + "selected on the consent screen, and that the app requests the openid scope.");
            }

            // Nothing is changed or saved until the realm is known, so a failed attempt leaves the
            // previous connection stored.
            credentials.RefreshToken = result.RefreshToken;
            credentials.RealmId = realmId;
            credentials.LastRefreshedUtc = DateTime.UtcNow;
            credentials.Save();
        }

        public static void Disconnect(QboCredentials credentials)
        {
            // A null credentials object is ignored rather than thrown on.
            if (credentials == null) return;
            // The app Client ID and Client Secret are kept, so the user can reconnect without
            // entering them again.
            credentials.RefreshToken = string.Empty;
            credentials.RealmId = string.Empty;
            credentials.LastRefreshedUtc = default(DateTime);
            credentials.Save();
        }
    }
}
