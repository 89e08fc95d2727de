// Stand-in for QuickBooks Desktop: the company file and the QBXML requests it answers.
using System;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace QuickBooksDesktop
{
    /// <summary>
    /// One company kept as an XML file: its name, the records added to it (stored as the
    /// <c>*Ret</c> elements QuickBooks answers with) and the UI-extension subscriptions.
    /// </summary>
    internal sealed class CompanyFile
    {
        private static readonly string[] SupportedVersions = { "1.0", "2.0", "13.0", "16.0" };

        private readonly string _path;

        public CompanyFile(string path)
        {
            _path = path;
        }

        public static void Create(string path, string companyName)
        {
            var document = new XmlDocument();
            document.AppendChild(document.CreateElement("QBCompany")).Attributes.Append(document.CreateAttribute("Name")).Value = companyName;
            document.Save(path);
        }

        private XmlDocument Load()
        {
            var document = new XmlDocument();
            document.Load(_path);
            return document;
        }

        /// <summary>Answers a QBXML request document with its QBXML response.</summary>
        public string ProcessRequest(string requestXml)
        {
            var request = new XmlDocument { XmlResolver = null };
            request.LoadXml(requestXml);
            XmlDocument company = Load();

            var response = new XmlDocument();
            XmlNode messages = response.AppendChild(response.CreateElement("QBXML")).AppendChild(response.CreateElement("QBXMLMsgsRs"));
            // Every request in the set is answered in turn, whatever the set's onError attribute
            // says, while QuickBooks stops at the first failed request when onError is
            // stopOnError.
            foreach (XmlElement rq in request.SelectNodes("/QBXML/QBXMLMsgsRq/*"))
            {
                string kind = rq.Name.EndsWith("Rq", StringComparison.Ordinal) ? rq.Name.Substring(0, rq.Name.Length - 2) : rq.Name;
                XmlElement rs = response.CreateElement(kind + "Rs");
                if (rq.HasAttribute("requestID")) rs.SetAttribute("requestID", rq.GetAttribute("requestID"));
                messages.AppendChild(rs);

                if (kind == "HostQuery")
                {
                    XmlNode host = rs.AppendChild(response.CreateElement("HostRet"));
                    Add(host, "ProductName", "QuickBooks Desktop stand-in");
                    foreach (string version in SupportedVersions) Add(host, "SupportedQBXMLVersion", version);
                    SetStatus(rs, "0", "Info", "Status OK");
                }
                else if (kind == "CompanyQuery")
                {
                    Add(rs.AppendChild(response.CreateElement("CompanyRet")), "CompanyName", company.DocumentElement.GetAttribute("Name"));
                    SetStatus(rs, "0", "Info", "Status OK");
                }
                else if (kind.EndsWith("Add", StringComparison.Ordinal))
                {
                    AddRecord(company, rq, kind.Substring(0, kind.Length - 3), rs);
                }
                else if (kind.EndsWith("Query", StringComparison.Ordinal))
                {
                    string type = kind.Substring(0, kind.Length - 5);
                    // Filters in the query request, such as RefNumber or MaxReturned, are ignored
                    // and every stored record of the type comes back, while QuickBooks returns
                    // only the records that match them.
                    foreach (XmlNode record in company.DocumentElement.SelectNodes(type + "Ret"))
                        rs.AppendChild(response.ImportNode(record, true));
                    if (rs.HasChildNodes) SetStatus(rs, "0", "Info", "Status OK");
                    else SetStatus(rs, "1", "Info", "A query request did not find a matching object in QuickBooks");
                }
                else
                {
                    SetStatus(rs, "3250", "Error", "This request is not supported: " + rq.Name);
                }
            }
            company.Save(_path);
            return response.OuterXml;
        }

        /// <summary>
        /// Stores the record of an add request and answers with it, or answers an error when
        /// the add lacks the element that names the record.
        /// </summary>
        private static void AddRecord(XmlDocument company, XmlElement rq, string type, XmlElement rs)
        {
            XmlElement add = rq[type + "Add"];
            string naming = NamingElement(type);
            // Only the naming element is checked, and the reference in it is not looked up, while
            // QuickBooks rejects an add whose reference names no existing customer, vendor or
            // other list entry.
            if (add == null || string.IsNullOrWhiteSpace(add[naming]?.InnerText))
            {
                SetStatus(rs, "3000", "Error", "The " + type + " was not added: it has no " + naming + ".");
                return;
            }

            XmlElement record = company.CreateElement(type + "Ret");
            bool isTransaction = naming != "Name";
            int count = company.DocumentElement.SelectNodes(type + "Ret").Count;
            Add(record, isTransaction ? "TxnID" : "ListID", (count + 1).ToString(CultureInfo.InvariantCulture) + "-" + DateTime.UtcNow.Ticks);
            Add(record, "TimeCreated", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            if (isTransaction && add["RefNumber"] == null) Add(record, "RefNumber", (count + 1).ToString(CultureInfo.InvariantCulture));
            foreach (XmlNode field in add.ChildNodes) record.AppendChild(AsReturned(company, field));
            company.DocumentElement.AppendChild(record);

            rs.AppendChild(rs.OwnerDocument.ImportNode(record, true));
            SetStatus(rs, "0", "Info", "Status OK");
        }

        /// <summary>The element that names a record: the customer or vendor of a transaction, or a list entry's own name.</summary>
        private static string NamingElement(string type)
        {
            if (new[] { "Invoice", "SalesReceipt", "CreditMemo", "Estimate", "SalesOrder" }.Contains(type)) return "CustomerRef";
            if (new[] { "Bill", "PurchaseOrder", "VendorCredit" }.Contains(type)) return "VendorRef";
            return "Name";
        }

        /// <summary>A copy of a request field as QuickBooks returns it: each <c>*Add</c> element becomes <c>*Ret</c>.</summary>
        private static XmlNode AsReturned(XmlDocument company, XmlNode field)
        {
            if (field.NodeType != XmlNodeType.Element) return company.ImportNode(field, false);
            string name = field.Name.EndsWith("Add", StringComparison.Ordinal) ? field.Name.Substring(0, field.Name.Length - 3) + "Ret" : field.Name;
            XmlElement copy = company.CreateElement(name);
            foreach (XmlNode child in field.ChildNodes) copy.AppendChild(AsReturned(company, child));
            return copy;
        }

        /// <summary>Adds or replaces the File menu subscription of a subscriber.</summary>
        public void Subscribe(string subscriberId, string appName, string progId, string menu, QBFC16Lib.IMenuItemList items)
        {
            XmlDocument company = Load();
            RemoveSubscription(company, subscriberId);
            var subscription = company.CreateElement("Subscription");
            subscription.SetAttribute("SubscriberID", subscriberId);
            subscription.SetAttribute("AppName", appName);
            subscription.SetAttribute("ProgID", progId);
            subscription.SetAttribute("Menu", menu);
            for (int i = 0; i < items.Count; i++)
            {
                XmlElement item = company.CreateElement("MenuItem");
                item.SetAttribute("MenuText", items.GetAt(i).MenuText.GetValue());
                item.SetAttribute("EventTag", items.GetAt(i).EventTag.GetValue());
                subscription.AppendChild(item);
            }
            company.DocumentElement.AppendChild(subscription);
            company.Save(_path);
        }

        /// <summary>Deletes a subscriber's subscription; false when it had none.</summary>
        public bool Unsubscribe(string subscriberId)
        {
            XmlDocument company = Load();
            bool removed = RemoveSubscription(company, subscriberId);
            company.Save(_path);
            return removed;
        }

        private static bool RemoveSubscription(XmlDocument company, string subscriberId)
        {
            XmlElement existing = company.DocumentElement.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.Name == "Subscription" && e.GetAttribute("SubscriberID") == subscriberId);
            existing?.ParentNode.RemoveChild(existing);
            return existing != null;
        }

        private static void Add(XmlNode parent, string name, string value)
        {
            XmlDocument document = parent.OwnerDocument ?? (XmlDocument)parent;
            parent.AppendChild(document.CreateElement(name)).InnerText = value ?? string.Empty;
        }

        private static void SetStatus(XmlElement rs, string code, string severity, string message)
        {
            rs.SetAttribute("statusCode", code);
            rs.SetAttribute("statusSeverity", severity);
            rs.SetAttribute("statusMessage", message);
        }
    }
}
