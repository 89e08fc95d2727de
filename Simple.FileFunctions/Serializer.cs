/*
 * Writes an object to an XML file with XmlSerializer. It creates the target folder first, indents
 * the output and keeps the root element free of the default namespace declarations.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Simple.FileFunctions
{
    /// <summary>Writes objects as XML files.</summary>
    public static class Serializer
    {
        /// <summary>Writes <paramref name="value"/> to <paramref name="path"/>, indented, with no namespace declarations.</summary>
        public static void SerializeToXML<T>(T value, string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            var namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace is what stops XmlSerializer from
            // adding its own xmlns attributes.
            namespaces.Add(string.Empty, string.Empty);
            using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                // The runtime type is serialized, not T, so a derived object writes its own
                // members; a null value throws here.
                new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);
            }
        }
    }
}
