// Stand-in for the QuickBooks SDK's QBFC16 library: only the classes and members this project
// calls. The SDK's COM interfaces are plain classes here, under the SDK's own names.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using QuickBooksDesktop;

namespace QBFC16Lib
{
    public enum ENConnectionType { ctUnknown, ctLocalQBD, ctRemoteQBD, ctLocalQBDLaunchUI, ctRemoteQBOE }

    public enum ENOpenMode { omSingleUser, omMultiUser, omDontCare }

    public enum ENAddToMenu { atmFile, atmCompany, atmCustomers, atmVendors, atmEmployees, atmBanking, atmReports, atmMain }

    public enum ENSubscriptionType { stData, stUIExtension, stUI }

    /// <summary>One value of a request field.</summary>
    public class QBValue<T>
    {
        private T _value;

        public void SetValue(T value) => _value = value;

        public T GetValue() => _value;
    }

    /// <summary>A QBFC session: requests built as objects, sent as QBXML to the company file.</summary>
    public class QBSessionManager
    {
        private CompanyFile _company;
        private bool _sessionOpen;

        public void OpenConnection(string appID, string appName) => _company = QuickBooksInstall.OpenCompany();

        public void OpenConnection2(string appID, string appName, ENConnectionType connectionType) => OpenConnection(appID, appName);

        /// <summary>
        /// The file name and open mode are ignored and the session is on the registered company
        /// file, where the SDK opens the named file or, when the name is empty, the one open in
        /// QuickBooks.
        /// </summary>
        public void BeginSession(string qbFile, ENOpenMode openMode)
        {
            if (_company == null) throw new COMException("The connection has not been opened.", unchecked((int)0x80040408));
            _sessionOpen = true;
        }

        public void EndSession() => _sessionOpen = false;

        public void CloseConnection() => _company = null;

        public IMsgSetRequest CreateMsgSetRequest(string country, short majorVersion, short minorVersion) =>
            new IMsgSetRequest(majorVersion + "." + minorVersion);

        public IMsgSetResponse DoRequests(IMsgSetRequest request)
        {
            if (!_sessionOpen) throw new COMException("A session has not been begun.", unchecked((int)0x80040402));
            return new IMsgSetResponse(_company.ProcessRequest(request.ToXMLString()));
        }

        public ISubscriptionMsgSetRequest CreateSubscriptionMsgSetRequest(short majorVersion, short minorVersion) => new ISubscriptionMsgSetRequest();

        /// <summary>Subscriptions need a connection but no session, as in the SDK.</summary>
        public ISubscriptionMsgSetResponse DoSubscriptionRequests(ISubscriptionMsgSetRequest request)
        {
            if (_company == null) throw new COMException("The connection has not been opened.", unchecked((int)0x80040408));
            var responses = new IResponseList();
            foreach (object item in request.Requests)
            {
                if (item is IUIExtensionSubscriptionAdd add)
                {
                    _company.Subscribe(add.SubscriberID.GetValue(), add.COMCallbackInfo.AppName.GetValue(),
                        add.COMCallbackInfo.ORProgCLSID.ProgID.GetValue(), add.MenuExtensionSubscription.AddToMenu.GetValue().ToString(),
                        add.MenuExtensionSubscription.ORMenuSubmenu.Submenu.MenuItemList);
                    responses.Add(new IResponse(0, "Status OK"));
                }
                else if (item is ISubscriptionDel deletion)
                {
                    // The deletion's SubscriptionType is not read here, while the SDK deletes only
                    // the subscriber's subscription of that type.
                    responses.Add(_company.Unsubscribe(deletion.SubscriberID.GetValue())
                        ? new IResponse(0, "Status OK")
                        : new IResponse(1, "No subscription was found for this subscriber."));
                }
            }
            return new ISubscriptionMsgSetResponse(responses);
        }
    }

    /// <summary>The session manager's class, as the SDK's interop names it.</summary>
    public class QBSessionManagerClass : QBSessionManager
    {
    }

    public class IMsgSetRequest
    {
        private readonly string _version;
        private readonly List<string> _requests = new List<string>();

