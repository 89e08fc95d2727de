using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Simple.ControlLibrary.OAuth;
using Simple.FileFunctions;

namespace Simple.Workflow.Engine.Online
{
    /// <summary>Raised when QuickBooks Online itself says no - a rejected transaction, a bad realm, a
    /// revoked token - as opposed to a network or file failure.</summary>
    public sealed class QboException : Exception
    {
        public QboException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The QuickBooks Online call surface the workflow steps use. A thin HttpClient over the
    /// v3 Accounting API. An access token is obtained from the stored refresh token when none
    /// is in hand, and once more when a request comes back unauthorized.
    /// </summary>
    public sealed class QboClient : IDisposable
    {
        internal static string TokenEndpoint => OnServer("https://oauth.platform.intuit.com/oauth2/v1/tokens/bearer");
        internal static string ProductionBaseUrl => OnServer("https://quickbooks.api.intuit.com");
        internal static string SandboxBaseUrl => OnServer("https://sandbox-quickbooks.api.intuit.com");

        /// <summary>
        /// An Intuit address, moved to the same path on the server the IntuitServer setting
        /// names when one is set, such as a replacement of Intuit's servers for trying jobs out.
        /// </summary>
        internal static string OnServer(string intuitAddress)
        {
            string server = Reg32.GetVBSetting("IntuitServer", "QuickBooksOnline", string.Empty);
            return string.IsNullOrWhiteSpace(server) ? intuitAddress : server.TrimEnd('/') + new Uri(intuitAddress).AbsolutePath.TrimEnd('/');
        }
        /// <summary>
        /// Sent as the minorversion query parameter on every Accounting API request, which fixes
        /// the shape of the responses.
        /// </summary>
        internal const string MinorVersion = "70";

        private readonly QboCredentials _credentials;
        private readonly HttpClient _http = new HttpClient();
        private string _accessToken;

        public QboClient(QboCredentials credentials)
        {
            // The connection is checked at construction, so an unconnected client fails here
            // before any request is sent.
            _credentials = credentials ?? throw new ArgumentNullException("credentials");
            if (!_credentials.IsConnected)
            {
                throw new QboException("QuickBooks Online is not connected. Open the QuickBooks Online settings and sign in first.");
            }
        }

        public string BaseUrl => _credentials.UseSandbox ? SandboxBaseUrl : ProductionBaseUrl;

        /// <summary>
        /// Trade the stored refresh token for an access token. Optional: every request below
        /// does this on its own when there is no access token in hand, so it is only worth
        /// calling ahead of time to fail before anything is read.
        /// </summary>
        public async Task SignInAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // A new provider is built from the current refresh token on every call, so a rotated
            // token saved earlier is the one used next time.
            var provider = new GenericRefreshTokenProvider(TokenEndpoint, _credentials.ClientId, _credentials.ClientSecret, _credentials.RefreshToken);

            // The cancellation token is not passed on, so a sign-in already under way cannot be
            // cancelled.
            _accessToken = await provider.GetAccessTokenAsync().ConfigureAwait(false);

