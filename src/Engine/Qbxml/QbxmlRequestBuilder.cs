/*
 * Builds a fresh QBXML request document by deep-copying one named skeleton from the raw schema
 * resource into a new QBXML/QBXMLMsgsRq wrapper; the result has no XML declaration or prolog,
 * which callers add later.
 */
using System;
using System.Xml;

namespace Simple.Workflow.Engine.Qbxml
{
    public static class QbxmlRequestBuilder
    {
        /// <summary>
        /// Builds a complete QBXML request document for the given request element
        /// (e.g. "CustomerAddRq") from the raw schema skeleton, wrapping it in
        /// QBXML/QBXMLMsgsRq with requestID="0".
        /// </summary>
        public static XmlDocument BuildBlankRequest(string requestElementName)
        {
            if (string.IsNullOrEmpty(requestElementName))
                throw new ArgumentException("A request element name is required.", nameof(requestElementName));

            // The first element of that name anywhere in the raw requests is used.
            XmlNode template = QbxmlSchemaResources.RawRequests.SelectSingleNode(
                "//" + requestElementName);
            if (template == null)
                throw new InvalidOperationException(
                    $"Unknown QBXML request type \"{requestElementName}\" - no matching skeleton in qbtxnsraw.xml.");

            var doc = new XmlDocument();
            XmlElement qbxml = doc.CreateElement("QBXML");
            doc.AppendChild(qbxml);
            XmlElement msgs = doc.CreateElement("QBXMLMsgsRq");
            msgs.SetAttribute("onError", "continueOnError");
            qbxml.AppendChild(msgs);

            // ImportNode copies the skeleton into the new document, so edits to the request leave
            // the shared resource untouched.
            XmlElement request = (XmlElement)doc.ImportNode(template, true);
            request.SetAttribute("requestID", "0");
            msgs.AppendChild(request);

            return doc;
        }
    }
}
