/*
 * Describes an AddRq step's settings, read from and written to a TypeData XML element by
 * XmlSerializer. Flags are stored as strings in the form LegacyXmlBool uses. An XmlIgnore bool
 * property converts on each get and set, so only the string form reaches the XML. Mappings is
 * serialized as repeated Mapping elements, with no wrapper element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Simple.Workflow.Job
{
    [XmlRoot("TypeData")]
    public class AddRqSettings
    {
        [XmlElement("DataSource")]
        public string DataSource { get; set; } = string.Empty;

        [XmlElement("RequestType")]
        public string AddType { get; set; } = string.Empty;

        [XmlElement("UseLineItemDatabase")]
        public string UseLineItemDbXml { get; set; } = LegacyXmlBool.Format(false);

        /// <summary>
        /// Holds no value of its own: every read parses UseLineItemDbXml and every write replaces
        /// it, so the bool and its string cannot disagree.
        /// </summary>
        [XmlIgnore]
        public bool UseLineItemDb
        {
            get { return LegacyXmlBool.Parse(UseLineItemDbXml); }
            set { UseLineItemDbXml = LegacyXmlBool.Format(value); }
        }

        [XmlElement("LineItemDataSource")]
        public string LineItemDataSource { get; set; } = string.Empty;

        [XmlElement("MainMatchField")]
        public string MainMatchField { get; set; } = string.Empty;

        [XmlElement("LineItemMatchField")]
        public string LineItemMatchField { get; set; } = string.Empty;

        /// <summary>
        /// There is no initializer, so a missing element leaves AllRecords, the enum's zero value.
        /// </summary>
        [XmlElement("ProcessType")]
        public RecordProcessType ProcessType { get; set; }

        [XmlElement("ProgressFieldType")]
        public Int32 ProgressFieldType { get; set; }

        [XmlElement("ProgressField")]
        public string ProgressField { get; set; } = string.Empty;

        [XmlElement("UnprocessedValue")]
        public string UnprocessedValue { get; set; } = string.Empty;

        [XmlElement("ProcessedValue")]
        public string ProcessedValue { get; set; } = string.Empty;

        [XmlElement("CurrentProgress")]
        public string CurrentProgress { get; set; } = string.Empty;


        [XmlElement("Mapping")]
        public List<XPathFieldMapping> Mappings { get; set; } = new List<XPathFieldMapping>();
    }
}
