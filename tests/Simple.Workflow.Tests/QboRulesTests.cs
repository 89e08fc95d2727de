/*
 * Checks the rules behind the online accounting connector that do not touch the network: building
 * a JSON record from field mappings, turning fault responses into messages, and loading stored
 * credentials. Map and Row are small builders for the test inputs.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Simple.Workflow.Engine.Online;
using Simple.Workflow.Job;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>The rules QuickBooks Online records, faults and credentials rest on.</summary>
    public class QboRulesTests
    {
        private static XPathFieldMapping Map(string xpath, string field) => new XPathFieldMapping { XPath = xpath, Field = field };

        /// <summary>
        /// The arguments alternate key and value, so an even count is expected.
        /// </summary>
        private static Dictionary<string, string> Row(params string[] pairs)
        {
            var row = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) row[pairs[i]] = pairs[i + 1];
            return row;
        }

        [Fact]
        public void PathsNestUnderTheEntityAndEmptyValuesAreLeftOut()
        {
            // The paths are written as "/Bill/", "Bill." and bare names, and all of them nest
            // under the entity without repeating its name.
            JObject bill = QboRecordBuilder.Build("Bill",
                new[] { Map("/Bill/VendorRef/value", "%V%"), Map("Bill.VendorRef.name", "Paper %V%"), Map("Memo", "%Missing%"), Map("PrivateNote", "%Empty%") },
                Row("V", "56", "Empty", ""), null);

            // %Missing% has no row value and stays literal; %Empty% resolves to an empty string,
            // so PrivateNote is left out.
            Assert.Equal("{\"VendorRef\":{\"value\":\"56\",\"name\":\"Paper 56\"},\"Memo\":\"%Missing%\"}", bill.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void ArrayPathsMakeOneEntryPerLineItemOrOneFromTheRow()
        {
            // "Line[]" marks an array, and %LineItem-Amount% reads Amount from each line item.
            var mappings = new[] { Map("Line[]/Amount", "%LineItem-Amount%"), Map("Line[]/Detail/Ref", "%LineItem-Account%") };
            var lines = new List<IReadOnlyDictionary<string, string>> { Row("Amount", "1", "Account", "7"), Row("Amount", "2", "Account", "") };

            JObject withLines = QboRecordBuilder.Build("Bill", mappings, Row(), lines);
            // With an empty list of line items, the single array entry is built from the row's own
            // values.
            JObject fromRow = QboRecordBuilder.Build("Bill", mappings, Row("Amount", "9", "Account", "3"), new List<IReadOnlyDictionary<string, string>>());

            // The second line's Account is empty, so that line has no Detail object at all.
            Assert.Equal("[{\"Amount\":\"1\",\"Detail\":{\"Ref\":\"7\"}},{\"Amount\":\"2\"}]", withLines["Line"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("[{\"Amount\":\"9\",\"Detail\":{\"Ref\":\"3\"}}]", fromRow["Line"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void FaultsAreDescribedFromTheirFirstErrorOrGivenRaw()
        {
            // Only the first error is used: its code, message and detail; the second error is
            // ignored.
            Assert.Equal("QuickBooks Online rejected the request (2020): Required param missing - Need VendorRef",
                QboClient.DescribeFault(400, "{\"Fault\":{\"Error\":[{\"Message\":\"Required param missing\",\"Detail\":\"Need VendorRef\",\"code\":\"2020\"},{\"Message\":\"second\"}]}}"));
            // A body that is not JSON is passed on as it is, after the HTTP status.
            Assert.Equal("QuickBooks Online returned HTTP 502: Bad gateway", QboClient.DescribeFault(502, "Bad gateway"));
        }

        [Fact]
        public void CredentialsThatCannotBeReadLoadAsNotConnected()
        {
            string path = Path.GetTempFileName();
            try
            {
                // A refresh token that is not in the form Load can read leaves the connection
                // marked as not connected instead of throwing.
                File.WriteAllText(path, "<QboConnection><RealmId>1</RealmId><RefreshToken>not protected</RefreshToken></QboConnection>");
                Assert.False(QboCredentials.Load(path).IsConnected);
                // A file that is not XML also loads as not connected.
                File.WriteAllText(path, "not xml");
                Assert.False(QboCredentials.Load(path).IsConnected);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