        internal IMsgSetRequest(string version)
        {
            _version = version;
        }

        /// <summary>
        /// The SDK's method returns the company query object so filters can be set on it; this one
        /// returns nothing and queues a bare query with a running requestID.
        /// </summary>
        public void AppendCompanyQueryRq() => _requests.Add("<CompanyQueryRq requestID=\"" + (_requests.Count + 1) + "\" />");

        public string ToXMLString()
        {
            var xml = new StringBuilder("<?xml version=\"1.0\" ?><?qbxml version=\"" + _version + "\"?><QBXML><QBXMLMsgsRq onError=\"stopOnError\">");
            foreach (string request in _requests) xml.Append(request);
            return xml.Append("</QBXMLMsgsRq></QBXML>").ToString();
        }
    }

    public class IMsgSetResponse
    {
        private readonly string _xml;

        internal IMsgSetResponse(string xml)
        {
            _xml = xml;
        }

        public string ToXMLString() => _xml;
    }

    public class ISubscriptionMsgSetRequest
    {
        internal List<object> Requests { get; } = new List<object>();

        public IUIExtensionSubscriptionAdd AppendUIExtensionSubscriptionAddRq() => Append(new IUIExtensionSubscriptionAdd());

        public ISubscriptionDel AppendSubscriptionDelRq() => Append(new ISubscriptionDel());

        private T Append<T>(T request)
        {
            Requests.Add(request);
            return request;
        }
    }

    public class IUIExtensionSubscriptionAdd
    {
        public QBValue<string> SubscriberID { get; } = new QBValue<string>();
        public ICOMCallbackInfo COMCallbackInfo { get; } = new ICOMCallbackInfo();
        public IMenuExtensionSubscription MenuExtensionSubscription { get; } = new IMenuExtensionSubscription();
    }

    public class ICOMCallbackInfo
    {
        public QBValue<string> AppName { get; } = new QBValue<string>();
        public IORProgCLSID ORProgCLSID { get; } = new IORProgCLSID();
    }

    public class IORProgCLSID
    {
        public QBValue<string> ProgID { get; } = new QBValue<string>();
    }

    public class IMenuExtensionSubscription
    {
        public QBValue<ENAddToMenu> AddToMenu { get; } = new QBValue<ENAddToMenu>();
        public IORMenuSubmenu ORMenuSubmenu { get; } = new IORMenuSubmenu();
    }

    public class IORMenuSubmenu
    {
        public ISubmenu Submenu { get; } = new ISubmenu();
    }

    public class ISubmenu
    {
        public IMenuItemList MenuItemList { get; } = new IMenuItemList();
    }

    public class IMenuItemList
    {
        private readonly List<IMenuItem> _items = new List<IMenuItem>();

        public int Count => _items.Count;

        public IMenuItem Append()
        {
            var item = new IMenuItem();
            _items.Add(item);
            return item;
        }

        public IMenuItem GetAt(int index) => _items[index];
    }

    public class IMenuItem
    {
        public QBValue<string> MenuText { get; } = new QBValue<string>();
        public QBValue<string> EventTag { get; } = new QBValue<string>();
    }

    public class ISubscriptionDel
    {
        public QBValue<string> SubscriberID { get; } = new QBValue<string>();
        public QBValue<ENSubscriptionType> SubscriptionType { get; } = new QBValue<ENSubscriptionType>();
    }

    public class ISubscriptionMsgSetResponse
    {
        internal ISubscriptionMsgSetResponse(IResponseList responses)
        {
            ResponseList = responses;
        }

        public IResponseList ResponseList { get; }
    }

    public class IResponseList
    {
        private readonly List<IResponse> _responses = new List<IResponse>();

        internal void Add(IResponse response) => _responses.Add(response);

        public IResponse GetAt(int index) => _responses[index];
    }

    public class IResponse
    {
        internal IResponse(int statusCode, string statusMessage)
        {
            StatusCode = statusCode;
            StatusMessage = statusMessage;
        }

        public int StatusCode { get; }
        public string StatusMessage { get; }
    }
}
