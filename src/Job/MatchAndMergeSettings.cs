/*
 * Holds a Match and Merge step's settings: a merge source and field, a match source and field,
 * per-field merge mappings and the copy mode. Both stop-at-first-try options are LegacyXmlBool
 * strings reached through XmlIgnore bool wrappers, so only the strings are written.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Simple.Workflow.Job
{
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

        /// <summary>
        /// The items are FieldMergeMapping rather than the XPathFieldMapping used by the other
        /// steps, and each one is a repeated Mapping element.
        /// </summary>
        [XmlElement("Mapping")]
        public List<FieldMergeMapping> Mappings { get; set; } = new List<FieldMergeMapping>();

        /// <summary>
        /// There is no initializer, so a missing element gives MatchIntoMerge, the only member and
        /// the zero value.
        /// </summary>
        [XmlElement("Mode")]
        public MatchAndMergeMode Mode { get; set; }

        [XmlElement("StopMatchAtFirstTry")]
        public string StopMatchAtFirstTryXml { get; set; } = LegacyXmlBool.Format(false);

        [XmlIgnore]
        public bool StopMatchAtFirstTry
        {
            get { return LegacyXmlBool.Parse(StopMatchAtFirstTryXml); }
            set { StopMatchAtFirstTryXml = LegacyXmlBool.Format(value); }
        }

        /// <summary>
        /// This flag is stored apart from StopMatchAtFirstTryXml, and both start in the false form.
        /// </summary>
        [XmlElement("StopMatchAtFirstTryNext")]
        public string StopMatchAtFirstTryNextXml { get; set; } = LegacyXmlBool.Format(false);

        [XmlIgnore]
        public bool StopMatchAtFirstTryNext
        {
            get { return LegacyXmlBool.Parse(StopMatchAtFirstTryNextXml); }
            set { StopMatchAtFirstTryNextXml = LegacyXmlBool.Format(value); }
        }
    }

    /// <summary>
    /// Which way a Match and Merge step copies; stored as digits like the other step enums.
    /// </summary>
    public enum MatchAndMergeMode
    {
        [XmlEnum("0")]
        [Description("Copy from the matching row into the merge row")]
        MatchIntoMerge = 0
    }
}
