using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security;
using System.Xml;
using System.Xml.Serialization;
using Simple.FileFunctions;

namespace Simple.Workflow.Job
{
    /// <summary>
    /// Reads and writes the legacy string booleans: "True"/"False" on output, and "true"
    /// (any case), "-1" or "1" read as true on input.
    /// </summary>
    internal static class LegacyXmlBool
    {
        public static bool Parse(string text)
        {
            // Null or empty reads as false; any other string that is not listed below is false
            // too, for example "yes" or "0".
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // "-1" and "1" are the numeric truth values some files hold; only "true" is compared
            // without regard to case.
            return text.Equals("true", StringComparison.OrdinalIgnoreCase)
                || text.Equals("-1", StringComparison.Ordinal)
                || text.Equals("1", StringComparison.Ordinal);
        }

        public static string Format(bool value)
        {
            return value ? "True" : "False";
        }
    }

    /// <summary>
    /// One workflow, with its QuickBooks connection and its steps (data sources and the steps
    /// that send output to QuickBooks).
    /// </summary>
    [XmlRoot("SimpleQBProcedure")]
    public class WorkflowProcedure
    {
        /// <summary>Friendly name shown while logging and in the loader. Serialized as &lt;ProcedureName&gt;.</summary>
        [XmlElement("ProcedureName")]
        public string ProcedureName { get; set; } = "Untitled";

        [XmlElement("Description")]
        public string Description { get; set; }

        /// <summary>
        /// A Description that is null or empty is left out of the file rather than written as an
        /// empty element.
        /// </summary>
        public bool ShouldSerializeDescription() { return !string.IsNullOrEmpty(Description); }

        /// <summary>The file stores this flag as the strings "True"/"False".</summary>
        [XmlElement("ErrOnNoTxn")]
        public string ErrOnNoTxnXml { get; set; } = LegacyXmlBool.Format(false);

        /// <summary>
        /// The bool form is a view over the string, so unknown text in the file survives until this
        /// property is set.
        /// </summary>
        [XmlIgnore]
        public bool ErrOnNoTxn { get { return LegacyXmlBool.Parse(ErrOnNoTxnXml); } set { ErrOnNoTxnXml = LegacyXmlBool.Format(value); } }

        [XmlElement("ShowLoggingWindow")]
        public string ShowLoggingWindowXml { get; set; } = LegacyXmlBool.Format(false);

        [XmlIgnore]
        public bool ShowLoggingWindow { get { return LegacyXmlBool.Parse(ShowLoggingWindowXml); } set { ShowLoggingWindowXml = LegacyXmlBool.Format(value); } }

        [XmlElement("LogCSV")]
        public string LogCsvXml { get; set; } = LegacyXmlBool.Format(false);

        [XmlIgnore]
        public bool LogCsv { get { return LegacyXmlBool.Parse(LogCsvXml); } set { LogCsvXml = LegacyXmlBool.Format(value); } }

        [XmlElement("ShowProgDialog")]
        public string ShowProgDialogXml { get; set; } = LegacyXmlBool.Format(false);

        [XmlIgnore]
        public bool ShowProgDialog { get { return LegacyXmlBool.Parse(ShowProgDialogXml); } set { ShowProgDialogXml = LegacyXmlBool.Format(value); } }

        [XmlElement("ErrOnInvalidType")]
        public string ErrOnInvalidTypeXml { get; set; } = LegacyXmlBool.Format(false);

        [XmlIgnore]
        public bool ErrOnInvalidType { get { return LegacyXmlBool.Parse(ErrOnInvalidTypeXml); } set { ErrOnInvalidTypeXml = LegacyXmlBool.Format(value); } }

        [XmlElement("ValidItemType")]
        public string ValidItemType { get; set; } = string.Empty;

        /// <summary>Emitted only when non-empty.</summary>
        [XmlElement("SourceField")]
        public List<string> SourceFields { get; set; } = new List<string>();

        /// <summary>
        /// An empty list writes no SourceField elements; on load that gives an empty list, not
        /// null.
        /// </summary>
        public bool ShouldSerializeSourceFields() { return SourceFields != null && SourceFields.Count > 0; }

