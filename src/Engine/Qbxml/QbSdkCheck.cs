using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows;
using Microsoft.Win32;
using Simple.FileFunctions;

namespace Simple.Workflow.Engine.Qbxml
{
    /// <summary>
    /// Whether the local QuickBooks Desktop SDK is present.
    ///
    /// The QuickBooks SDK (QBFC/QBXMLRP2) is an optional, separately installed component,
    /// so a machine with QuickBooks installed may have no SDK at all. Presence is read from
    /// the COM registration in the registry rather than found out from a COM exception.
    /// </summary>
    public static class QbSdkCheck
    {
        // Classes QuickBooks Desktop and the SDK register when they are installed.
        private const string QbfcProgId = "QBFC16.QBSessionManager";
        /// <summary>
        /// Used to test whether QuickBooks Desktop is present.
        /// </summary>
        private const string RequestProcessorProgId = "QBXMLRP2.RequestProcessor";

        private const string DownloadUrl =
            "https://developer.intuit.com/app/developer/qbdesktop/docs/get-started/download-and-install-the-sdk";

        /// <summary>
        /// These two COM HRESULTs mark a class that is not registered or not available.
        /// </summary>
        private const int RegDbClassNotRegistered = unchecked((int)0x80040154);
        private const int ClassNotAvailable = unchecked((int)0x80040111);

        /// <summary>True if QuickBooks Desktop appears to be installed on this machine.</summary>
        public static bool IsQuickBooksInstalled => IsProgIdRegistered(RequestProcessorProgId);

        /// <summary>
        /// True when the QBFC session manager's COM class is registered.
        /// </summary>
        public static bool IsSdkInstalled => IsProgIdRegistered(QbfcProgId);

        /// <summary>The SDK is usable. The request processor alone is enough to talk to
        /// QuickBooks; the session manager is needed to find out what it is.</summary>
        public static bool IsAvailable => IsQuickBooksInstalled && IsSdkInstalled;

        /// <summary>
        /// True if an exception is the SDK being absent rather than a bug, so a caller can
        /// say something useful. Inspects the whole inner chain because the SDK reports it
        /// as COM and interop errors raised from inside plain assignment statements.
        /// </summary>
        public static bool IsMissingSdk(Exception exception)
        {
            // Walks the whole InnerException chain, so a match at any depth counts.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is COMException com &&
                    (com.ErrorCode == RegDbClassNotRegistered || com.ErrorCode == ClassNotAvailable))
                    return true;

