using System;
using System.Collections.Generic;
using System.Xml;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// Reads the QBXML schema resources compiled into the assembly.
    /// </summary>
    public static class QbxmlSchemaPaths
    {
        /// <summary>Object types QuickBooks accepts add requests for - the request elements
        /// that end in "AddRq", minus the suffix.</summary>
        public static List<string> AddTypes() => TypesWithSuffix("AddRq");

        /// <summary>Object types QuickBooks accepts queries for - the request elements
        /// that end in "QueryRq", minus the suffix.</summary>
        public static List<string> QueryTypes() => TypesWithSuffix("QueryRq");

        private static List<string> TypesWithSuffix(string suffix)
        {
            // Stays empty, with no error, when the skeleton has no QBXMLMsgsRq node.
            var result = new List<string>();
            XmlNode root = QbxmlSchemaResources.RawRequests.SelectSingleNode("//QBXMLMsgsRq");
            if (root == null) return result;

            foreach (XmlNode child in root.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element) continue;
                if (child.Name.EndsWith(suffix, StringComparison.Ordinal))
                {
                    // Strips only the suffix, so "CustomerAddRq" with "AddRq" gives "Customer".
                    string baseName = child.Name.Substring(0, child.Name.Length - suffix.Length);
                    // A bare suffix would leave an empty name, and a repeated element would be
                    // listed twice; both are skipped.
                    if (baseName.Length > 0 && !result.Contains(baseName)) result.Add(baseName);
                }
            }
            // Case-insensitive order, so the list reads alphabetically whatever the casing of the
            // type names.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// All element XPath paths for a request element, e.g.
        /// /CustomerAddRq/CustomerAdd/Name. Addressable in the raw (unannotated) skeleton.
        /// </summary>
        public static List<string> PathsFor(string requestElementName)
        {
            var paths = new List<string>();
            if (string.IsNullOrEmpty(requestElementName)) return paths;

            // The first match anywhere in the skeleton wins, so the name must be a bare element
            // name and not a path.
            XmlNode template = QbxmlSchemaResources.RawRequests.SelectSingleNode(
                "//" + requestElementName);
            if (template == null) return paths;

            // Paths start at the request element itself, and every element is listed, containers
            // as well as leaves, parent before child.
            Collect(template, "/" + requestElementName, paths);
            return paths;
        }

        /// <summary>
        /// Depth-first walk that collects an XPath for each element; text and comment nodes are
        /// ignored.
        /// </summary>
        private static void Collect(XmlNode node, string path, List<string> paths)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element) continue;
                string childPath = path + "/" + child.Name;
                paths.Add(childPath);
                Collect(child, childPath, paths);
            }
        }
    }
}
