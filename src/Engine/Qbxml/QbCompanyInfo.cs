using System.Xml;
using QBFC16Lib;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// Connects to QuickBooks Desktop via QBFC and reads the name of the company file
    /// that is currently open.
    /// </summary>
    public static class QbCompanyInfo
    {
        private const string AppName = "SimpleQB";

        public static string GetCurrentCompanyName()
        {
            // A separate QBFC session, apart from the QBXMLRP2 connection in QbConnection.
            var session = new QBSessionManagerClass();
            bool sessionBegun = false;
            try
            {
                session.OpenConnection2(@"whatever", AppName, ENConnectionType.ctLocalQBD);
                // Same open-file, any-mode attach as QbConnection.Open.
                session.BeginSession(string.Empty, ENOpenMode.omDontCare);
                sessionBegun = true;

                // Builds a US message set at version 3.0; the company query needs no later
                // version.
                IMsgSetRequest request = session.CreateMsgSetRequest("US", 3, 0);
                request.AppendCompanyQueryRq();
                IMsgSetResponse response = session.DoRequests(request);

                var doc = new XmlDocument();
                doc.LoadXml(response.ToXMLString());

                XmlNodeList nodes = doc.GetElementsByTagName("CompanyName");
                // Returns an empty string when no CompanyName element is present.
                return nodes.Count > 0 ? nodes[0].InnerText : string.Empty;
            }
            finally
            {
                // Only a session that began is ended, so a failed BeginSession's own error is the
                // one reported; the connection is closed even when EndSession throws.
                try
                {
                    if (sessionBegun) session.EndSession();
                }
                finally
                {
                    session.CloseConnection();
                }
            }
        }
    }
}
