using System;
using System.Globalization;
using System.Xml;
using QBXMLRP2Lib;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// Owns the QuickBooks IRequestProcessor4 session: opens the connection, begins a
    /// session, negotiates the QBXML version, and exposes ProcessRequest for the run.
    /// </summary>
    public sealed class QbConnection : IDisposable
    {
        private const string AppGuid = "{0F2511E4-591F-439b-9E4F-718DDD2E491D}";
        private const string AppName = "SimpleQB";

        /// <summary>
        /// The processor is created along with the object, before the SDK check in Open runs.
        /// </summary>
        private readonly RequestProcessor2 _requestProcessor = new RequestProcessor2Class();
        private string _ticket;
        private bool _disposed;

        public string SupportedVersion { get; private set; } = string.Empty;

        /// <summary>
        /// Checks that the SDK is present, then opens a connection and a session on whichever
        /// company file is open and negotiates the highest supported QBXML version.
        /// </summary>
        public static QbConnection Open()
        {
            if (!QbSdkCheck.IsAvailable)
                throw new QbSdkMissingException(QbSdkCheck.Describe());

            try
            {
                var connection = new QbConnection();
                // Opening a connection can fail on a machine without the SDK, so it stays inside
                // the try.
                connection._requestProcessor.OpenConnection(AppGuid, AppName);
                // An empty file name plus DoNotCare attaches to whichever company file is open in
                // any mode.
                connection._ticket = connection._requestProcessor.BeginSession(string.Empty,
                    QBFileMode.qbFileOpenDoNotCare);
                // Must come after BeginSession, because negotiation sends a request on the ticket.
                connection.SupportedVersion = connection.NegotiateLatestVersion();
                return connection;
            }
            catch (Exception exception) when (QbSdkCheck.IsMissingSdk(exception))
            {
                // The SDK raises COM/interop errors from deep inside an assignment; name it.
                throw new QbSdkMissingException(QbSdkCheck.Describe(), exception);
            }
        }

        /// <summary>
        /// Fails fast after Dispose instead of sending on an ended session ticket.
        /// </summary>
        public string ProcessRequest(string requestXml) =>
            _disposed ? throw new ObjectDisposedException(nameof(QbConnection))
                : _requestProcessor.ProcessRequest(_ticket, requestXml);

        private string NegotiateLatestVersion()
        {
            // Fixed at version 1.0 because no version is known yet; HostQuery is what reports the
            // supported versions.
            const string hostQuery = "<?xml version=\"1.0\" ?>" +
                "<!DOCTYPE QBXML PUBLIC '-//INTUIT//DTD QBXML QBD 1.0//EN' " +
                "'http://developer.intuit.com'><QBXML>" +
                "<QBXMLMsgsRq onError=\"stopOnError\"><HostQueryRq /></QBXMLMsgsRq></QBXML>";

            string response = _requestProcessor.ProcessRequest(_ticket, hostQuery);
            var doc = new XmlDocument();
            doc.LoadXml(response);

            // The result is the original string, e.g. "16.0" beats "13.0"; it stays empty if no
            // version parses.
            double highest = 0.0;
            string highestVersion = string.Empty;
            foreach (XmlNode node in doc.GetElementsByTagName("SupportedQBXMLVersion"))
            {
                if (double.TryParse(node.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value > highest)
                {
                    highest = value;
                    highestVersion = node.InnerText;
                }
            }
            return highestVersion;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Marked disposed first, so a second call after a failure does nothing.
            _disposed = true;
            try
            {
                // The connection is closed even when EndSession throws.
                if (!string.IsNullOrEmpty(_ticket)) _requestProcessor.EndSession(_ticket);
            }
            finally
            {
                _requestProcessor.CloseConnection();
            }
        }
    }
}