            // The token is saved as soon as it rotates. If it were not, the stored token might no
            // longer be accepted in the next process.
            if (!string.IsNullOrEmpty(provider.UpdatedTokenBlob))
            {
                _credentials.RefreshToken = provider.UpdatedTokenBlob;
                _credentials.LastRefreshedUtc = DateTime.UtcNow;
                _credentials.Save();
            }
            else
            {
                // With no rotated token, the timestamp is updated only in memory and nothing is
                // saved.
                _credentials.LastRefreshedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Create an Accounting entity of <paramref name="entityType"/> from <paramref name="body"/>.
        /// The response is QuickBooks's created record.
        /// </summary>
        public async Task<JObject> CreateAsync(string entityType, JObject body, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The entity name is lowercased for the URL path. For example, "Bill" posts to
            // /v3/company/{realm}/bill?minorversion=70.
            var url = string.Format("{0}/v3/company/{1}/{2}?minorversion={3}", BaseUrl, _credentials.RealmId, entityType.ToLowerInvariant(), MinorVersion);
            var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            return await SendAsync(HttpMethod.Post, url, content, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Run a query in the QuickBooks Online query language.
        /// </summary>
        public async Task<JObject> QueryAsync(string query, CancellationToken cancellationToken = default(CancellationToken))
        {
            var url = string.Format("{0}/v3/company/{1}/query?minorversion={2}", BaseUrl, _credentials.RealmId, MinorVersion);
            // The query goes as the raw request body with the application/text content type, not
            // as JSON.
            var content = new StringContent(query, Encoding.UTF8, "application/text");
            return await SendAsync(HttpMethod.Post, url, content, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>The connected company's name, read from the CompanyInfo query.</summary>
        public async Task<string> GetCompanyNameAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = await QueryAsync("select * from CompanyInfo", cancellationToken).ConfigureAwait(false);
            // Returns an empty string when the response has no CompanyInfo entry.
            var name = response.SelectToken("QueryResponse.CompanyInfo[0].CompanyName");
            return name == null ? string.Empty : name.ToString();
        }

        // ---------------------------------------------------------------

        private async Task<JObject> SendAsync(HttpMethod method, string url, HttpContent content, CancellationToken cancellationToken)
        {
            // The first request signs in on its own, so SignInAsync never has to be called first.
            if (string.IsNullOrEmpty(_accessToken))
            {
                await SignInAsync(cancellationToken).ConfigureAwait(false);
            }

            // The request content is disposed once sent, so keep its bytes for a retry.
            var payload = content == null ? null : await content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // The content type is kept as well, because ByteArrayContent has no type of its own.
            var contentType = content == null ? null : content.Headers.ContentType;

            var response = await SendOnceAsync(method, url, content, cancellationToken).ConfigureAwait(false);
            // There is only one retry. A second Unauthorized falls through and is reported as a
            // QboException.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The access token expired mid-run; trade the (rotating) refresh token once
                // and retry rather than aborting a job that is part-way through a file.
                response.Dispose();
                await SignInAsync(cancellationToken).ConfigureAwait(false);
                HttpContent retryContent = null;
                if (payload != null)
                {
                    retryContent = new ByteArrayContent(payload);
                    retryContent.Headers.ContentType = contentType;
                }
                response = await SendOnceAsync(method, url, retryContent, cancellationToken).ConfigureAwait(false);
            }

            using (response)
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new QboException(DescribeFault((int)response.StatusCode, body));
                }
                // An empty success body becomes an empty object, so callers never get null.
                return string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            }
        }

        /// <summary>
        /// A new HttpRequestMessage is built on each attempt because a request message cannot be
        /// sent twice.
        /// </summary>
        private Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string url, HttpContent content, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, url) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return _http.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// QBO faults come back as {"Fault": {"Error": [{"Message": ..., "Detail": ...,
        /// "code": ...}]}}; the first error is described, anything else is returned raw.
        /// </summary>
        public static string DescribeFault(int statusCode, string body)
        {
            try
            {
                // A body that is not JSON, or is empty, throws JsonException and falls back to the
                // raw HTTP description below.
                var error = JObject.Parse(body).SelectToken("Fault.Error[0]");
                if (error != null)
                {
                    var message = (string)error["Message"];
                    var detail = (string)error["Detail"];
                    var code = (string)error["code"];
                    var result = new StringBuilder();
                    result.Append("QuickBooks Online rejected the request");
                    if (!string.IsNullOrEmpty(code)) result.Append(" (").Append(code).Append(")");
                    if (!string.IsNullOrEmpty(message)) result.Append(": ").Append(message);
                    if (!string.IsNullOrEmpty(detail)) result.Append(" - ").Append(detail);
                    return result.ToString();
                }
            }
            catch (JsonException)
            {
                // Not a QBO fault envelope; fall through to the raw body.
            }
            return "QuickBooks Online returned HTTP " + statusCode + ": " + body;
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
