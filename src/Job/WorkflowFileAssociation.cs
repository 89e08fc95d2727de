/*
 * Writes, removes and checks a shell file association for the .siw extension under
 * HKEY_CLASSES_ROOT: the extension key names the ProgID "Simple.Workflow", and that key holds the
 * description, the default icon and the open and edit commands. Register and Unregister report
 * failure as a returned message, with an empty string meaning success, instead of throwing. Both
 * call NotifyShell after changing the registry so the shell reloads icons and handlers.
 * IsRegistered reads only the extension key's default value.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Simple.FileFunctions;

namespace Simple.Workflow.Job
{
    /// <summary>
    /// Associates the <c>.siw</c> workflow file extension with Simple Workflow, giving
    /// the files the JalnoNix icon so that double-clicking one launches this tool.
    /// The association is written under <c>HKEY_CLASSES_ROOT</c>.
    /// </summary>
    public static class WorkflowFileAssociation
    {
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        /// <summary>
        /// The association-change event carries no item, so both item pointers passed with this
        /// flag are zero.
        /// </summary>
        private const uint SHCNF_IDLIST = 0x0000;

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>Registers the association. Returns the failure message, or an empty string on success.</summary>
        public static string Register()
        {
            try
            {
                // GetEntryAssembly can return null, hence the null-conditional and the existence
                // check before the path is written into commands.
                string exePath = Assembly.GetEntryAssembly()?.Location;
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                {
                    return "Could not determine the path of the running application.";
                }

                string iconPath = Path.Combine(Path.GetDirectoryName(exePath) ?? string.Empty, "JalnoNix.ico");
                // Without the icon file beside the executable, the "path,0" form points the shell
                // at the first icon resource inside the executable.
                string iconReference = File.Exists(iconPath) ? iconPath : $"{exePath},0";

                using (RegistryKey extKey = Registry.ClassesRoot.CreateSubKey(".siw"))
                {
                    if (extKey == null)
                    {
                        return "Could not create the file extension key.";
                    }
                    // Overwrites any existing association for the extension; this ProgID string
                    // must match the key created below and the comparison in IsRegistered.
                    extKey.SetValue(string.Empty, "Simple.Workflow");
                }

                using (RegistryKey progKey = Registry.ClassesRoot.CreateSubKey("Simple.Workflow"))
                {
                    if (progKey == null)
                    {
                        return "Could not create the file type key.";
                    }

                    progKey.SetValue(string.Empty, "Simple Workflow Job");

                    using (RegistryKey iconKey = progKey.CreateSubKey(@"DefaultIcon"))
                    {
                        iconKey?.SetValue(string.Empty, iconReference);
                    }

                    // "Open" doubles as the default verb - double-clicking launches the
                    // tool in edit mode. "Edit" is the same action under a clearer name.
                    using (RegistryKey openKey = progKey.CreateSubKey(@"shell\open\command"))
                    {
                        // The shell replaces %1 with the clicked file's path; the quotes keep
                        // paths with spaces whole. Example: C:\Jobs\a.siw runs "exe"
                        // /c:"C:\Jobs\a.siw" /edit.
                        openKey?.SetValue(string.Empty, $"\"{exePath}\" /c:\"%1\" /edit");
                    }

                    using (RegistryKey editKey = progKey.CreateSubKey(@"shell\edit\command"))
                    {
                        editKey?.SetValue(string.Empty, $"\"{exePath}\" /c:\"%1\" /edit");
                    }
                }

                NotifyShell();
                return string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                // Writing here without sufficient rights throws UnauthorizedAccessException; any
                // other failure returns its own message.
                return "Registering the file type requires administrator rights.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>Removes the association. Returns the failure message, or an empty string on success.</summary>
        public static string Unregister()
        {
            try
            {
                // Passing false makes removal of an already absent key a no-op, so unregistering
                // twice still succeeds.
                Registry.ClassesRoot.DeleteSubKeyTree(".siw", false);
                Registry.ClassesRoot.DeleteSubKeyTree("Simple.Workflow", false);
                NotifyShell();
                return string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                return "Removing the file type requires administrator rights.";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>True when <c>HKEY_CLASSES_ROOT</c> resolves the extension to this application.</summary>
        public static bool IsRegistered()
        {
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(".siw"))
                {
                    // The ProgID match ignores case; a missing key or a non-string default value
                    // counts as not registered.
                    return key != null
                        && string.Equals(key.GetValue(string.Empty) as string, "Simple.Workflow", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception)
            {
                // Any registry read failure is reported as not registered.
                return false;
            }
        }

        private static void NotifyShell()
        {
            try
            {
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                // A failed refresh is only logged as a warning with event id 5001; the registry
                // changes stay and the caller still sees success.
                EventLogWriter.WriteWarning($"Could not refresh the shell associations: {ex.Message}", 5001);
            }
        }
    }
}
