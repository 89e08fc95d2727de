/*
 * Holds a DataFromHost step's table and key column, whose initial values remain when the XML omits
 * those elements.
 */
using System.Xml.Serialization;

namespace Simple.Workflow.Job
{
    [XmlRoot("TypeData")]
    public class DataFromHostSettings
    {
        [XmlElement("TableName")]
        public string TableName { get; set; } = "Documents";

        [XmlElement("KeyColumn")]
        public string KeyColumn { get; set; } = "JalnoNixDocumentKey";
    }
}
