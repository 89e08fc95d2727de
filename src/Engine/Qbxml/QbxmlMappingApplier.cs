using System;
using System.Collections.Generic;
using System.Xml;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// Applies field mappings to a built QBXML request document: each mapping's XPath is
    /// resolved under QBXML/QBXMLMsgsRq and its InnerText set to the mapped field name
    /// (a %token), which is substituted per row at add time.
    /// </summary>
    public static class QbxmlMappingApplier
    {
        /// <summary>
        /// A mapping whose field is this text marks the line-item node rather than a value.
        /// </summary>
        public const string LineItemSentinel = "Use This Tag For Line Items";

        /// <summary>
        /// Applies mappings to the document and returns the node XPath (relative to
        /// QBXML/QBXMLMsgsRq) whose node is the "Use This Tag For Line Items" selection,
        /// or null when no line items are configured.
        /// </summary>
        public static string Apply(XmlDocument doc, List<XPathFieldMapping> mappings)
        {
            string lineItemNodeXPath = null;

            foreach (XPathFieldMapping mapping in mappings)
            {
                if (string.IsNullOrWhiteSpace(mapping.XPath)) continue;
                // Mapping XPaths must begin with "/", as PathsFor produces them, e.g.
                // "/CustomerAddRq/CustomerAdd/Name".
                string resolved = "//QBXML/QBXMLMsgsRq" + mapping.XPath;

                if (mapping.Field == LineItemSentinel)
                {
                    // If several mappings carry the sentinel, the last one wins.
                    lineItemNodeXPath = resolved;
                    continue;
                }

                XmlNode node = doc.SelectSingleNode(resolved);
                if (node == null)
                    throw new InvalidOperationException(
                        $"Mapping XPath \"{mapping.XPath}\" was not found in the request skeleton.");
                // Writes the token text, not data; setting InnerText replaces any child elements
                // of the node.
                node.InnerText = mapping.Field;
            }
            return lineItemNodeXPath;
        }
    }
}
