using System;
using System.Windows;
using Simple.Export.UI;
using Simple.FileFunctions;

namespace Simple.Workflow
{
    /// <summary>
    /// This library's implementation of <see cref="IExportHost"/>: supports no service, reports
    /// licensing from <see cref="WorkflowRuntime"/>, and opens the help file and product web site.
    /// </summary>
    internal sealed class WorkflowExportHost : IExportHost
    {
        /// <summary>
        /// All service members throw this, because SupportsService is false and export scheduling
        /// goes through workflow steps.
        /// </summary>
        private const string ServiceMessage = "Scheduling an export job is done with a workflow step here, not with a service.";

        /// <summary>
        /// Read live from WorkflowRuntime, so the export window follows the host's current license
        /// state.
        /// </summary>
        public bool IsLicensed => WorkflowRuntime.IsLicensed;
        public bool SupportsService => false;
        public bool ServiceInstalled => false;
        public bool ServiceRunning => false;

        public void InstallService(string jobFile) => throw new NotSupportedException(ServiceMessage);
        public void RemoveService() => throw new NotSupportedException(ServiceMessage);
        public void StartService() => throw new NotSupportedException(ServiceMessage);
        public void StopService() => throw new NotSupportedException(ServiceMessage);
        public void RestartService() => throw new NotSupportedException(ServiceMessage);

        public void ShowActivation() => WorkflowRuntime.ShowActivation();

        public void ShowManual()
        {
            // The help file name is built from the OEM name, so a rebranded install opens its own
            // help file from the app folder.
            try { System.Diagnostics.Process.Start(System.IO.Path.Combine(Folders.App(), Reg32.GetOEMName("SimpleExport") + " Help.chm")); }
            catch (Exception ex) { UserPrompt.Error("Could not open the help file", ex); }
        }

        public void OpenProductWebSite()
        {
            // Failure to open the browser is ignored; there is nothing useful to tell the user.
            try { System.Diagnostics.Process.Start("http://www.jalnonix.example"); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Loads a job file and opens the export window on it, hosted by <see cref="WorkflowExportHost"/>.
    /// Returns the view model's job file after the window closes, or null when the file does not
    /// exist, cannot be read, or the window could not be opened.
    /// </summary>
    internal static class ExportJobEditor
    {
        internal static string Edit(string jobPath, Window owner)
        {
            // A missing file returns null without any prompt, the same as a cancelled edit.
            if (string.IsNullOrWhiteSpace(jobPath) || !System.IO.File.Exists(jobPath)) return null;
            try
            {
                // The export component's own message boxes are turned off so errors come through
                // UserPrompt, which respects unattended use.
                var settings = new Simple.Export.SimpleExport { EnableErrorMessageBox = false };
                settings.JobFile = jobPath;
                // Setting JobFile parses it; an unparsed file is reported once and never opened in
                // the window.
                if (!settings.IsJobFileParsed)
                {
                    UserPrompt.Warn("That export job could not be read:" + Environment.NewLine + jobPath,
                        Reg32.GetOEMName("SimpleExport"), owner);
                    return null;
                }
                var model = new ExportViewModel(settings.Settings) { JobFile = jobPath, Host = new WorkflowExportHost() };
                var window = new ExportWindow(model) { Owner = owner };
                window.ShowDialog();
                // Returns the model's job file, which the window may have changed, such as after a
                // save under a new name.
                return model.JobFile;
            }
            catch (Exception ex) { UserPrompt.Error("Could not open the export job", ex); return null; }
        }
    }
}
