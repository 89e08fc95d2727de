using System;
using System.Collections.Generic;
using System.Xml;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// Flattens a QBXML record node (a query result) into one leaf per field. Nested
    /// aggregates are walked recursively so that e.g. a CustomerRef nested inside a
    /// record surfaces its leaf fields rather than the wrapper's concatenated inner text.
    /// </summary>
    public static class QbxmlResponse
    {
        /// <summary>
        /// Keys ignore case; a null record gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> FlattenLeafFields(XmlNode record)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (record != null) Collect(record, fields);
            return fields;
        }

        private static void Collect(XmlNode node, Dictionary<string, string> fields)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element) continue;
                bool hasElementChildren = false;
                foreach (XmlNode grandChild in child.ChildNodes)
                {
                    if (grandChild.NodeType == XmlNodeType.Element) { hasElementChildren = true; break; }
                }

                // Leaves share a key space, so on a duplicate name the first in document order is
                // kept, e.g. the Name inside the first nested ref.
                if (hasElementChildren)
                    Collect(child, fields);
                else if (!fields.ContainsKey(child.Name))
                    fields[child.Name] = child.InnerText;
            }
        }
    }
}
