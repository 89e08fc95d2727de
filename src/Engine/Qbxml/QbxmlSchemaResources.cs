/*
 * Loads the QBXML request and response schema documents from resources embedded in this assembly.
 * Each one is parsed at most once, and every later caller gets the same cached XmlDocument.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>The QBXML SDK's request and response schemas, embedded as resources and each
    /// loaded once on first use.</summary>
    public static class QbxmlSchemaResources
    {
        private static readonly object Lock = new object();
        private static XmlDocument _rawRequests;
        private static XmlDocument _annotatedRequests;
        private static XmlDocument _rawResponses;

        public static XmlDocument RawRequests => Load(ref _rawRequests, "qbtxnsraw.xml");
        public static XmlDocument AnnotatedRequests => Load(ref _annotatedRequests, "qbtxns.xml");
        public static XmlDocument RawResponses => Load(ref _rawResponses, "qbtxnrsraw.xml");

        /// <summary>
        /// The cache field is passed by ref, so one loader fills whichever field the property
        /// names. A resource matches when its name ends in a dot plus the file name, ignoring case.
        /// </summary>
        private static XmlDocument Load(ref XmlDocument cache, string resourceFileName)
        {
            lock (Lock)
            {
                // The cache is checked inside the lock, so two threads asking at the same time
                // parse the file only once.
                if (cache != null) return cache;

                var assembly = typeof(QbxmlSchemaResources).Assembly;
                var name = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("." + resourceFileName, StringComparison.OrdinalIgnoreCase));
                if (name == null) throw new InvalidOperationException("Embedded QBXML schema resource not found: " + resourceFileName);

                using (var stream = assembly.GetManifestResourceStream(name))
                {
                    var document = new XmlDocument();
                    document.Load(stream);
                    cache = document;
                    return cache;
                }
            }
        }
    }
}