        /// <summary>The active QuickBooks connection.</summary>
        [XmlElement("Connection")]
        public QuickBooksConnection Connection { get; set; }

        [XmlElement("Step")]
        public List<WorkflowStep> Steps { get; set; } = new List<WorkflowStep>();
    }

    /// <summary>One step of a workflow.</summary>
    [XmlRoot("Step")]
    public class WorkflowStep
    {
        [XmlElement("StepName")]
        public string StepName { get; set; } = "Untitled";

        [XmlElement("Description")]
        public string Description { get; set; }

        public bool ShouldSerializeDescription() { return !string.IsNullOrEmpty(Description); }

        [XmlElement("StepType")]
        public StepKind StepType { get; set; }

        /// <summary>
        /// Raw (XML-deserialized) payload carried by this step. Each <see cref="StepKind"/> has
        /// its own settings class; <see cref="ResolveTypeData"/> re-runs the deserialization once
        /// <c>StepType</c> is known.
        /// </summary>
        [XmlAnyElement("TypeData")]
        public XmlElement TypeDataXml { get; set; }

        [XmlIgnore]
        public object TypeData { get; set; }

        /// <summary>
        /// Materializes <see cref="TypeDataXml"/> into a typed settings object stored on
        /// <see cref="TypeData"/>.
        /// </summary>
        public void ResolveTypeData()
        {
            // Kinds without a settings class get a null TypeData, so TypeDataAs throws for them.
            TypeData = StepTypeDataFactory.Deserialize(StepType, TypeDataXml);
        }

        /// <summary>
        /// Re-materializes <see cref="TypeDataXml"/> from <see cref="TypeData"/> so the next save
        /// reflects in-memory edits.
        /// </summary>
        public void PrepareForSave()
        {
            XmlElement serialized = StepTypeDataFactory.Serialize(TypeData);
            // A null TypeData keeps the XML as loaded, so data for kinds without settings survives
            // a save unchanged.
            if (serialized != null)
            {
                TypeDataXml = serialized;
            }
        }

        /// <summary>Convenience typed accessor for the editor.</summary>
        public T TypeDataAs<T>() where T : class
        {
            // Throws rather than returning null, so an editor opened on the wrong step kind fails
            // loudly.
            if (TypeData is T typed)
            {
                return typed;
            }
            throw new InvalidOperationException(
                $"Step \"{StepName}\" (StepType={StepType}) does not carry {typeof(T).Name} data.");
        }
    }

    /// <summary>One token-to-node mapping.</summary>
    public class XPathFieldMapping
    {
        public XPathFieldMapping() { }

        [XmlElement("XPath")]
        public string XPath { get; set; } = string.Empty;

        [XmlElement("Field")]
        public string Field { get; set; } = string.Empty;
    }

    /// <summary>One field-to-merge-field mapping.</summary>
    public class FieldMergeMapping
    {
        public FieldMergeMapping() { }

        /// <summary>QuickBooks field or block on the output side.</summary>
        [XmlElement("Field")]
        public string Field { get; set; } = string.Empty;

        /// <summary>Merge-source field whose value goes into that field.</summary>
        [XmlElement("MergeField")]
        public string MergeField { get; set; } = string.Empty;
    }

    /// <summary>
    /// How a password is carried between the wire and the editor. An encrypted value is stored
    /// with a fixed prefix; a bare value is taken as plain text and encrypted when written back.
    /// </summary>
    internal static class PasswordEncryption
    {
        private const string Prefix = "~~~";

        /// <summary>
        /// The value to carry while the editor is open and the value to write back, from the raw
        /// XML string. An empty return is the only shape that means "no password".
        /// </summary>
        public static void NormalizeFromXml(string wireValue, out string plainText, out string normalizedWireValue)
        {
            if (string.IsNullOrEmpty(wireValue))
            {
                plainText = string.Empty;
                normalizedWireValue = string.Empty;
            }
            else if (wireValue.StartsWith(Prefix))
            {
                string payload = wireValue.Substring(Prefix.Length);
                // An empty payload after the prefix means no password, and decryption is skipped.
                plainText = payload.Length == 0 ? string.Empty : EncryptionUtility.DecryptString(ref payload);
                normalizedWireValue = wireValue;
            }
            else
            {
                // Bare value: taken as plain text and encrypted for the stored shape.
                plainText = wireValue;
                // The stored shape is always encrypted, so a plain password is written back
                // encrypted on the next save.
                normalizedWireValue = EncryptForXml(plainText);
            }
        }

