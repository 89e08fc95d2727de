/*
 * Prunes and normalises a built QBXML request against an annotated copy of the schema. CleanUp
 * finds the first request element under QBXMLMsgsRq and looks up the element of the same name in
 * the annotated requests. If one exists it walks the request with CheckXml; otherwise it only
 * re-serialises the document. CheckXml removes empty elements bottom-up and hands each text node
 * to ApplyTypeAnnotation, which rewrites it according to the type named at the matching annotated
 * path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// QBXML does not tolerate empty elements or mis-typed values, so a built request is
    /// cleaned against the annotated schema: every node is checked and pruned, and typed
    /// values are normalised against their DATETYPE/STRTYPE/AMTTYPE annotation.
    /// </summary>
    public static class QbxmlCleaner
    {
        public static string CleanUp(string requestXml, bool preserveRoot = false)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(requestXml);

            XmlNode msgsNode = doc.SelectSingleNode("//QBXML/QBXMLMsgsRq");
            if (msgsNode == null) throw new InvalidOperationException("Malformed QBXML request: no QBXMLMsgsRq node.");

            XmlNode requestRoot = null;
            foreach (XmlNode child in msgsNode.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element) { requestRoot = child; break; }
            }
            if (requestRoot == null) throw new InvalidOperationException("Malformed QBXML request: QBXMLMsgsRq has no request element.");

            // Only the first element child is cleaned; any later sibling requests are left as they
            // are.
            XmlNode annotatedRoot = QbxmlSchemaResources.AnnotatedRequests.SelectSingleNode("//" + requestRoot.Name);
            if (annotatedRoot != null)
                CheckXml(requestRoot, annotatedRoot, "/", preserveRoot);

            return doc.OuterXml;
        }

        private static void CheckXml(XmlNode node, XmlNode referenceRoot, string selectPath, bool isRoot)
        {
            if (node.NodeType == XmlNodeType.Element)
            {
                if (!node.HasChildNodes)
                {
                    if (isRoot) return; // an element-only request root (e.g. QueryRq) is still valid
                    node.ParentNode.RemoveChild(node);
                    return;
                }
                // Paths build from "/", so the root gives "//CustomerAddRq" and a leaf gives
                // "//CustomerAddRq/CustomerAdd/Name"; the leading // makes the lookup search the
                // whole annotated document.
                selectPath = selectPath + "/" + node.Name;
            }
            else if (node.NodeType == XmlNodeType.Text)
            {
                ApplyTypeAnnotation(node, referenceRoot, selectPath);
            }

            if (node.HasChildNodes)
            {
                // Children are copied first because recursion can remove them from node.ChildNodes
                // while it is being walked.
                var children = new List<XmlNode>();
                foreach (XmlNode child in node.ChildNodes) children.Add(child);
                foreach (XmlNode child in children) CheckXml(child, referenceRoot, selectPath, false);

                // An aggregate whose children were all pruned is itself removed, so emptiness
                // propagates upward, unless it is the preserved root.
                if (!node.HasChildNodes && !isRoot)
                    node.ParentNode.RemoveChild(node);
            }
        }

        private static void ApplyTypeAnnotation(XmlNode textNode, XmlNode referenceRoot, string selectPath)
        {
            XmlNode reference = referenceRoot.SelectSingleNode(selectPath);
            // Text under a path the annotation lacks, or a value that fails to parse below, is
            // left unchanged.
            if (reference == null) return;

            switch (reference.InnerText)
            {
                case "DATETYPE":
                    // Dates parsed in the current culture are rewritten as yyyy-MM-dd.
                    if (DateTime.TryParse(textNode.Value, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dt))
                        textNode.Value = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    break;
                case "STRTYPE":
                    XmlAttribute maxLength = reference.Attributes != null ? reference.Attributes["MaxLength"] : null;
                    // With MaxLength 5, "Hello World" is cut to "Hello"; a missing or non-numeric
                    // MaxLength leaves the text whole.
                    if (maxLength != null && int.TryParse(maxLength.Value, out int limit) &&
                        textNode.Value.Length > limit)
                        textNode.Value = textNode.Value.Substring(0, limit);
                    break;
                case "AMTTYPE":
                    // Parsed in the current culture and written invariant with two decimals, so in
                    // en-US "1,234.5" becomes "1234.50".
                    if (decimal.TryParse(textNode.Value, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal amt))
                        textNode.Value = amt.ToString("0.00", CultureInfo.InvariantCulture);
                    break;
            }
        }
    }
}
