using System.Collections.Generic;
using System.Xml.Serialization;

namespace Simple.Workflow.Job
{
    /// <summary>
    /// Pairs a merge source and field with a match source and field; rows are joined on those
    /// fields and copied as the mappings direct.
    /// </summary>
    [XmlRoot("TypeData")]
    public class MatchAndMergeSettings
    {
        [XmlElement("MergeSource")]
        public string MergeSource { get; set; } = string.Empty;

        [XmlElement("MergeField")]
        public string MergeField { get; set; } = string.Empty;

        [XmlElement("MatchSource")]
        public string MatchSource { get; set; } = string.Empty;

        [XmlElement("MatchField")]
        public string MatchField { get; set; } = string.Empty;

        [XmlElement("Mapping")]
        public List<FieldMergeMapping> Mappings { get; set; } = new List<FieldMergeMapping>();
    }
}
