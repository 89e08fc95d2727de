// Stand-in for the QuickBooks SDK's QBXMLRP2 request processor: the calls this project
// makes, answered by the stand-in's company file.
using System;
using System.Runtime.InteropServices;
using QuickBooksDesktop;

namespace QBXMLRP2Lib
{
    /// <summary>Which way a company file may be opened.</summary>
    public enum QBFileMode
    {
        qbFileOpenSingleUser,
        qbFileOpenMultiUser,
        qbFileOpenDoNotCare
    }

    /// <summary>The request processor's interface.</summary>
    public interface RequestProcessor2
    {
        void OpenConnection(string appID, string appName);
        string BeginSession(string qbFileName, QBFileMode reqFileMode);
        string ProcessRequest(string ticket, string inputRequest);
        void EndSession(string ticket);
        void CloseConnection();
    }

    /// <summary>The request processor: a connection, one session on the open company file, and QBXML requests on it.</summary>
    public class RequestProcessor2Class : RequestProcessor2
    {
        private CompanyFile _company;
        private string _ticket;

        public void OpenConnection(string appID, string appName)
        {
            _company = QuickBooksInstall.OpenCompany();
        }

        public string BeginSession(string qbFileName, QBFileMode reqFileMode)
        {
            if (_company == null) throw new COMException("The connection has not been opened.", unchecked((int)0x80040408));
            _ticket = Guid.NewGuid().ToString("B");
            return _ticket;
        }

        public string ProcessRequest(string ticket, string inputRequest)
        {
            if (_ticket == null || ticket != _ticket) throw new COMException("Invalid ticket parameter.", unchecked((int)0x80040400));
            return _company.ProcessRequest(inputRequest);
        }

        public void EndSession(string ticket)
        {
            _ticket = null;
        }

        public void CloseConnection()
        {
            _company = null;
        }
    }
}
