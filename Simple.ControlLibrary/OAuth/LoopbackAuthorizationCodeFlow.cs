using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Simple.ControlLibrary.OAuth
{
    /// <summary>What a browser sign-in brought back.</summary>
    public sealed class AuthorizationResult
    {
        /// <summary>Every query parameter of the redirect, such as <c>code</c>, <c>state</c> or a provider's own.</summary>
        public IDictionary<string, string> RedirectParameters { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The refresh token the code was traded for.</summary>
        public string RefreshToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// The OAuth 2.0 authorization code flow for a desktop program: the system browser shows
    /// the sign-in page, the redirect comes back to a listener on the loopback redirect URI,
    /// and the code is traded for tokens.
    /// </summary>
    public static class LoopbackAuthorizationCodeFlow
    {
        // How long the browser is given to come back before the sign-in is given up.
        private static readonly TimeSpan RedirectTimeout = TimeSpan.FromMinutes(5);

        /// <param name="extraParameters">More query parameters for the sign-in page, or null.</param>
        public static async Task<AuthorizationResult> RunAsync(string authorizationEndpoint, string tokenEndpoint,
            string clientId, string clientSecret, string redirectUri, string scopes,
            IDictionary<string, string> extraParameters, CancellationToken cancellationToken)
        {
            string state = Guid.NewGuid().ToString("N");
            var query = new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["response_type"] = "code",
                ["scope"] = scopes,
                ["redirect_uri"] = redirectUri,
                ["state"] = state
            };
            if (extraParameters != null)
                foreach (KeyValuePair<string, string> parameter in extraParameters) query[parameter.Key] = parameter.Value;
            string signInUrl = authorizationEndpoint + (authorizationEndpoint.Contains("?") ? "&" : "?")
                + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));

            var result = new AuthorizationResult();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(redirectUri.EndsWith("/") ? redirectUri : redirectUri + "/");
                listener.Start();
                // A sign-in abandoned in the browser would otherwise keep the port for good.
                using (var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                using (waiting.Token.Register(listener.Stop))
                {
                    waiting.CancelAfter(RedirectTimeout);
                    // Windows hands an address to the browser through the shell; elsewhere the
                    // desktop's opener does, as Mono's shell execute does not.
                    var browser = Environment.OSVersion.Platform == PlatformID.Unix
                        ? new ProcessStartInfo("xdg-open", "\"" + signInUrl + "\"") { UseShellExecute = false }
                        : new ProcessStartInfo(signInUrl) { UseShellExecute = true };
                    Process.Start(browser)?.Dispose();

                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) when (waiting.IsCancellationRequested)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new TimeoutException("The sign-in was not finished in the browser within "
                            + RedirectTimeout.TotalMinutes + " minutes. Sign in again.");
                    }

                    var parameters = context.Request.QueryString;
                    foreach (string key in parameters.AllKeys.Where(k => k != null)) result.RedirectParameters[key] = parameters[key];
                    Answer(context, "You can close this window and return to the program.");
                }
            }

            if (result.RedirectParameters.TryGetValue("error", out string error))
                throw new InvalidOperationException("The sign-in was not completed: " + error);
            // A redirect that does not carry the state this sign-in sent did not come from it.
            if (!result.RedirectParameters.TryGetValue("state", out string returned) || returned != state)
                throw new InvalidOperationException("The sign-in answer did not match the request that was sent.");
            if (!result.RedirectParameters.TryGetValue("code", out string code) || string.IsNullOrEmpty(code))
                throw new InvalidOperationException("The sign-in answer held no authorization code.");

            JObject tokens = await TokenEndpointClient.PostAsync(tokenEndpoint, clientId, clientSecret,
                new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirectUri },
                cancellationToken).ConfigureAwait(false);
            result.RefreshToken = (string)tokens["refresh_token"] ?? string.Empty;
            return result;
        }

        private static void Answer(HttpListenerContext context, string message)
        {
            byte[] page = Encoding.UTF8.GetBytes("<html><body><p>" + WebUtility.HtmlEncode(message) + "</p></body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = page.Length;
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();
        }
    }
}
