/*
 * Holds a DataToOdbc step's settings under a TypeData root: connection details, destination table,
 * line-item matching, progress values and field mappings. The connection string, the
 * pre-connection string and the password each pair an Xml property bound to the file with an
 * XmlIgnore plain property. A set on either property refreshes both backing fields through
 * PasswordEncryption. Flags are kept as LegacyXmlBool strings and read through bool wrappers.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Simple.Workflow.Job
{
    [XmlRoot("TypeData")]
    public class DataToOdbcSettings
    {
        [XmlElement("ConnectionString")]
        public string ConnectionStringXml
        {
            get { return _connectionStringXml; }
            // This runs during deserialization. NormalizeFromXml writes both _connectionString and
            // _connectionStringXml, so ConnectionString reflects the element without a separate
            // step.
            set { PasswordEncryption.NormalizeFromXml(value, out _connectionString, out _connectionStringXml); }
        }

        [XmlIgnore]
        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                // Null is turned into empty first, so EncryptForXml never gets null from here and
                // the getter never returns null.
                _connectionString = value ?? string.Empty;
                _connectionStringXml = PasswordEncryption.EncryptForXml(_connectionString);
            }
        }

        /// <summary>
        /// Starting empty means a missing element yields empty strings, not null, from both
        /// getters.
        /// </summary>
        private string _connectionStringXml = string.Empty;
        private string _connectionString = string.Empty;

        [XmlElement("PreConnectionString")]
        public string PreConnectionStringXml
        {
            get { return _preConnectionStringXml; }
            set { PasswordEncryption.NormalizeFromXml(value, out _preConnectionString, out _preConnectionStringXml); }
        }

        [XmlIgnore]
        public string PreConnectionString
        {
            get { return _preConnectionString; }
            set
            {
                _preConnectionString = value ?? string.Empty;
                _preConnectionStringXml = PasswordEncryption.EncryptForXml(_preConnectionString);
            }
        }

        private string _preConnectionStringXml = string.Empty;
        private string _preConnectionString = string.Empty;

        [XmlElement("DataSource")]
        public string DataSource { get; set; } = string.Empty;

        /// <summary>
        /// If the element is missing, the value is UserOrSystemDsn.
        /// </summary>
        [XmlElement("ConnectionType")]
        public OdbcConnectionType ConnectionType { get; set; } = OdbcConnectionType.UserOrSystemDsn;

        [XmlElement("DestTable")]
        public string DestTable { get; set; } = string.Empty;

        [XmlElement("UserID")]
        public string UserId { get; set; } = string.Empty;

        [XmlElement("Password")]
        public string PasswordXml
        {
            get { return _passwordXml; }
            set { PasswordEncryption.NormalizeFromXml(value, out _password, out _passwordXml); }
        }

        [XmlIgnore]
        public string Password
        {
            get { return _password; }
            set
            {
                _password = value ?? string.Empty;
                _passwordXml = PasswordEncryption.EncryptForXml(_password);
            }
        }

        /// <summary>
        /// As with the other pairs, both fields start empty until either setter runs.
        /// </summary>
        private string _passwordXml = string.Empty;
        private string _password = string.Empty;

        [XmlElement("UseLineItemDB")]
        public string UseLineItemDbXml { get; set; } = LegacyXmlBool.Format(false);

        /// <summary>
        /// The value is derived from UseLineItemDbXml on every get, and a set overwrites that
        /// string, so the string is the only stored copy.
        /// </summary>
        [XmlIgnore]
        public bool UseLineItemDb
        {
            get { return LegacyXmlBool.Parse(UseLineItemDbXml); }
            set { UseLineItemDbXml = LegacyXmlBool.Format(value); }
        }

        [XmlElement("Modifier")]
        public string Modifier { get; set; } = string.Empty;

        [XmlElement("UseCustomQB")]
        public string UseCustomQbXml { get; set; } = LegacyXmlBool.Format(false);

        /// <summary>
        /// This follows the same string-backed pattern as UseLineItemDb, parsing UseCustomQbXml on
        /// each read.
        /// </summary>
        [XmlIgnore]
        public bool UseCustomQb
        {
            get { return LegacyXmlBool.Parse(UseCustomQbXml); }
            set { UseCustomQbXml = LegacyXmlBool.Format(value); }
        }

        [XmlElement("LineItemDataSource")]
        public string LineItemDataSource { get; set; } = string.Empty;

        [XmlElement("MainMatchField")]
        public string MainMatchField { get; set; } = string.Empty;

        [XmlElement("LineItemMatchField")]
        public string LineItemMatchField { get; set; } = string.Empty;

        /// <summary>
        /// There is no initializer, so an absent element leaves AllRecords, the zero member.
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

        /// <summary>
        /// This is stored apart from the string CurrentProgress, and each has its own default: 0
        /// here, empty there.
        /// </summary>
        [XmlElement("CurrentProgressInt")]
        public Int32 CurrentProgressInt { get; set; }

        /// <summary>
        /// The list starts empty, and XmlSerializer adds one item for each repeated Mapping element
        /// it reads; the list has no wrapper element.
        /// </summary>
        [XmlElement("Mapping")]
        public List<XPathFieldMapping> Mappings { get; set; } = new List<XPathFieldMapping>();
    }
}
