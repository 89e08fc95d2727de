/*
 * Collects named string values and writes them to, or reads them from, a small XML file. Set and
 * AddResponseFields fill one ordinal-keyed dictionary, and every value passes through
 * SanitizeForFileNames on the way in. AddResponseFields only fills names not already present, so
 * values set earlier win over record fields. Save writes one Token element per entry, while Load
 * puts Token values straight into the dictionary without passing them through Set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Simple.Workflow.Engine.Qbxml;

namespace Simple.Workflow.Menu
{
    /// <summary>
    /// Named context values, kept safe for use in file names and saved as
    /// <c>&lt;SimpleQBContext&gt;</c> of <c>&lt;Token name="..."&gt;</c> elements.
    /// </summary>
    public sealed class QbContextTokens
    {
        /// <summary>
        /// Keys compare ordinally, so "Name" and "name" are two separate tokens.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, string> Values
        {
            get { return _values; }
        }

        public void Set(string name, string value)
        {
            // A null or empty name is dropped silently; setting an existing name overwrites its
            // value.
            if (string.IsNullOrEmpty(name)) return;
            _values[name] = SanitizeForFileNames(value ?? string.Empty);
        }

        /// <summary>
        /// Adds the leaf fields of a returned record, leaving values already set
        /// untouched.
        /// </summary>
        public void AddResponseFields(XmlNode returnedRecord)
        {
            if (returnedRecord == null) return;

            foreach (KeyValuePair<string, string> field in QbxmlResponse.FlattenLeafFields(returnedRecord))
            {
                // The first value for a key wins: after Set("Ref", "A"), a record holding Ref=B
                // leaves "A", and a key repeated among the flattened fields keeps its first value.
                if (!_values.ContainsKey(field.Key)) Set(field.Key, field.Value);
            }
        }

        /// <summary>
        /// Replaces characters a file name cannot hold with '-', and tabs with spaces.
        /// </summary>
        public static string SanitizeForFileNames(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            var builder = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '"':
                    case '*':
                    case '/':
                    case ':':
                    case '<':
                    case '>':
                    case '?':
                    case '|':
                    case '\\':
                        // Example: "North/East:7" becomes "North-East-7".
                        builder.Append('-');
                        break;
                    case '\t':
                        // Tabs become spaces, while other control characters pass through
                        // unchanged.
                        builder.Append(' ');
                        break;
                    default:
                        builder.Append(ch);
                        break;
                }
            }
            return builder.ToString();
        }

        public void Save(string path)
        {
            var document = new XmlDocument();
            XmlElement root = document.CreateElement("SimpleQBContext");
            document.AppendChild(root);

            foreach (KeyValuePair<string, string> pair in _values)
            {
                XmlElement token = document.CreateElement("Token");
                token.SetAttribute("name", pair.Key);
                token.InnerText = pair.Value;
                root.AppendChild(token);
            }
            // Values are stored as element text, so the XML writer escapes them; an existing file
            // at the path is overwritten.
            document.Save(path);
        }

        public static QbContextTokens Load(string path)
        {
            var tokens = new QbContextTokens();
            // A missing or empty path gives an empty token set instead of an exception.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return tokens;

            // With no resolver, DTDs and external entities that the file refers to are not
            // fetched.
            var document = new XmlDocument { XmlResolver = null };
            document.Load(path);

            // The query runs from the document node, so it matches Token elements at any depth,
            // not only those directly under SimpleQBContext.
            foreach (XmlNode node in document.SelectNodes("descendant::Token"))
            {
                XmlAttribute name = node.Attributes == null ? null : node.Attributes["name"];
                // Values go in as read, without the sanitising that Set applies, and a later Token
                // with the same name replaces an earlier one.
                if (name != null) tokens._values[name.Value] = node.InnerText;
            }
            return tokens;
        }
    }
}