        public static string EncryptForXml(string plainValue)
        {
            // Empty input gives empty output with no prefix, keeping "no password" as the empty
            // string.
            if (string.IsNullOrEmpty(plainValue))
            {
                return string.Empty;
            }

            string working = plainValue;
            return Prefix + EncryptionUtility.EncryptString(ref working);
        }
    }

    /// <summary>
    /// Reads/writes a workflow file: a <c>&lt;SimpleQBProcedure&gt;</c> document with string
    /// booleans.
    /// </summary>
    public static class WorkflowProcedureFile
    {
        public static WorkflowProcedure Load(string path)
        {
            WorkflowProcedure procedure;
            XmlSerializer serializer = new XmlSerializer(typeof(WorkflowProcedure));
            using (XmlReader reader = XmlReader.Create(path))
            {
                // Deserialize alone leaves TypeData null; the loop below must run before any step
                // is used.
                procedure = (WorkflowProcedure)serializer.Deserialize(reader);
            }

            foreach (WorkflowStep step in procedure.Steps)
            {
                step.ResolveTypeData();
            }

            return procedure;
        }

        /// <summary>
        /// Deep-copies a procedure through its wire form. Every TypeData object flows to its wire
        /// form first and is re-resolved on the copy, so the copy matches what a Save/Load round
        /// trip would produce instead of holding live references.
        /// </summary>
        public static WorkflowProcedure Clone(WorkflowProcedure procedure)
        {
            if (procedure == null)
            {
                return null;
            }

            // This writes wire XML back into the source steps, so the original's TypeDataXml also
            // changes as a side effect.
            foreach (WorkflowStep step in procedure.Steps)
            {
                step.PrepareForSave();
            }

            XmlSerializer serializer = new XmlSerializer(typeof(WorkflowProcedure));
            using (System.IO.MemoryStream buffer = new System.IO.MemoryStream())
            {
                serializer.Serialize(buffer, procedure);
                // Rewind the stream so Deserialize reads from the start of what Serialize just
                // wrote.
                buffer.Position = 0;
                WorkflowProcedure copy = (WorkflowProcedure)serializer.Deserialize(buffer);
                foreach (WorkflowStep step in copy.Steps)
                {
                    step.ResolveTypeData();
                }
                return copy;
            }
        }

        public static void Save(WorkflowProcedure procedure, string path)
        {
            foreach (WorkflowStep step in procedure.Steps)
            {
                // Steps must be flattened first, or edits made only to TypeData would not reach
                // the file.
                step.PrepareForSave();
            }

            Serializer.SerializeToXML(procedure, path);
        }
    }

    /// <summary>
    /// Recognizes the workflow file formats: a <c>&lt;SimpleQBProcedure&gt;</c> root holds one
    /// workflow, a <c>&lt;SimpleQBProcedures&gt;</c> root a workflow list.
    /// </summary>
    public static class WorkflowFile
    {
        /// <summary>Root element of a single workflow document.</summary>
        public const string JobRootElement = "SimpleQBProcedure";

        /// <summary>Root element of a workflow list document.</summary>
        public const string JobListRootElement = "SimpleQBProcedures";

        /// <summary>
        /// Determines what a file contains from its root element. An unreadable, missing or
        /// malformed file comes back as <see cref="WorkflowFileContent.Unknown"/>.
        /// </summary>
        public static WorkflowFileContent Identify(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return WorkflowFileContent.Unknown;
            }

            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return WorkflowFileContent.Unknown;
                }