                // Type load and cast failures are also treated as a missing SDK, because interop
                // wrappers raise them when the COM class is absent.
                if (current is TypeLoadException || current is InvalidCastException) return true;
            }
            return false;
        }

        /// <summary>
        /// Names what is missing, because "QuickBooks Desktop SDK" means little to somebody
        /// whose program just refused to start. Distinguishes "not running QuickBooks Desktop" from
        /// "QB Desktop is here but its SDK component is not installed".
        /// </summary>
        public static string Describe()
        {
            // Each branch is checked in the same order as EnsureAvailable, so the message agrees
            // with the choice of dialog.
            if (IsAvailable) return "The QuickBooks Desktop SDK is installed.";

            if (!IsQuickBooksInstalled)
                return "QuickBooks Desktop does not appear to be installed on this computer. " +
                       "QuickBooks Desktop steps need it; QuickBooks Online steps do not.";

            return "QuickBooks Desktop is installed, but the QuickBooks SDK component (QBFC) is not " +
                   "registered on this computer.";
        }

        /// <summary>
        /// Confirms the SDK is usable before something that needs it, and when it is not,
        /// says so and offers it rather than letting the call fail from inside QuickBooks.
        ///
        /// Needs the application up - it shows a dialog.
        /// </summary>
        public static bool EnsureAvailable(Window owner = null)
        {
            // Returns true at once, with no dialog or logging, when both registrations are
            // present.
            if (IsAvailable) return true;

            // Logged before any prompt, so the reason is recorded even if the user dismisses it.
            Diagnostics.Warn(Describe(), null);

            // Without QuickBooks the SDK is of no use, so it is not offered.
            if (!IsQuickBooksInstalled)
            {
                UserPrompt.Warn(
                    Describe() + Environment.NewLine + Environment.NewLine +
                    "Install QuickBooks Desktop first, or use a QuickBooks Online step instead.",
                    "QuickBooks Desktop not found", owner);
                return false;
            }

            // Prefer a copy next to the application over a download.
            string local = FindLocalSdkInstaller();
            // When a local installer exists, declining it returns false without offering the
            // download page.
            if (local != null)
            {
                if (UserPrompt.Confirm(
                    Describe() + Environment.NewLine + Environment.NewLine +
                    "A copy of the SDK installer is available on this computer:" + Environment.NewLine +
                    local + Environment.NewLine + Environment.NewLine +
                    "Install it now? You may be asked for administrator permission, and you should close " +
                    "QuickBooks first.", "Install the QuickBooks SDK", owner))
                    return RunInstaller(local, owner);

                return false;
            }

            if (UserPrompt.Confirm(
                Describe() + Environment.NewLine + Environment.NewLine +
                "It can be added by re-running the " + Reg32.GetOEMName("JalnoNix") + " installer and choosing Modify, then selecting " +
                "QuickBooks Integration - or downloaded from Intuit." + Environment.NewLine + Environment.NewLine +
                "Open the Intuit download page now?",
                "QuickBooks SDK not installed", owner))
            {
                try
                {
                    // UseShellExecute opens the link in the default browser; Process.Start cannot
                    // run a URL without it.
                    Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true });
                }
                catch (Exception exception)
                {
                    Diagnostics.Error("Could not open the QuickBooks SDK download page", exception);
                }
            }
            // False even after the page opens, because the download is not installed yet.
            return false;
        }

        /// <summary>
        /// An SDK installer sitting next to the application, if there is one: looks in the
        /// application folder and its Redist and QB subfolders. The file name shifts between
        /// SDK releases.
        /// </summary>
        private static string FindLocalSdkInstaller()
        {
            try
            {
                // Searched relative to this assembly, not the working directory.
                string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(folder)) return null;

                foreach (string directory in new[] { folder, Path.Combine(folder, "Redist"), Path.Combine(folder, "QB") })
                {
                    if (!Directory.Exists(directory)) continue;

                    // Specific names come before generic ones, so a QBFC16 package is preferred;
                    // the first match in the first folder wins.
                    foreach (string pattern in new[] { "QBFC16*.exe", "QBFC16*.msi", "QBFC*.exe", "QBFC*.msi", "QBSDK*.exe", "QBSDK*.msi" })
                    {
                        string[] found = Directory.GetFiles(directory, pattern);
                        if (found.Length > 0) return found[0];
                    }
                }
            }
            catch (Exception exception)
            {
                // A failed search is logged and then treated as "no local installer".
                Diagnostics.Warn("Could not look for a local QuickBooks SDK installer: " + exception.Message, null);
            }
            return null;
        }

        /// <summary>
        /// Runs the installer and waits for it, then reports success only if the SDK's
        /// classes are now registered.
        /// </summary>
        private static bool RunInstaller(string path, Window owner)
        {
            try
            {
                var startInfo = new ProcessStartInfo(path) { UseShellExecute = true };
                // An .msi is run through msiexec /i with the path quoted, so spaces in the path
                // survive.
                if (path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                    startInfo = new ProcessStartInfo("msiexec.exe", "/i \"" + path + "\"") { UseShellExecute = true };

                // Blocks the caller until the installer exits; a null process skips the wait.
                using (var process = Process.Start(startInfo)) process?.WaitForExit();
            }
            catch (Exception exception)
            {
                Diagnostics.Error("The QuickBooks SDK installer did not complete", exception);
                UserPrompt.Warn("The QuickBooks SDK was not installed: " + exception.Message,
                    "Install the QuickBooks SDK", owner);
                return false;
            }

            // Success is judged by the registry after the run, not by the installer's exit code.
            if (IsSdkInstalled) return true;

            UserPrompt.Info(
                "The QuickBooks SDK installer has finished, but the component is still not " +
                "visible to this program. Restart it and try again.",
                "Install the QuickBooks SDK", owner);
            return false;
        }

        private static bool IsProgIdRegistered(string progId)
        {
            try
            {
                // A ProgID counts as registered only if it maps to a CLSID that has an
                // InprocServer32 key; a missing key at either step gives false.
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(progId + "\\CLSID", false))
                {
                    if (key == null) return false;
                    string clsid = key.GetValue(null) as string;
                    if (string.IsNullOrEmpty(clsid)) return false;

                    using (RegistryKey server = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\InprocServer32", false))
                    {
                        return server != null;
                    }
                }
            }
            catch (Exception exception)
            {
                // A registry read failure counts as not installed, not as an error.
                Diagnostics.Warn("Could not read the QuickBooks SDK registration: " + exception.Message, null);
                return false;
            }
        }
    }

    /// <summary>
    /// Raised where the SDK is needed and is absent.
    ///
    /// Its own type because a command needs to say "install the SDK" rather than
    /// print a stack trace of a COM error nobody recognises.
    /// </summary>
    [Serializable]
    public sealed class QbSdkMissingException : Exception
    {
        public QbSdkMissingException()
            : base("The QuickBooks Desktop SDK is not installed on this computer.")
        {
        }

        public QbSdkMissingException(string message) : base(message)
        {
        }

        public QbSdkMissingException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor for [Serializable].
        /// </summary>
        private QbSdkMissingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
