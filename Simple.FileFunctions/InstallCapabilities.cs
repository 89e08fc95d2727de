using System;

namespace Simple.FileFunctions
{
    /// <summary>The optional features the installer recorded in the machine settings.</summary>
    public static class InstallCapabilities
    {
        private const string Product = "JalnoNix";
        private const string Section = "Features";

        /// <summary>True when the QuickBooks Integration feature was installed.</summary>
        public static bool QuickBooksInstalled => IsRecorded("QuickBooksIntegration");

        /// <summary>True when the products were installed for the current user only.</summary>
        public static bool IsPerUserInstall => IsRecorded("PerUserInstall");

        private static bool IsRecorded(string feature)
        {
            // An unreadable setting counts as not installed.
            try { return Reg32.GetLMSetting(Product, Section, feature, "0") == "1"; }
            catch (Exception) { return false; }
        }
    }
}
