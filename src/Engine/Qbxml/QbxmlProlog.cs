using System.Globalization;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// Adds the DOCTYPE / qbxml version prolog the QuickBooks request processor expects,
    /// based on the version negotiated at connection time.
    /// </summary>
    public static class QbxmlProlog
    {
        /// <summary>
        /// The prolog is added to the XML as a string, so xml must have no XML declaration of its
        /// own.
        /// </summary>
        public static string AddProlog(string supportedVersion, string xml)
        {
            string doctype;
            // Version 2.0 and later accept the short prolog;
            // older versions need the full DOCTYPE declaration.
            if (double.TryParse(supportedVersion, NumberStyles.Float, CultureInfo.InvariantCulture, out double version) && version >= 2.0)
                doctype = $"<?qbxml version=\"{supportedVersion}\"?>\r\n";
            else
                doctype = $"<!DOCTYPE QBXML PUBLIC '-//INTUIT//DTD QBXML QBD {supportedVersion}//EN' " +
                          "'http://developer.intuit.com'>";

            // The XML declaration must come first, ahead of the qbxml or DOCTYPE line.
            return "<?xml version=\"1.0\"?>\r\n" + doctype + xml;
        }
    }
}
