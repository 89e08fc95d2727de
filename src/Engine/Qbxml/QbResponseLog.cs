using System.Xml;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// The status of a QBXML response. A record QuickBooks rejected answers with
    /// <c>statusSeverity</c> "Error"; without checking it the workflow would report a
    /// successful run while quietly adding nothing.
    /// </summary>
    public sealed class QbResponseInfo
    {
        /// <summary>
        /// Every field defaults to empty, so a missing attribute never yields null.
        /// </summary>
        public string StatusCode { get; set; } = string.Empty;
        public string StatusSeverity { get; set; } = string.Empty;
        public string StatusMessage { get; set; } = string.Empty;
        public string RefNumber { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        /// <summary>False only when QuickBooks reported a hard error for the request.</summary>
        public bool Succeeded => StatusSeverity != "Error";

        /// <summary>One line for the response log, e.g. "Name:INVITEM254ENT:Error(3100): ...".</summary>
        public string FormatLogLine()
        {
            string identity = string.Empty;
            // Each part is added only when present, e.g. only Name gives "Name:Error(3100): msg".
            if (RefNumber.Length > 0) identity = RefNumber + ":";
            if (Name.Length > 0) identity += Name + ":";
            return identity + StatusSeverity + "(" + StatusCode + "): " + StatusMessage;
        }
    }

    /// <summary>
    /// Reads only the first response in a reply; the builder sends one request per document.
    /// </summary>
    public static class QbResponseLog
    {
        /// <summary>
        /// Reads the first QBXMLMsgsRs/&lt;Request&gt; node out of a response:
        /// statusCode/Severity/Message from its attributes, plus the RefNumber and Name
        /// that identify the entity (for records without a name, the first Name is the
        /// customer named on the record rather than the record's own).
        /// </summary>
        public static QbResponseInfo Parse(string responseXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(responseXml);

            var info = new QbResponseInfo();

            // "*" takes the first child element of QBXMLMsgsRs, which is the single request's
            // response.
            XmlNode requestNode = doc.SelectSingleNode("//QBXML/QBXMLMsgsRs/*");
            if (requestNode != null && requestNode.Attributes != null)
            {
                XmlAttribute code = requestNode.Attributes["statusCode"];
                XmlAttribute severity = requestNode.Attributes["statusSeverity"];
                XmlAttribute message = requestNode.Attributes["statusMessage"];
                if (code != null) info.StatusCode = code.Value;
                if (severity != null) info.StatusSeverity = severity.Value;
                if (message != null) info.StatusMessage = message.Value;
            }

            // Searches the whole document, so the first RefNumber found anywhere is taken.
            XmlNode refNumber = doc.SelectSingleNode("//RefNumber");
            if (refNumber != null) info.RefNumber = refNumber.InnerText;

            XmlNode name = doc.SelectSingleNode("//Name");
            if (name != null) info.Name = name.InnerText;

            return info;
        }
    }
}