                // DTD processing and external resolution prohibited; reading stops at the root element.
                XmlReaderSettings readerSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true,
                    IgnoreWhitespace = true,
                    IgnoreProcessingInstructions = true
                };

                using (XmlReader reader = XmlReader.Create(path, readerSettings))
                {
                    // MoveToContent skips the XML declaration and ignored nodes, stopping on the
                    // root element or the end of the file.
                    if (reader.MoveToContent() != XmlNodeType.Element)
                    {
                        return WorkflowFileContent.Unknown;
                    }

                    // The root name is matched exactly, with case and without namespace, so
                    // "simpleqbprocedure" is Unknown.
                    if (string.Equals(reader.LocalName, JobListRootElement, StringComparison.Ordinal))
                    {
                        return WorkflowFileContent.JobList;
                    }
                    if (string.Equals(reader.LocalName, JobRootElement, StringComparison.Ordinal))
                    {
                        return WorkflowFileContent.Job;
                    }
                    return WorkflowFileContent.Unknown;
                }
            }
            catch (Exception)
            {
                return WorkflowFileContent.Unknown;
            }
        }

        /// <summary>True when the file at <paramref name="path"/> holds a workflow list.</summary>
        public static bool IsJobList(string path)
        {
            return Identify(path) == WorkflowFileContent.JobList;
        }
    }

    /// <summary>
    /// Factory for the per-<see cref="StepKind"/> TypeData payloads. Each kind has its own
    /// settings class; this factory handles the routing and the empty-element fallback
    /// (where the file has no TypeData child).
    /// </summary>
    internal static class StepTypeDataFactory
    {
        /// <summary>
        /// One serializer per settings type: a serializer built with an explicit root is not
        /// cached by the framework, and each one built loads an assembly that is never freed.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, XmlSerializer> Serializers =
            new ConcurrentDictionary<Type, XmlSerializer>();

        /// <summary>
        /// Deserializes the captured TypeData element into the settings class appropriate for
        /// the given <see cref="StepKind"/>. Returns null for a kind without settings; a missing
        /// element yields a default instance.
        /// </summary>
        public static object Deserialize(StepKind kind, XmlElement element)
        {
            Type targetType = TypeFor(kind);
            if (targetType == null)
            {
                return null;
            }

            if (element == null)
            {
                // A step without a TypeData element gets default settings, so older files with no
                // payload still load.
                return Activator.CreateInstance(targetType);
            }

            var serializer = SerializerFor(targetType);
            using (var reader = new XmlNodeReader(element))
            {
                return serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Serializes the active TypeData into a fresh <see cref="XmlElement"/> so the step can
        /// emit it back into the workflow XML.
        /// </summary>
        public static XmlElement Serialize(object typeData)
        {
            if (typeData == null)
            {
                return null;
            }

            Type targetType = typeData.GetType();
            var serializer = SerializerFor(targetType);
            var namespaces = new XmlSerializerNamespaces();
            // The empty prefix mapping stops xsi/xsd namespace declarations from being written
            // onto TypeData.
            namespaces.Add(string.Empty, string.Empty);

            var doc = new XmlDocument();
            // Writing through the navigator builds the element directly in a DOM; disposing the
            // writer finishes the document.
            using (var writer = doc.CreateNavigator().AppendChild())
            {
                serializer.Serialize(writer, typeData, namespaces);
            }

            return doc.DocumentElement;
        }

        /// <summary>
        /// The explicit root makes the serializer accept the "&lt;TypeData&gt;" element instead of
        /// deriving the root name from the type's name ("RunJalnoNixSettings" etc.).
        /// </summary>
        private static XmlSerializer SerializerFor(Type type) =>
            Serializers.GetOrAdd(type, settingsType => new XmlSerializer(settingsType, new XmlRootAttribute("TypeData")));

        private static Type TypeFor(StepKind kind)
        {
            switch (kind)
            {
                case StepKind.RunJalnoNix: return typeof(RunJalnoNixSettings);
                case StepKind.RunProgram: return typeof(RunProgramSettings);
                case StepKind.DataFromIdx: return typeof(DataFromIdxSettings);
                case StepKind.DataFromOdbc: return typeof(DataFromOdbcSettings);
                case StepKind.DataFromQb: return typeof(DataFromQbSettings);
                case StepKind.AddRq: return typeof(AddRqSettings);
                case StepKind.DataToOdbc: return typeof(DataToOdbcSettings);
                case StepKind.MatchAndMerge: return typeof(MatchAndMergeSettings);
                case StepKind.DataFromHost: return typeof(DataFromHostSettings);
                case StepKind.OpenFolderInView: return typeof(OpenFolderInViewSettings);
                // Kinds that map to null carry no settings; their raw XML stays in TypeDataXml and
                // is saved back as loaded.
                default: return null;
            }
        }
    }

    // ============================================================
    // WorkflowStep TypeData payloads.
    //
    // Each concrete step kind has its own settings object.
    // ============================================================

    /// <summary>
    /// Settings for <see cref="StepKind.RunJalnoNix"/> — runs JalnoNix with a configuration,
    /// passing up to five field values.
    /// </summary>
    [XmlRoot("TypeData")]
    public class RunJalnoNixSettings
    {
        public const int FieldValueCount = 5;

        [XmlElement("ExePath")]
        public string ExePath { get; set; } = string.Empty;

        [XmlElement("ConfigPath")]
        public string ConfigPath { get; set; } = string.Empty;

        /// <summary>Emitted as the wire's AdditionalArguments element.</summary>
        [XmlElement("AdditionalArguments")]
        public string CmdLineArgs { get; set; } = string.Empty;

        [XmlElement("WaitForFinish")]
        public string WaitForFinishXml { get; set; } = LegacyXmlBool.Format(true);

        [XmlIgnore]
        public bool WaitForFinish { get { return string.IsNullOrEmpty(WaitForFinishXml) || LegacyXmlBool.Parse(WaitForFinishXml); } set { WaitForFinishXml = LegacyXmlBool.Format(value); } }

        /// <summary>
        /// Up to five fixed value fields, each emitted only when non-empty. The indexed accessor
        /// addresses them by number (1 to 5).
        /// </summary>
        [XmlElement("Field1Value")]
        public string Field1Value { get; set; } = string.Empty;

        [XmlElement("Field2Value")]
        public string Field2Value { get; set; } = string.Empty;

        [XmlElement("Field3Value")]
        public string Field3Value { get; set; } = string.Empty;

        [XmlElement("Field4Value")]
        public string Field4Value { get; set; } = string.Empty;

        [XmlElement("Field5Value")]
        public string Field5Value { get; set; } = string.Empty;

        public bool ShouldSerializeField1Value() { return !string.IsNullOrEmpty(Field1Value); }
        public bool ShouldSerializeField2Value() { return !string.IsNullOrEmpty(Field2Value); }
        public bool ShouldSerializeField3Value() { return !string.IsNullOrEmpty(Field3Value); }
        public bool ShouldSerializeField4Value() { return !string.IsNullOrEmpty(Field4Value); }
        public bool ShouldSerializeField5Value() { return !string.IsNullOrEmpty(Field5Value); }

        [XmlIgnore]
        public string this[int fieldNumber]
        {
            get
            {
                // Numbers outside 1 to 5 read as empty and writes to them are ignored.
                switch (fieldNumber)
                {
                    case 1: return Field1Value;
                    case 2: return Field2Value;
                    case 3: return Field3Value;
                    case 4: return Field4Value;
                    case 5: return Field5Value;
                    default: return string.Empty;
                }
            }
            set
            {
                switch (fieldNumber)
                {
                    case 1: Field1Value = value; break;
                    case 2: Field2Value = value; break;
                    case 3: Field3Value = value; break;
                    case 4: Field4Value = value; break;
                    case 5: Field5Value = value; break;
                    default: break;
                }
            }
        }

        /// <summary>Coversheet print toggle, emitted only when set.</summary>
        [XmlElement("PrintCoversheets")]
        public string PrintCoversheetsXml { get; set; } = string.Empty;

        [XmlIgnore]
        public bool PrintCoversheets { get { return LegacyXmlBool.Parse(PrintCoversheetsXml); } set { PrintCoversheetsXml = LegacyXmlBool.Format(value); } }
        /// <summary>
        /// Starts empty so the element is left out until the flag is set; setting false still
        /// writes "False".
        /// </summary>
        public bool ShouldSerializePrintCoversheetsXml() { return !string.IsNullOrEmpty(PrintCoversheetsXml); }

        [XmlElement("HideCoversheetWindow")]
        public string HideCoversheetWindowXml { get; set; } = string.Empty;

        [XmlIgnore]
        public bool HideCoversheetWindow { get { return LegacyXmlBool.Parse(HideCoversheetWindowXml); } set { HideCoversheetWindowXml = LegacyXmlBool.Format(value); } }
        public bool ShouldSerializeHideCoversheetWindowXml() { return !string.IsNullOrEmpty(HideCoversheetWindowXml); }

        /// <summary>
        /// Logging detail around this step's JalnoNix run. The level is stored on the wire;
        /// without it, the legacy VerboseLogging flag is read instead.
        /// </summary>
        [XmlElement("LogLevel")]
        public string LogLevelXml { get; set; } = string.Empty;

        [XmlElement("VerboseLogging")]
        public string VerboseLoggingXml { get; set; } = string.Empty;

        [XmlIgnore]
        public DiagLevel LogLevel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(LogLevelXml)
                    && Enum.TryParse(LogLevelXml.Trim(), true, out DiagLevel parsed)
                    // Undefined ordinals fall back to the legacy flag.
                    && Enum.IsDefined(typeof(DiagLevel), parsed))
                {
                    return parsed;
                }

                // The legacy flag only gives Info or None; no other level can come from it.
                return LegacyXmlBool.Parse(VerboseLoggingXml) ? DiagLevel.Info : DiagLevel.None;
            }
            set
            {
                // None is stored as empty, and the legacy flag is cleared, so the value reads back
                // as None.
                LogLevelXml = value == DiagLevel.None ? string.Empty : value.ToString();
                VerboseLoggingXml = string.Empty;
            }
        }

        public bool ShouldSerializeLogLevelXml() { return !string.IsNullOrEmpty(LogLevelXml); }
        /// <summary>
        /// VerboseLogging is written back only while no LogLevel replaces it, so a legacy flag
        /// survives a save until a level is set.
        /// </summary>
        public bool ShouldSerializeVerboseLoggingXml() { return string.IsNullOrEmpty(LogLevelXml) && !string.IsNullOrEmpty(VerboseLoggingXml); }

        /// <summary>
        /// Start the JalnoNix window minimized. An empty element reads as true.
        /// </summary>
        [XmlElement("RunMinimized")]
        public string RunMinimizedXml { get; set; } = string.Empty;

        [XmlIgnore]
        public bool RunMinimized { get { return string.IsNullOrEmpty(RunMinimizedXml) || LegacyXmlBool.Parse(RunMinimizedXml); } set { RunMinimizedXml = LegacyXmlBool.Format(value); } }
        public bool ShouldSerializeRunMinimizedXml() { return !string.IsNullOrEmpty(RunMinimizedXml); }
    }

    /// <summary>Settings for <see cref="StepKind.RunProgram"/> — runs an arbitrary executable.</summary>
    [XmlRoot("TypeData")]
    public class RunProgramSettings
    {
        /// <summary>Path to the executable.</summary>
        [XmlElement("ExePath")]
        public string ExePath { get; set; } = string.Empty;

        /// <summary>Command-line arguments.</summary>
        [XmlElement("AdditionalArguments")]
        public string CmdLineArgs { get; set; } = string.Empty;

        [XmlElement("WaitOnReturn")]
        public string WaitOnReturnXml { get; set; } = LegacyXmlBool.Format(false);

        [XmlIgnore]
        public bool WaitOnReturn { get { return LegacyXmlBool.Parse(WaitOnReturnXml); } set { WaitOnReturnXml = LegacyXmlBool.Format(value); } }
    }

    /// <summary>Settings for <see cref="StepKind.DataFromIdx"/> — reads an index file or folder.</summary>
    [XmlRoot("TypeData")]
    public class DataFromIdxSettings
    {
        [XmlElement("IndexFile")]
        public string IndexFile { get; set; } = string.Empty;

        [XmlElement("IndexFolder")]
        public string IndexFolder { get; set; } = string.Empty;

        [XmlElement("UseFolder")]
        public string UseFolderXml { get; set; } = LegacyXmlBool.Format(true);

        [XmlIgnore]
        public bool UseFolder { get { return LegacyXmlBool.Parse(UseFolderXml); } set { UseFolderXml = LegacyXmlBool.Format(value); } }
    }
}
