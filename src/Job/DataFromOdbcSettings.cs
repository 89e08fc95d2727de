/*
 * Holds a DataFromOdbc step's ODBC connection settings for XML storage. Three strings each keep
 * two backing fields: the pre-connection string, the connection string and the password. One field
 * holds the plain value code uses and the other the form written to the file. A set on either
 * property refreshes both fields through PasswordEncryption, so callers use the plain property and
 * the serializer uses the Xml one.
 */
using System.Xml.Serialization;

namespace Simple.Workflow.Job
{
    [XmlRoot("TypeData")]
    public class DataFromOdbcSettings
    {
        /// <summary>
        /// The XmlElement name is what XmlSerializer matches, so changing its spelling stops
        /// existing documents from binding to this property.
        /// </summary>
        [XmlElement("PreConnectiongString")]
        public string PreConnectionStringXml
        {
            get { return _preConnectionStringXml; }
            // XmlSerializer passes the element text here, and NormalizeFromXml fills both backing
            // fields through out parameters, so the plain getter needs no conversion of its own.
            set { PasswordEncryption.NormalizeFromXml(value, out _preConnectionString, out _preConnectionStringXml); }
        }

        [XmlIgnore]
        public string PreConnectionString
        {
            get { return _preConnectionString; }
            set
            {
                // Null becomes empty before EncryptForXml runs, so neither backing field ends up
                // null after a set.
                _preConnectionString = value ?? string.Empty;
                _preConnectionStringXml = PasswordEncryption.EncryptForXml(_preConnectionString);
            }
        }

        /// <summary>
        /// Both fields start empty, so a document without the element gives empty strings rather
        /// than null.
        /// </summary>
        private string _preConnectionStringXml = string.Empty;
        private string _preConnectionString = string.Empty;

        /// <summary>
        /// If the element is absent, the value is UserOrSystemDsn rather than Unknown.
        /// </summary>
        [XmlElement("ConnectionType")]
        public OdbcConnectionType ConnectionType { get; set; } = OdbcConnectionType.UserOrSystemDsn;

        [XmlElement("ConnectionString")]
        public string ConnectionStringXml
        {
            get { return _connectionStringXml; }
            set { PasswordEncryption.NormalizeFromXml(value, out _connectionString, out _connectionStringXml); }
        }

        [XmlIgnore]
        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value ?? string.Empty;
                _connectionStringXml = PasswordEncryption.EncryptForXml(_connectionString);
            }
        }

        private string _connectionStringXml = string.Empty;
        private string _connectionString = string.Empty;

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

        private string _passwordXml = string.Empty;
        private string _password = string.Empty;

        /// <summary>
        /// This is a flag stored as LegacyXmlBool text; UseCustomSelect parses it on read and
        /// reformats it on write.
        /// </summary>
        [XmlElement("UseCustomSelectStr")]
        public string UseCustomSelectXml { get; set; } = LegacyXmlBool.Format(false);

        [XmlIgnore]
        public bool UseCustomSelect
        {
            get { return LegacyXmlBool.Parse(UseCustomSelectXml); }
            set { UseCustomSelectXml = LegacyXmlBool.Format(value); }
        }

        [XmlElement("SelectString")]
        public string SelectString { get; set; } = string.Empty;
    }

    /// <summary>
    /// Each member is serialized as the digit in its XmlEnum, not as its name, and element text
    /// that matches none of them makes deserialization fail.
    /// </summary>
    public enum OdbcConnectionType
    {
        [XmlEnum("0")]
        Unknown = 0,

        [XmlEnum("1")]
        UserOrSystemDsn = 1,

        [XmlEnum("2")]
        FileDsn = 2,

        [XmlEnum("3")]
        AccessDatabase = 3,

        [XmlEnum("4")]
        CustomString = 4
    }
}
