using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Online
{
    /// <summary>
    /// A live company reached over the internet - every operation is one HTTPS call to
    /// QuickBooks Online. A rejected add is reported in the outcome rather than thrown.
    /// </summary>
    public sealed class QboTarget : IQuickBooksTarget, IDisposable
    {
        private readonly QboClient _client;

        public QboTarget(QboCredentials credentials)
        {
            // Throws QboException immediately when credentials are not connected, through the
            // QboClient constructor.
            _client = new QboClient(credentials);
        }

        /// <summary>The name of the company the stored tokens are connected to.</summary>
        public string GetCompanyName() => Await(_client.GetCompanyNameAsync());

        public QbAddOutcome AddRecord(string recordType, List<XPathFieldMapping> mappings, IReadOnlyDictionary<string, string> row, List<IReadOnlyDictionary<string, string>> lineItems)
        {
            var body = QboRecordBuilder.Build(recordType, mappings, row, lineItems);
            // The payload is captured before sending, so the outcome reports what was sent whether
            // the add succeeds or fails.
            var payload = body.ToString(Newtonsoft.Json.Formatting.None);

            try
            {
                var response = Await(_client.CreateAsync(recordType, body));
                return new QbAddOutcome
                {
                    Succeeded = true,
                    SentPayload = payload,
                    Message = Describe(recordType, response),
                };
            }
            catch (QboException exc)
            {
                return new QbAddOutcome
                {
                    Succeeded = false,
                    SentPayload = payload,
                    Message = exc.Message,
                };
            }
        }

        /// <summary>
        /// Every row of <paramref name="recordType"/>, flattened to one level: nested objects
        /// contribute their own keys, a record's own value of a key wins over a nested one, and
        /// arrays are skipped.
        /// </summary>
        public List<IReadOnlyDictionary<string, string>> Query(string recordType)
        {
            // The record type goes straight into the query text and into the token path below, so
            // it has to be the exact entity name.
            var response = Await(_client.QueryAsync("select * from " + recordType));
            var rows = new List<IReadOnlyDictionary<string, string>>();
            var array = response.SelectToken("QueryResponse." + recordType) as JArray;
            if (array == null) return rows;

            foreach (var record in array)
            {
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Flatten(record as JObject, fields);
                rows.Add(fields);
            }
            return rows;
        }

        private static void Flatten(JObject record, Dictionary<string, string> into)
        {
            if (record == null) return;
            var children = new List<JObject>();
            foreach (var property in record)
            {
                var child = property.Value as JObject;
                if (child != null)
                {
                    // Nested objects are flattened after this level's own values, so a record's
                    // Id wins over an address's Id even when the address comes first.
                    children.Add(child);
                    continue;
                }
                // Arrays are line items; the list has no use for them as a cell value.
                if (property.Value is JArray) continue;
                // A key already taken, at this level or an outer one, keeps its value.
                if (!into.ContainsKey(property.Key))
                {
                    // A JSON null is not a C# null, so it is written through ToString() as ""
                    // here.
                    into[property.Key] = property.Value == null ? string.Empty : property.Value.ToString();
                }
            }
            foreach (var child in children) Flatten(child, into);
        }

        private static string Describe(string recordType, JObject response)
        {
            // The response envelope is {"Bill": {"Id": "123", "DocNumber": "1001", ...}}.
            var created = response.SelectToken(recordType);
            var id = created == null ? null : (string)created["Id"];
            var number = created == null
                ? null
                : ((string)created["DocNumber"]) ?? ((string)created["DisplayName"]) ?? ((string)created["Name"]);
            // A record with no document number or name is labelled by its Id.
            number = number ?? id;

            if (!string.IsNullOrEmpty(number))
            {
                return number + ": created (" + recordType + " Id " + id + ")";
            }
            return recordType + " created.";
        }

        // The steps call the target synchronously (IQuickBooksTarget). GetResult() rethrows
        // QboException unwrapped, so the catch (QboException) in AddRecord still fires.
        private static T Await<T>(System.Threading.Tasks.Task<T> task) => task.GetAwaiter().GetResult();

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
