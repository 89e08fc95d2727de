/*
 * Declares enums shared by step settings and workflow files; XmlEnum attributes fix each member's
 * text in XML.
 */
using System.Xml.Serialization;

namespace Simple.Workflow.Job
{
    public enum RecordProcessType
    {
        [XmlEnum("0")]
        AllRecords = 0,

        [XmlEnum("1")]
        ChangeValue = 1,

        [XmlEnum("2")]
        TrackProgressByValue = 2
    }

    /// <summary>
    /// Each step kind is written as its digit text. A new kind needs its own XmlEnum text, because
    /// unmatched text fails deserialization.
    /// </summary>
    public enum StepKind
    {
        [XmlEnum("0")]
        Unknown = 0,

        [XmlEnum("1")]
        RunJalnoNix = 1,

        [XmlEnum("2")]
        RunProgram = 2,

        [XmlEnum("3")]
        DataFromIdx = 3,

        [XmlEnum("4")]
        DataFromOdbc = 4,

        [XmlEnum("5")]
        DataFromQb = 5,

        [XmlEnum("6")]
        AddRq = 6,

        [XmlEnum("7")]
        DataToOdbc = 7,

        [XmlEnum("8")]
        MatchAndMerge = 8,

        [XmlEnum("9")]
        ModQb = 9,

        [XmlEnum("10")]
        DataFromHost = 10,

        [XmlEnum("11")]
        OpenFolderInView = 11
    }

    /// <summary>
    /// There are no XmlEnum attributes, so XmlSerializer would write member names, and the values
    /// run from 0 to 2 implicitly.
    /// </summary>
    public enum WorkflowFileContent
    {
        Unknown,
        Job,
        JobList
    }

    /// <summary>
    /// Which QuickBooks edition is used. <see cref="Desktop"/> is the default.
    /// </summary>
    public enum QuickBooksConnection
    {
        /// <summary>
        /// The text stored is the member name, unlike the digit-coded enums above.
        /// </summary>
        [XmlEnum("Desktop")]
        Desktop = 0,

        [XmlEnum("Online")]
        Online = 1
    }
}
