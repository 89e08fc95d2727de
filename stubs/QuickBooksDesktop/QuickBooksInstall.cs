// Stand-in for QuickBooks Desktop and its SDK: not the real program. It keeps one company in
// an XML file on disk and answers the SDK calls this project makes from that file.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QuickBooksDesktop
{
    /// <summary>
    /// What installing QuickBooks Desktop and its SDK records in the registry: the COM classes
    /// of the SDK, and here also where the stand-in keeps its company file.
    /// </summary>
    public static class QuickBooksInstall
    {
        private const string SettingsKey = @"Software\Intuit\QuickBooks Stand-in";
        private static readonly string[,] Classes =
        {
            { "QBXMLRP2.RequestProcessor", "{45F5708E-3B43-4FA8-BE7E-A5F1849214CB}" },
            { "QBFC16.QBSessionManager", "{4E2E4C9E-3D2D-4B2A-9C33-1B8F7E4E1016}" }
        };

        /// <summary>Registers the SDK's classes and the company file, creating the file for <paramref name="companyName"/> when it is missing.</summary>
        public static void Register(string companyFilePath, string companyName)
        {
            for (int i = 0; i < Classes.GetLength(0); i++)
            {
                using (RegistryKey progId = Registry.ClassesRoot.CreateSubKey(Classes[i, 0] + "\\CLSID"))
                    progId.SetValue(null, Classes[i, 1]);
                using (RegistryKey server = Registry.ClassesRoot.CreateSubKey("CLSID\\" + Classes[i, 1] + "\\InprocServer32"))
                    server.SetValue(null, typeof(QuickBooksInstall).Assembly.Location);
            }
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(SettingsKey))
                settings.SetValue("CompanyFile", Path.GetFullPath(companyFilePath));
            if (!File.Exists(companyFilePath)) CompanyFile.Create(companyFilePath, companyName);
        }

        /// <summary>Removes what <see cref="Register"/> recorded; the company file stays.</summary>
        public static void Unregister()
        {
            for (int i = 0; i < Classes.GetLength(0); i++)
            {
                Registry.ClassesRoot.DeleteSubKeyTree(Classes[i, 0], false);
                Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + Classes[i, 1], false);
            }
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
        }

        /// <summary>The registered company file; as COM would, fails with "class not registered" when there is none.</summary>
        internal static CompanyFile OpenCompany()
        {
            using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                if (settings?.GetValue("CompanyFile") is string path) return new CompanyFile(path);
            }
            throw new COMException("Class not registered", unchecked((int)0x80040154));
        }
    }
}
