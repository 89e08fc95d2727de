// Replacement for Intuit's QuickBooks Online servers: not Intuit's code. One HttpListener on a
// loopback port serves the OAuth 2.0 token endpoint, a sign-in page stand-in that authorizes at
// once, and the v3 Accounting API's create and query calls for one company, kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuickBooksOnline
{
    /// <summary>The token endpoint, sign-in page and Accounting API of one app and one company.</summary>
    public sealed class QuickBooksOnlineServer : IDisposable
    {
        /// <summary>What each entity it can create needs to name the record: a name, or a reference to whom it is for.</summary>
        private static readonly Dictionary<string, string> RequiredFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Customer"] = "DisplayName", ["Vendor"] = "DisplayName", ["Item"] = "Name", ["Account"] = "Name",
            ["Bill"] = "VendorRef", ["Invoice"] = "CustomerRef"
        };

        private readonly object _lock = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>();
        private readonly Dictionary<string, DateTime> _accessTokens = new Dictionary<string, DateTime>();
        private readonly HashSet<string> _refreshTokens = new HashSet<string>();
        private readonly Dictionary<string, List<JObject>> _records = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
        private int _nextId = 1;

        /// <summary>Serves on a free loopback port for the app <paramref name="clientId"/> and the company <paramref name="realmId"/>.</summary>
        public QuickBooksOnlineServer(string clientId, string clientSecret, string realmId, string companyName)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            RealmId = realmId;
            _records["CompanyInfo"] = new List<JObject> { new JObject { ["Id"] = "1", ["CompanyName"] = companyName } };

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>Where it listens, such as <c>http://127.0.0.1:5123</c>.</summary>
        public string BaseUrl { get; }

        public string RealmId { get; }

        /// <summary>How long an access token is accepted; Intuit's last an hour.</summary>
        public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try { lock (_lock) Handle(context); }
                catch (Exception ex) { Reply(context, 500, new JObject { ["error"] = ex.Message }); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            if (path == "/connect/oauth2") SignIn(context);
            else if (path == "/oauth2/v1/tokens/bearer") Token(context);
            else if (path.StartsWith("/v3/company/" + RealmId + "/", StringComparison.Ordinal)) Accounting(context, path.Substring(("/v3/company/" + RealmId + "/").Length));
            else Reply(context, 404, new JObject { ["error"] = "Not found: " + path });
        }

        /// <summary>The sign-in page stand-in: whoever asks is signed in, and sent on to the redirect URI with a code.</summary>
        private void SignIn(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string redirect = query["redirect_uri"];
            // Only client_id and redirect_uri are checked, and scope and response_type are not
            // read; Intuit requires a scope and has the user sign in and approve the connection
            // before any code is sent.
            if (query["client_id"] != _clientId || string.IsNullOrEmpty(redirect))
            {
                Reply(context, 400, new JObject { ["error"] = "invalid_request" });
                return;
            }
            string code = Guid.NewGuid().ToString("N");
            _codes[code] = redirect;
            context.Response.Redirect(redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code
                + "&state=" + Uri.EscapeDataString(query["state"] ?? string.Empty) + "&realmId=" + RealmId);
            context.Response.Close();
        }

        private void Token(HttpListenerContext context)
        {
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret));
            if (context.Request.Headers["Authorization"] != expected)
            {
                Reply(context, 401, new JObject { ["error"] = "invalid_client" });
                return;
            }

            var form = Form(ReadBody(context));
            form.TryGetValue("grant_type", out string grant);
            bool granted = false;
            if (grant == "authorization_code" && form.TryGetValue("code", out string code) && _codes.TryGetValue(code, out string redirect))
            {
                // A code is good once, and only for the redirect URI it was issued to.
                _codes.Remove(code);
                granted = form.TryGetValue("redirect_uri", out string given) && given == redirect;
            }
            else if (grant == "refresh_token" && form.TryGetValue("refresh_token", out string refresh))
            {
                // Refresh tokens rotate: the one used is spent.
                granted = _refreshTokens.Remove(refresh);
            }
            if (!granted)
            {
                Reply(context, 400, new JObject { ["error"] = "invalid_grant" });
                return;
            }

            string access = Guid.NewGuid().ToString("N");
            string newRefresh = Guid.NewGuid().ToString("N");
            _accessTokens[access] = DateTime.UtcNow + AccessTokenLifetime;
            _refreshTokens.Add(newRefresh);
            Reply(context, 200, new JObject
            {
                ["token_type"] = "bearer",
                ["access_token"] = access,
                ["refresh_token"] = newRefresh,
                ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds,
                ["x_refresh_token_expires_in"] = 8726400
            });
        }

        private void Accounting(HttpListenerContext context, string entity)
        {
            string authorization = context.Request.Headers["Authorization"] ?? string.Empty;
            string token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : string.Empty;
            if (!_accessTokens.TryGetValue(token, out DateTime expires) || expires <= DateTime.UtcNow)
            {
                Reply(context, 401, Fault("AUTHENTICATION", "3200", "message=AuthenticationFailed; statusCode=401", "Token expired or unknown"));
                return;
            }

            string body = ReadBody(context);
            // The query is read from the request body only, as a POST sends it; Intuit's API also
            // takes it from the query parameter of a GET, which here arrives as an empty body and
            // gets the 4000 fault.
            if (entity == "query")
            {
                // Only select * from one entity parses; clauses Intuit's query language accepts,
                // such as WHERE, ORDERBY, STARTPOSITION and MAXRESULTS, are answered here with the
                // 4000 fault.
                Match select = Regex.Match(body, @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
                if (!select.Success)
                {
                    Reply(context, 400, Fault("ValidationFault", "4000", "Error parsing query", "Only select * from an entity is understood: " + body));
                    return;
                }
                string name = select.Groups[1].Value;
                _records.TryGetValue(name, out List<JObject> found);
                var rows = new JArray((found ?? new List<JObject>()).Select(r => r.DeepClone()));
                string key = found == null ? name : _records.Keys.First(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
                Reply(context, 200, new JObject { ["QueryResponse"] = new JObject { [key] = rows, ["startPosition"] = 1, ["maxResults"] = rows.Count }, ["time"] = Now() });
                return;
            }

            // Only creation is served, so a path such as customer/5, which Intuit answers with
            // that record, lands here and gets the unsupported fault.
            string type = RequiredFields.Keys.FirstOrDefault(k => k.Equals(entity, StringComparison.OrdinalIgnoreCase));
            if (type == null)
            {
                Reply(context, 400, Fault("ValidationFault", "2010", "Unsupported Operation", "Creating " + entity + " is not supported."));
                return;
            }
            JObject record = JObject.Parse(body);
            string required = RequiredFields[type];
            // Only the single field in RequiredFields is checked; Intuit also rejects duplicate
            // display names and bills or invoices without lines, and checks that the references
            // exist.
            if (record[required] == null || string.IsNullOrWhiteSpace(record[required].ToString()))
            {
                Reply(context, 400, Fault("ValidationFault", "2020", "Required param missing, need to supply the required value for the API",
                    "Required parameter " + required + " is missing in the request"));
                return;
            }

            record["Id"] = (_nextId++).ToString();
            record["SyncToken"] = "0";
            record["MetaData"] = new JObject { ["CreateTime"] = Now() };
            if (!_records.ContainsKey(type)) _records[type] = new List<JObject>();
            _records[type].Add(record);
            Reply(context, 200, new JObject { [type] = record.DeepClone(), ["time"] = Now() });
        }

        private static JObject Fault(string type, string code, string message, string detail) => new JObject
        {
            ["Fault"] = new JObject
            {
                ["Error"] = new JArray(new JObject { ["Message"] = message, ["Detail"] = detail, ["code"] = code }),
                ["type"] = type
            },
            ["time"] = Now()
        };

        private static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");

        private static string ReadBody(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static Dictionary<string, string> Form(string body) =>
            body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => Uri.UnescapeDataString(pair[0].Replace('+', ' ')),
                              pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty);

        private static void Reply(HttpListenerContext context, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
