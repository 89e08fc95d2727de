/*
 * Holds a DataFromQb step's request type and field mappings; each mapping is written as its own
 * repeated Mapping element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Simple.Workflow.Job
{
    [XmlRoot("TypeData")]
    public class DataFromQbSettings
    {
        [XmlElement("RequestType")]
        public string QueryType { get; set; } = String.Empty;

        [XmlElement("Mapping")]
        public List<XPathFieldMapping> Mappings { get; set; } = new List<XPathFieldMapping>();
    }
}
