/*
 * Implements the Desktop target by building QBXML requests from schema skeletons and sending them
 * through the run's QbConnection. AddRecord builds a blank add request and writes the mapping
 * tokens into it. It then adds the version prolog, fills tokens from the row, and splices in one
 * copy of the line-item node per line row. Finally it cleans the result and reads QuickBooks'
 * status from the reply. Query sends a cleaned blank query request and flattens every returned
 * record, and the connection itself is neither opened nor closed here.
 */
using System.Collections.Generic;
using System.Xml;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// The QuickBooks Desktop IQuickBooksTarget: the existing QBXML build-and-process path.
    /// The workflow engine talks to this through the same interface as the
    /// QuickBooks Online target.
    /// </summary>
    public sealed class DesktopTarget : IQuickBooksTarget, System.IDisposable
    {
        private readonly RunContext _context;

        public DesktopTarget(RunContext context)
        {
            _context = context ?? throw new System.ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Read from the context on every access; this object keeps no copy of it.
        /// </summary>
        private QbConnection Connection => _context.QbConnection;

        public string GetCompanyName()
        {
            // Opens its own QBFC session through QbCompanyInfo rather than using the run's
            // connection.
            return QbCompanyInfo.GetCurrentCompanyName();
        }

        public QbAddOutcome AddRecord(string recordType, List<XPathFieldMapping> mappings,
                                      IReadOnlyDictionary<string, string> row,
                                      List<IReadOnlyDictionary<string, string>> lineItems)
        {
            XmlDocument request = QbxmlRequestBuilder.BuildBlankRequest(recordType + "AddRq");
            string lineItemNodeXPath = QbxmlMappingApplier.Apply(request, mappings);

            // The prolog carries the version negotiated when the connection opened. Row tokens are
            // filled on the whole request before line items are spliced, so the line-item template
            // is still a single node at that point.
            string payload = TokenSubstitution.ApplyToXml(
                QbxmlProlog.AddProlog(Connection.SupportedVersion, request.OuterXml), row);

            if (lineItems != null && lineItems.Count > 0)
                payload = SpliceLineItems(payload, lineItemNodeXPath, lineItems);

            // Cleaning runs last, so elements left empty after substitution are pruned and typed
            // values are normalised in the spliced lines too.
            payload = QbxmlCleaner.CleanUp(payload);
            QbResponseInfo response = QbResponseLog.Parse(Connection.ProcessRequest(payload));
            return new QbAddOutcome
            {
                Succeeded = response.Succeeded,
                Message = response.FormatLogLine(),
                SentPayload = payload
            };
        }

        public List<IReadOnlyDictionary<string, string>> Query(string recordType)
        {
            XmlDocument request = QbxmlRequestBuilder.BuildBlankRequest(recordType + "QueryRq");
            string payload = QbxmlProlog.AddProlog(Connection.SupportedVersion, request.OuterXml);
            // preserveRoot keeps the query request element even when every child is pruned;
            // without it a blank skeleton would lose that element and QBXMLMsgsRq would be sent
            // empty.
            payload = QbxmlCleaner.CleanUp(payload, preserveRoot: true);

            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(Connection.ProcessRequest(payload));

            var results = new List<IReadOnlyDictionary<string, string>>();
            // For recordType "Customer" this selects every CustomerRet anywhere in the response.
            XmlNodeList records = doc.SelectNodes("descendant::" + recordType + "Ret");
            if (records == null) return results;
            foreach (XmlNode node in records)
                results.Add(QbxmlResponse.FlattenLeafFields(node));
            return results;
        }

        /// <summary>
        /// For each line-item row, appends a clone of the line-item node with its tokens
        /// substituted, then removes the template node.
        /// </summary>
        internal static string SpliceLineItems(string requestXml, string lineItemNodeXPath,
            List<IReadOnlyDictionary<string, string>> lineItems)
        {
            if (string.IsNullOrEmpty(lineItemNodeXPath)) return requestXml;

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(requestXml);

            XmlNode lineItemNode = doc.SelectSingleNode(lineItemNodeXPath);
            if (lineItemNode == null || lineItemNode.ParentNode == null) return requestXml;

            XmlNode parent = lineItemNode.ParentNode;
            // %LineItem- tokens address line-item fields, which QBXML expects as plain %Field.
            string template = lineItemNode.OuterXml.Replace("%LineItem-", "%");

            foreach (IReadOnlyDictionary<string, string> lineItemRow in lineItems)
            {
                string substituted = TokenSubstitution.ApplyToXml(template, lineItemRow);
                var lineDoc = new XmlDocument();
                lineDoc.XmlResolver = null;
                lineDoc.LoadXml(substituted);
                // Clones are appended at the end of the parent, after any siblings that followed
                // the template. The template is removed only once every row is added, so with two
                // rows the parent ends with two filled copies.
                parent.AppendChild(doc.ImportNode(lineDoc.DocumentElement, true));
            }

            parent.RemoveChild(lineItemNode);
            return doc.OuterXml;
        }

        public void Dispose()
        {
            // Connection is owned by RunContext; Dispose is a no-op here.
        }
    }
}
