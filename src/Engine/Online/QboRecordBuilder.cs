using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Online
{
    /// <summary>
    /// Turns the same XPath-keyed field mappings the file targets use into a QuickBooks Online
    /// JSON record, so one map definition drives a .qbxml file and a live company alike.
    ///
    /// "BillAdd/VendorRef/FullName" and "/BillAdd/VendorRef/FullName" are both accepted: a
    /// leading segment equal to the entity type is dropped, and the remaining segments are
    /// nested keys. Slashes and dots both separate segments.
    ///
    /// "[]" marks a list: "Line[]/Amount" is one entry in the Line array, and paths that share
    /// the array name fill the same entry. Entries come from the line items when there are any
    /// (one entry per line item, with %LineItem- tokens read from that line); with none, one
    /// entry is built from the row.
    /// </summary>
    public static class QboRecordBuilder
    {
        /// <summary>Marks an array position in a slash XPath - `Line[]/Amount` is one element of Line.</summary>
        public const string ArrayMarker = "[]";

        public static JObject Build(
            string entityType,
            IEnumerable<XPathFieldMapping> mappings,
            IReadOnlyDictionary<string, string> row,
            IEnumerable<IReadOnlyDictionary<string, string>> lineItems)
        {
            var body = new JObject();
            var arrayMappings = new List<XPathFieldMapping>();

            foreach (var mapping in mappings)
            {
                // Mappings that are null or have a blank XPath are skipped silently.
                if (mapping == null || string.IsNullOrWhiteSpace(mapping.XPath)) continue;

                // Any path containing "[]" is set aside for BuildArrays, because it needs
                // per-line-item values rather than the row.
                if (mapping.XPath.IndexOf(ArrayMarker, StringComparison.Ordinal) >= 0)
                {
                    arrayMappings.Add(mapping);
                    continue;
                }

                var value = TokenSubstitution.Apply(mapping.Field, row);
                // An empty substituted value leaves its key out of the record entirely, so it is
                // not sent as an empty string.
                if (string.IsNullOrEmpty(value)) continue;
                SetPath(body, SplitPath(entityType, mapping.XPath), value);
            }

            if (arrayMappings.Count > 0)
            {
                BuildArrays(body, entityType, arrayMappings, row, lineItems);
            }

            return body;
        }

        /// <summary>
        /// One JSON entry per array name for each line item, with %LineItem- tokens read from
        /// that line item. No line items: one entry built from the row.
        /// </summary>
        private static void BuildArrays(
            JObject body,
            string entityType,
            List<XPathFieldMapping> arrayMappings,
            IReadOnlyDictionary<string, string> row,
            IEnumerable<IReadOnlyDictionary<string, string>> lineItems)
        {
            var sources = new List<IReadOnlyDictionary<string, string>>();
            if (lineItems != null) sources.AddRange(lineItems);
            // With no line items, the row itself is the single source, so the record gets exactly
            // one array entry.
            if (sources.Count == 0) sources.Add(row);

            foreach (var source in sources)
            {
                // Each source starts its own entries, so fields that share an array name merge
                // into one element per line item.
                var entries = new Dictionary<string, JObject>(StringComparer.Ordinal);
                foreach (var mapping in arrayMappings)
                {
                    var segments = SplitPath(entityType, mapping.XPath);
                    // Only the first segment ending in "[]" counts. Nested arrays after it are
                    // treated as plain keys.
                    int marker = Array.FindIndex(segments, s => s.EndsWith(ArrayMarker, StringComparison.Ordinal));
                    if (marker < 0) continue;

                    var arrayName = segments[marker].Substring(0, segments[marker].Length - ArrayMarker.Length);
                    // A "%LineItem-Amount" token is rewritten to "%Amount", so it is looked up
                    // directly in that line item's dictionary.
                    var field = (mapping.Field ?? string.Empty).Replace("%LineItem-", "%");
                    var value = TokenSubstitution.Apply(field, source);
                    if (string.IsNullOrEmpty(value)) continue;

                    JObject entry;
                    if (!entries.TryGetValue(arrayName, out entry))
                    {
                        entry = new JObject();
                        entries[arrayName] = entry;
                    }

                    // For example, with segments {"Line[]","Amount"} the marker is 0 and the tail
                    // is {"Amount"}. A path ending at the marker sets nothing.
                    var tail = new string[segments.Length - marker - 1];
                    Array.Copy(segments, marker + 1, tail, 0, tail.Length);
                    if (tail.Length > 0) SetPath(entry, tail, value);
                }

                foreach (var array in entries)
                {
                    // An entry where every value came out empty is dropped rather than added as
                    // {}.
                    if (!array.Value.HasValues) continue;
                    var holder = body[array.Key] as JArray;
                    if (holder == null)
                    {
                        holder = new JArray();
                        body[array.Key] = holder;
                    }
                    holder.Add(array.Value);
                }
            }
        }

        internal static string[] SplitPath(string entityType, string path)
        {
            // Both '/' and '.' separate segments, and the empty segments from a leading slash are
            // dropped. "/BillAdd/VendorRef" becomes {"BillAdd","VendorRef"}.
            var segments = new List<string>(path.Split(new char[] { '/', '.' }, StringSplitOptions.RemoveEmptyEntries));
            // The entity name is stripped only when other segments follow it, so a path that is
            // only the entity name stays a key.
            if (segments.Count > 1 && !string.IsNullOrEmpty(entityType)
                && string.Equals(segments[0], entityType, StringComparison.OrdinalIgnoreCase))
            {
                segments.RemoveAt(0);
            }
            return segments.ToArray();
        }

        private static void SetPath(JObject target, string[] segments, string value)
        {
            if (segments.Length == 0) return;

            var node = target;
            for (int i = 0; i < segments.Length - 1; i++)
            {
                // If a non-object value already sits on the path, it is replaced by a new object.
                var child = node[segments[i]] as JObject;
                if (child == null)
                {
                    child = new JObject();
                    node[segments[i]] = child;
                }
                node = child;
            }
            // The last mapping to set a given key wins. Every value is stored as a JSON string.
            node[segments[segments.Length - 1]] = value;
        }
    }
}
