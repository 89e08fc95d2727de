/*
 * Runs online workflow jobs against an in-process QuickBooksOnlineServer, signing in through the
 * OAuth flow and reading records back with QboClient. The constructor points the IntuitServer
 * setting at the server's BaseUrl, turns the feature on, and puts the sandbox folder first on PATH
 * so its xdg-open script is what sign-in launches. That script fetches the sign-in URL with curl
 * and follows redirects, so sign-in completes unattended. Dispose restores PATH, clears the
 * setting and feature, deletes saved credentials, then stops the server and removes the folder.
 * Connect must run before any job or Records call, since both load the credentials it saves.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuickBooksOnline;
using Simple.ControlLibrary.OAuth;
using Simple.FileFunctions;
using Simple.Workflow.Engine;
using Simple.Workflow.Engine.Online;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>Online jobs run against the local replacement of Intuit's servers.</summary>
    public class QuickBooksOnlineJobTests : IDisposable
    {
        private readonly Sandbox _box = new Sandbox();
        /// <summary>
        /// The client id and secret must match the ones Connect sends; the realm id and company
        /// name are the values the tests expect back.
        /// </summary>
        private readonly QuickBooksOnlineServer _server = new QuickBooksOnlineServer("app-id", "app-secret", "9130357", "Online Books Inc");
        /// <summary>
        /// Read as the instance is created, before the constructor prepends the sandbox folder, so
        /// Dispose can restore the original value.
        /// </summary>
        private readonly string _savedPath = Environment.GetEnvironmentVariable("PATH");

        public QuickBooksOnlineJobTests()
        {
            Reg32.SetVBSetting("IntuitServer", "QuickBooksOnline", _server.BaseUrl);
            Sandbox.SetQuickBooksFeature(true);
            // The browser stand-in follows the sign-in page to the redirect, as a person signing in would.
            _box.WriteScript("xdg-open", "exec curl -s -L -o /dev/null \"$1\"\n");
            // With the sandbox folder first, this xdg-open is found before any installed one.
            Environment.SetEnvironmentVariable("PATH", _box.Folder + Path.PathSeparator + _savedPath);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _savedPath);
            Reg32.SetVBSetting("IntuitServer", "QuickBooksOnline", string.Empty);
            Sandbox.SetQuickBooksFeature(false);
            // Credentials live at a shared default path, so they are deleted to keep one test's
            // sign-in from reaching the next.
            QboCredentials.Delete();
            _server.Dispose();
            _box.Dispose();
        }

        /// <summary>
        /// Signs in synchronously, then reloads from disk so the caller gets what was saved rather
        /// than the object passed in.
        /// </summary>
        private static QboCredentials Connect()
        {
            var credentials = new QboCredentials { ClientId = "app-id", ClientSecret = "app-secret" };
            QboSignIn.ConnectAsync(credentials).GetAwaiter().GetResult();
            return QboCredentials.Load();
        }

        /// <summary>
        /// Queries every record of one entity. When the QueryResponse holds no entry for it, an
        /// empty JArray is returned in place of null.
        /// </summary>
        private static JArray Records(string entity)
        {
            using (var client = new QboClient(QboCredentials.Load()))
                return (JArray)client.QueryAsync("select * from " + entity).GetAwaiter().GetResult()["QueryResponse"][entity] ?? new JArray();
        }


        [Fact]
        public void SignInStoresTheRealmAndAProtectedTokenAndDisconnectKeepsTheApp()
        {
            // Empty credentials are refused with this message before sign-in goes any further.
            var refused = Assert.Throws<InvalidOperationException>(() => QboSignIn.ConnectAsync(new QboCredentials()).GetAwaiter().GetResult());
            Assert.Equal("Enter the Client ID and Client Secret from your Intuit app before connecting.", refused.Message);

            QboCredentials connected = Connect();

            Assert.True(connected.IsConnected);
            Assert.Equal("9130357", connected.RealmId);
            // The refresh token must not appear as plain text in the saved credentials file.
            Assert.DoesNotContain(connected.RefreshToken, File.ReadAllText(QboCredentials.DefaultPath));

            // Disconnect clears the realm and the connection but keeps the app's id and secret for
            // the next sign-in.
            QboSignIn.Disconnect(connected);
            QboCredentials after = QboCredentials.Load();
            Assert.False(after.IsConnected);
            Assert.Equal(string.Empty, after.RealmId);
            Assert.Equal("app-id", after.ClientId);
            Assert.Equal("app-secret", after.ClientSecret);
        }

        [Fact]
        public void AddsBillsWithTheirLinesAndLogsARejectedBillWithTheFault()
        {
            Connect();
            // B-1 has two line rows and B-2 and B-3 one each; a line joins a bill when its Bill
            // column equals the bill's field 1.
            string lines = _box.Database("lines.db", "CREATE TABLE Lines (Bill TEXT, Amount TEXT, Account TEXT)",
                "INSERT INTO Lines VALUES ('B-1', '120.00', '7'), ('B-1', '30.00', '8'), ('B-2', '5.00', '7'), ('B-3', '9.00', '7')");
            // B-2's vendor field is empty. The server rejects that bill with a fault naming
            // VendorRef, and it is left out of the count, giving 2 of 3.
            string bills = _box.Write("bills.idx", "r,B-1,56\nr,B-2,\nr,B-3,57\n");
            string job = _box.WriteJob("Bills", "Online",
                ("Bills", 3, "<IndexFile>" + bills + "</IndexFile><UseFolder>False</UseFolder>"),
                ("Lines", 4, "<ConnectionString>" + lines + "</ConnectionString><SelectString>SELECT * FROM Lines</SelectString><UseCustomSelectStr>True</UseCustomSelectStr>"),
                ("Add", 6, "<DataSource>Bills</DataSource><RequestType>Bill</RequestType><UseLineItemDatabase>True</UseLineItemDatabase>"
                    + "<LineItemDataSource>Lines</LineItemDataSource><MainMatchField>1</MainMatchField><LineItemMatchField>Bill</LineItemMatchField>"
                    + Sandbox.Mapping("DocNumber", "%1%") + Sandbox.Mapping("VendorRef/value", "%2%") + Sandbox.Mapping("Line[]/Amount", "%LineItem-Amount%")
                    + Sandbox.Mapping("Line[]/DetailType", "AccountBasedExpenseLineDetail")
                    + Sandbox.Mapping("Line[]/AccountBasedExpenseLineDetail/AccountRef/value", "%LineItem-Account%")));

            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            JArray stored = Records("Bill");
            Assert.Equal(new[] { "B-1", "B-3" }, stored.Select(b => (string)b["DocNumber"]));
            // B-1's two line rows become two Line elements in table order, each with its own
            // amount and account.
            Assert.Equal(new[] { "120.00/7", "30.00/8" }, stored[0]["Line"].Select(l => (string)l["Amount"] + "/" + (string)l.SelectToken("AccountBasedExpenseLineDetail.AccountRef.value")));
            // The log gives the Id the server assigned to the created record.
            Assert.Contains("B-1: created (Bill Id " + stored[0]["Id"] + ")", result.Log);
            Assert.Contains(result.Log, l => l.StartsWith("QuickBooks Online rejected the request (2020)") && l.Contains("VendorRef"));
            Assert.Contains("2 record(s) processed by step \"Add\".", result.Log);
        }

        [Fact]
        public async Task QueryStepRowsAreTheCompanysRecords()
        {
            Connect();
            using (var client = new QboClient(QboCredentials.Load()))
                foreach (string name in new[] { "Paper Co", "Ink Ltd" })
                    await client.CreateAsync("Vendor", new JObject { ["DisplayName"] = name, ["BillAddr"] = new JObject { ["Id"] = "77", ["City"] = "Leeds" } });
            string target = _box.Database("vendors.db", "CREATE TABLE Vendors (Name TEXT, City TEXT, Ref TEXT)");
            string job = _box.WriteJob("Copy", "Online",
                ("Vendors", 5, "<RequestType>Vendor</RequestType>"),
                ("Write", 7, "<DataSource>Vendors</DataSource><ConnectionString>" + target + "</ConnectionString><DestTable>Vendors</DestTable>"
                    + Sandbox.Mapping("Name", "%DisplayName%") + Sandbox.Mapping("City", "%City%") + Sandbox.Mapping("Ref", "%Id%")));

            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            Assert.Equal(new[] { "Paper Co/Leeds", "Ink Ltd/Leeds" }, Sandbox.Query(target, "SELECT * FROM Vendors").Select(r => r["Name"] + "/" + r["City"]));
            // The record's Id, not its address's, which the response gives first.
            Assert.Equal(Records("Vendor").Select(v => (string)v["Id"]), Sandbox.Query(target, "SELECT Ref FROM Vendors").Select(r => r["Ref"]));
        }

        [Fact]
        public void CompanyNameIsTheConnectedCompanys()
        {
            // The target is disposed after the call; the name is the connected company's.
            using (var target = new QboTarget(Connect()))
                Assert.Equal("Online Books Inc", target.GetCompanyName());
        }

        [Fact]
        public async Task AnAccessTokenThatExpiresMidRunIsRenewedAndTheRotatedTokenSaved()
        {
            string before = Connect().RefreshToken;
            // Access tokens now last 2 seconds and the Wait step's script sleeps 3, so the Second
            // step starts with an expired token and must renew it.
            _server.AccessTokenLifetime = TimeSpan.FromSeconds(2);
            string rows = _box.Write("people.idx", "r,Erin\n");
            string wait = _box.WriteScript("wait.sh", "sleep 3\n");
            string add = "<DataSource>Rows</DataSource><RequestType>Customer</RequestType>" + Sandbox.Mapping("DisplayName", "%1%");
            string job = _box.WriteJob("Slow", "Online",
                ("Rows", 3, "<IndexFile>" + rows + "</IndexFile><UseFolder>False</UseFolder>"),
                ("First", 6, add),
                ("Wait", 2, "<ExePath>" + wait + "</ExePath><WaitOnReturn>True</WaitOnReturn>"),
                ("Second", 6, add));

            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            Assert.Contains("1 record(s) processed by step \"Second\".", result.Log);
            // Renewal rotates the refresh token, and the run writes the new one back to the
            // credentials file.
            string saved = QboCredentials.Load().RefreshToken;
            Assert.NotEqual(before, saved);
            // The token saved is the live one: the spent ones are refused, it is not.
            var spent = new GenericRefreshTokenProvider(_server.BaseUrl + "/oauth2/v1/tokens/bearer", "app-id", "app-secret", before);
            await Assert.ThrowsAsync<InvalidOperationException>(() => spent.GetAccessTokenAsync());
            Assert.NotNull(await new GenericRefreshTokenProvider(_server.BaseUrl + "/oauth2/v1/tokens/bearer", "app-id", "app-secret", saved).GetAccessTokenAsync());
        }
    }
}
