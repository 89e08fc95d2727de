using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Simple.FileFunctions;

namespace Simple.Workflow.Engine.Online
{
    /// <summary>
    /// The registered application's identity and the account it is connected to, kept in a
    /// file in ProgramData.
    ///
    /// The refresh token survives a process exit; QboClient saves the rotated token it
    /// receives back.
    /// </summary>
    public sealed class QboCredentials
    {
        /// <summary>
        /// Every field defaults to empty rather than null, so IsConnected and HasAppCredentials
        /// give a plain false on a fresh instance.
        /// </summary>
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public string RealmId { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;

        /// <summary>
        /// Chooses between the sandbox and production API hosts in QboClient.BaseUrl.
        /// </summary>
        public bool UseSandbox { get; set; }

        /// <summary>When the stored refresh token was last obtained or refreshed.</summary>
        public DateTime LastRefreshedUtc { get; set; }

        /// <summary>A stored refresh token and a realm - what "connected" means here. Both
        /// are needed; a refresh token alone does not say whose books to write to.</summary>
        public bool IsConnected => !string.IsNullOrEmpty(RefreshToken) && !string.IsNullOrEmpty(RealmId);

        /// <summary>
        /// Browser sign-in requires both the Client ID and the Client Secret; see
        /// QboSignIn.ConnectAsync.
        /// </summary>
        public bool HasAppCredentials => !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(ClientSecret);

        /// <summary>
        /// The file sits in a machine-wide folder rather than a per-user one, so all accounts on
        /// the machine share one connection.
        /// </summary>
        public static string DefaultPath => Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SimpleQB"),
            "qbo-connection.xml");

        public static QboCredentials Load(string path = null)
        {
            path = path ?? DefaultPath;
            // A missing file gives an unconnected instance rather than an error.
            if (!File.Exists(path)) return new QboCredentials();

            try
            {
                // A file that cannot be unprotected or parsed lands in the catch below, so the
                // settings appear disconnected and the user has to reconnect.
                return Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception)
            {
                // An unreadable file is an unconnected state, not a program error.
                return new QboCredentials();
            }
        }

        public void Save(string path = null)
        {
            path = path ?? DefaultPath;
            var folder = Path.GetDirectoryName(path);
            // Permissions are widened only when this call creates the folder. A folder that
            // already exists keeps whatever ACL it has.
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                GrantUsersWriteAccess(folder);
            }
            // The write overwrites the whole file, so every field is rewritten from this
            // instance's current state.
            File.WriteAllText(path, ToXml(), Encoding.UTF8);
        }

        /// <summary>
        /// Gives the Users group modify rights on a newly created folder, so every account on
        /// the machine can update the file. A failure is logged and tolerated.
        /// </summary>
        private static void GrantUsersWriteAccess(string folder)
        {
            try
            {
                var info = new DirectoryInfo(folder);
                var security = info.GetAccessControl();
                // ContainerInherit and ObjectInherit carry the rule down to the connection file
                // and anything else created inside the folder.
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                info.SetAccessControl(security);
            }
            catch (Exception exc)
            {
                Diagnostics.Warn("Could not widen permissions on " + folder + ": " + exc.Message);
            }
        }

        public static void Delete(string path = null)
        {
            path = path ?? DefaultPath;
            // Deleting a file that does not exist is not an error.
            if (File.Exists(path)) File.Delete(path);
        }

        // ---------------------------------------------------------------

        private string ToXml()
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("QboConnection");
            doc.AppendChild(root);

            Add(doc, root, "ClientId", ClientId);
            // The secret and the refresh token are stored protected.
            Add(doc, root, "ClientSecret", ApiSecretProtection.Protect(ClientSecret));
            Add(doc, root, "RealmId", RealmId);
            Add(doc, root, "RefreshToken", ApiSecretProtection.Protect(RefreshToken));
            Add(doc, root, "UseSandbox", UseSandbox ? "true" : "false");
            // The round-trip "o" format is what RoundtripKind in Parse reads back, so the UTC kind
            // survives a save and load.
            Add(doc, root, "LastRefreshedUtc", LastRefreshedUtc.ToString("o"));
            return doc.OuterXml;
        }

        private static void Add(XmlDocument doc, XmlElement parent, string name, string value)
        {
            var element = doc.CreateElement(name);
            element.InnerText = value ?? string.Empty;
            parent.AppendChild(element);
        }

        private static QboCredentials Parse(string xml)
        {
            var doc = new XmlDocument();
            // No external entities are resolved.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            var creds = new QboCredentials
            {
                ClientId = Read(doc, "ClientId"),
                ClientSecret = ApiSecretProtection.Unprotect(Read(doc, "ClientSecret")),
                RealmId = Read(doc, "RealmId"),
                RefreshToken = ApiSecretProtection.Unprotect(Read(doc, "RefreshToken")),
                UseSandbox = Read(doc, "UseSandbox") == "true",
            };
            DateTime parsed;
            // A missing or unparsable date leaves LastRefreshedUtc at its default value.
            if (DateTime.TryParse(Read(doc, "LastRefreshedUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind, out parsed))
            {
                creds.LastRefreshedUtc = parsed;
            }
            return creds;
        }

        private static string Read(XmlDocument doc, string name)
        {
            // The descendant axis finds the element at any depth, and the first match wins if a
            // name appears more than once.
            var node = doc.SelectSingleNode("descendant::" + name);
            return node == null ? string.Empty : node.InnerText;
        }
    }
}
