using System;
using System.Collections.Generic;
using System.Windows;
using Simple.FileFunctions;
using Simple.Workflow.Engine;
using Simple.Workflow.Job;
using Simple.Workflow.UI;

namespace Simple.Workflow
{
    /// <summary>
    /// Options for initializing the workflow library.
    /// </summary>
    public sealed class WorkflowHostOptions
    {
        /// <summary>
        /// Whether workflow UI can be shown.
        /// <para>
        /// Defaults to <see cref="Environment.UserInteractive"/>, which is true for desktop
        /// executables and false for services. When there is no user present, user prompts and
        /// workflow windows are suppressed and logged instead of shown.
        /// </para>
        /// </summary>
        public bool Interactive { get; set; } = Environment.UserInteractive;

        /// <summary>
        /// Logger replacement. When set, the workflow library sends its log output here.
        /// Receives one message at a time.
        /// </summary>
        public Action<string> Log { get; set; }

        /// <summary>
        /// The event log source that error and warning messages are written to. When left unset,
        /// the event log writer keeps its own default source.
        /// </summary>
        public string EventLogSource { get; set; }

        /// <summary>
        /// The host application's name, quoted in error messages such as "X does not hold a license
        /// that permits...". Defaults to <see cref="Simple.FileFunctions.AppBranding"/>'s name.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// The host's license check. Must return whether this installation holds a valid license for
        /// this application's product and edition; it is called for every check of the license, so it
        /// should be quick. Required - the library never decides for itself what is licensed, it asks
        /// the host.
        /// </summary>
        public Func<bool> VerifyLicense { get; set; }

        /// <summary>
        /// Shows the host's activation dialog. Optional. Only ever called from interactive use.
        /// </summary>
        public Action ShowActivation { get; set; }

        /// <summary>
        /// A one-line description of the license. Optional; when not supplied an empty string is
        /// reported instead.
        /// </summary>
        public Func<string> DescribeLicense { get; set; }

        /// <summary>
        /// Whether the QuickBooks feature has been licensed, as distinct from whether the
        /// application is licensed at all. Called on every check, so it should be quick and cheap.
        /// <para>
        /// Leave this unset when the host does not charge for QuickBooks separately, and
        /// <see cref="WorkflowRuntime.IsQuickBooksEnabled"/> falls back to simply whether QuickBooks
        /// is installed at all.
        /// </para>
        /// </summary>
        public Func<bool> VerifyQuickBooksFeature { get; set; }

        /// <summary>
        /// Opens the host's editor on a capture job file, given the job path and a start folder,
        /// and returns the editor's result, or null. Optional.
        /// </summary>
        public Func<string, string, string> EditCaptureJob { get; set; }
    }

    /// <summary>
    /// Entry point for the workflow runner. Call <see cref="Initialize"/> once, at application
    /// startup, before any of the workflow controls are shown or any job is run.
    /// </summary>
    public static class WorkflowRuntime
    {
        /// <summary>
        /// Guards _options so a reader never sees a half-set value while Initialize or Reset runs
        /// on another thread.
        /// </summary>
        private static readonly object Lock = new object();
        private static WorkflowHostOptions _options;

        /// <summary>True once <see cref="Initialize"/> has been called.</summary>
        public static bool IsInitialized
        {
            // Options count as set even after a failed style merge, because the merge runs after
            // the options are stored.
            get { lock (Lock) { return _options != null; } }
        }

        /// <summary>False when initialized for background use, e.g. from a service executable.</summary>
        public static bool IsInteractive
        {
            get { lock (Lock) { return _options != null && _options.Interactive; } }
        }

        /// <summary>
        /// How much detail job runs write.
        /// </summary>
        public static DiagLevel LogLevelThisRun { get; set; }

        /// <inheritdoc cref="AppBranding.Name"/>
        public static string HostName
        {
            // A blank or whitespace-only HostName falls back to AppBranding.Name, so messages
            // never quote an empty host.
            get { lock (Lock) { string hostName = _options?.HostName; return string.IsNullOrWhiteSpace(hostName) ? AppBranding.Name : hostName; } }
        }

        /// <summary>Registers the host's license check, logger and activation dialog. Must be called before any workflow UI is used.</summary>
        public static void Initialize(WorkflowHostOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            // Checked before the lock, so a rejected options object is never stored and
            // IsInitialized stays as it was.
            if (options.VerifyLicense == null) throw new ArgumentException("VerifyLicense is required: the host must supply a way to confirm it holds a valid license.", nameof(options));
            // The event log source changes only when one is given; a blank value keeps whatever
            // source the writer already had.
            lock (Lock) { _options = options; if (!string.IsNullOrWhiteSpace(options.EventLogSource)) EventLogWriter.DefaultSource = options.EventLogSource; }
            // Styles are merged outside the lock, so Application creation never runs while other
            // threads wait on Lock.
            if (options.Interactive) EnsureApplicationResources();
        }

        /// <summary>Writes one message to the host's logger, when one was supplied.</summary>
        public static void Log(string message)
        {
            // The delegate is copied under the lock and called outside it, so a slow or re-entrant
            // host logger cannot block other readers.
            Action<string> sink; lock (Lock) { sink = _options?.Log; }
            // A throwing host logger is swallowed, because a logging failure must not turn into a
            // failure of the caller.
            try { sink?.Invoke(message); } catch (Exception) { }
        }

        /// <summary>
        /// True when the host reports that this installation holds a valid license for this
        /// application's product and edition. Asks the host's <see cref="WorkflowHostOptions.VerifyLicense"/> on every
        /// call; false before <see cref="Initialize"/> has been called.
        /// </summary>
        public static bool IsLicensed
        {
            get
            {
                // Read fresh on every call, so a Reset or re-Initialize takes effect at the next
                // check.
                Func<bool> check; lock (Lock) { check = _options?.VerifyLicense; }
                if (check == null) return false;
                // A throwing host check counts as unlicensed, so a faulty check never grants
                // access.
                try { return check(); }
                catch (Exception ex) { Diagnostics.Warn("The license check supplied by the host failed.", ex); return false; }
            }
        }

        /// <summary>Throws InvalidOperationException when the host does not hold a valid license or the library has not been initialized.</summary>
        public static void RequireLicense()
        {
            // Checked first so an uninitialized library reports that, rather than a misleading
            // license failure.
            if (!IsInitialized) throw new InvalidOperationException("WorkflowRuntime.Initialize must be called before using this library.");
            if (!IsLicensed) throw new InvalidOperationException(HostName + " does not hold a license that permits running " + AppBranding.Name + " workflow jobs.");
        }

        /// <summary>
        /// True when QuickBooks can be used at all on this machine - this always requires QuickBooks
        /// itself to be installed.
        /// <para>
        /// When the host supplied a <see cref="WorkflowHostOptions.VerifyQuickBooksFeature"/> check, it is asked as well.
        /// </para>
        /// </summary>
        public static bool IsQuickBooksEnabled
        {
            get
            {
                // The install check comes first, so the host's feature check is never asked when
                // QuickBooks is absent.
                if (!InstallCapabilities.QuickBooksInstalled) return false;
                Func<bool> check; lock (Lock) { check = _options?.VerifyQuickBooksFeature; }
                // With no host check, being installed is enough.
                if (check == null) return true;
                // A throwing feature check counts as not enabled, the same rule as the license
                // check.
                try { return check(); }
                catch (Exception ex) { Diagnostics.Warn("The QuickBooks feature check supplied by the host failed.", ex); return false; }
            }
        }

        /// <summary>True when the host supplied an editor for capture jobs.</summary>
        public static bool CanEditCaptureJob
        {
            get { lock (Lock) { return _options?.EditCaptureJob != null; } }
        }

        /// <summary>
        /// Opens the host's capture job editor and returns its result, or null when that cannot be
        /// done here - no interactive window, or no host that has supplied an editor.
        /// </summary>
        public static string EditCaptureJob(string jobPath, string startFolder = "")
        {
            Func<string, string, string> edit;
            lock (Lock) { edit = _options?.EditCaptureJob; }
            // Both conditions give null, so a caller cannot tell an unsupported editor from a
            // cancelled edit.
            if (edit == null || !IsInteractive) return null;
            // Null arguments become empty strings, so the host editor never receives null.
            try { return edit(jobPath ?? string.Empty, startFolder ?? string.Empty); }
            catch (Exception ex) { UserPrompt.Error("Could not open the job settings", ex); return null; }
        }

        /// <summary>True when the host supplied an activation dialog to show.</summary>
        public static bool CanShowActivation
        {
            get { lock (Lock) { return _options?.ShowActivation != null; } }
        }

        /// <summary>Shows the host's activation dialog, if it supplied one and there is a user to show it to.</summary>
        public static void ShowActivation()
        {
            Action show; lock (Lock) { show = _options?.ShowActivation; }
            // Silently does nothing when unattended, unlike the WorkflowHost windows, which throw.
            if (show == null || !IsInteractive) return;
            // Not wrapped in a try, so an exception from the host dialog reaches the caller.
            show();
        }

        /// <summary>The host's one-line license description, or an empty string when none was supplied.</summary>
        public static string DescribeLicense()
        {
            Func<string> describe; lock (Lock) { describe = _options?.DescribeLicense; }
            if (describe == null) return string.Empty;
            // A null result or a throwing delegate both give an empty string, so callers can
            // concatenate without checks.
            try { return describe() ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>Clears the initialized options.</summary>
        public static void Reset()
        {
            // After Reset, IsLicensed is false and RequireLicense throws until Initialize is
            // called again.
            lock (Lock) { _options = null; }
        }

        /// <summary>
        /// Merges this library's styles into the current Application, creating one when there is
        /// none, so anything the library shows picks up the shared style sheet.
        /// </summary>
        private static void EnsureApplicationResources()
        {
            try
            {
                if (Application.Current == null)
                {
                    // The new Application sets itself as Application.Current in its constructor,
                    // so nothing needs to hold it. OnExplicitShutdown keeps it alive when the
                    // library's windows close.
                    new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                }

                var source = new Uri("/Simple.Workflow;component/UI/WorkflowStyles.xaml", UriKind.Relative);
                // Skips adding when the same pack URI is already merged, so repeated Initialize
                // calls do not stack duplicate dictionaries.
                foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
                {
                    if (dictionary.Source != null && dictionary.Source.Equals(source))
                        return;
                }
                Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = source });
            }
            catch (Exception ex)
            {
                // A missing style sheet only leaves windows unstyled, so it is logged rather than
                // failing Initialize.
                Diagnostics.Warn("Could not merge the " + AppBranding.Name + " styles into the host application.", ex);
            }
        }
    }

    /// <summary>
    /// Diagnostic messages, sent to the event log and to the host's logger when one was supplied
    /// to <see cref="WorkflowRuntime.Initialize"/>. Never shown to the user: that is done with
    /// <see cref="UserPrompt"/>.
    /// </summary>
    public static class Diagnostics
    {
        /// <summary>An error in detail - log and event log only. Use <see cref="UserPrompt.Error"/> when the user should be told too.</summary>
        public static void Error(string message, Exception exception = null)
        {
            WorkflowRuntime.Log("ERROR: " + Describe(message, exception));
            // Error passes the exception to the event log writer separately, while Warn folds its
            // message into the text.
            EventLogWriter.WriteError(Prefix(message), exception, 5000);
        }

        /// <summary>A condition worth noting that did not stop anything.</summary>
        public static void Warn(string message, Exception exception = null)
        {
            WorkflowRuntime.Log("WARNING: " + Describe(message, exception));
            // Ids 5000 and 5001 separate errors from warnings in the event log.
            EventLogWriter.WriteWarning(Prefix(Describe(message, exception)), 5001);
        }

        /// <summary>A progress note for the record - log only, not the event log.</summary>
        public static void Info(string message)
        {
            WorkflowRuntime.Log(message);
        }

        /// <summary>Every entry names the product, so entries from several programs can be told apart in the event log.</summary>
        private static string Prefix(string message) => AppBranding.Name + ": " + (message ?? string.Empty);

        private static string Describe(string message, Exception exception)
        {
            if (exception == null) return message ?? string.Empty;
            // Example: ("Load failed", ex with "Access denied") gives "Load failed - Access
            // denied"; an empty message gives just "Access denied".
            return string.IsNullOrEmpty(message) ? exception.Message : message + " - " + exception.Message;
        }
    }

    /// <summary>
    /// Talking to the person running the program through message boxes.
    /// <para>
    /// When <see cref="WorkflowRuntime.IsInteractive"/> is false every method here degrades
    /// to a <see cref="Diagnostics"/> call instead, and <see cref="Confirm"/> declines
    /// rather than blocking behind a window nobody can see.
    /// </para>
    /// </summary>
    public static class UserPrompt
    {
        /// <summary>An informational message.</summary>
        public static void Info(string message, string caption, Window owner = null)
        {
            if (!WorkflowRuntime.IsInteractive) { Diagnostics.Info(caption + ": " + message); return; }
            Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information, owner);
        }

        /// <summary>A warning message.</summary>
        public static void Warn(string message, string caption, Window owner = null)
        {
            if (!WorkflowRuntime.IsInteractive) { Diagnostics.Warn(caption + ": " + message); return; }
            Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning, owner);
        }

        /// <summary>A failed operation, reported against its caption - the exception's own message is the detail.</summary>
        public static void Error(string caption, Exception exception, Window owner = null)
        {
            // Unattended errors go to the event log with full detail; interactive ones only reach
            // the host log, because the user sees them.
            if (!WorkflowRuntime.IsInteractive) { Diagnostics.Error(caption, exception); return; }
            Diagnostics.Info(caption + ": " + (exception == null ? string.Empty : exception.Message));
            // With no exception the caption doubles as the message, so the box is never empty.
            Show(exception == null ? caption : exception.Message, caption, MessageBoxButton.OK, MessageBoxImage.Warning, owner);
        }

        /// <summary>
        /// An OK/Cancel question. Always declined for unattended use - a question nobody is there
        /// to answer must not hang.
        /// </summary>
        public static bool Confirm(string message, string caption, Window owner = null)
        {
            if (!WorkflowRuntime.IsInteractive)
            {
                // The declined question is logged so an unattended run shows why an action did not
                // happen.
                Diagnostics.Info("Declined without asking, because no user is present: " + caption + " - " + message);
                return false;
            }
            // Closing the box or pressing Cancel both count as declined.
            return Show(message, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question, owner) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Shows a message, then asks for a specific file that must already exist with the
        /// Windows file dialog. Returns null when cancelled or when no user is present.
        /// </summary>
        public static string PickExistingFile(string message, string caption, string fileName)
        {
            // Logged as a warning, not info, because the needed file stays unfound when no one can
            // pick it.
            if (!WorkflowRuntime.IsInteractive) { Diagnostics.Warn(caption + ": " + message); return null; }
            Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Information, null);
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = caption,
                FileName = fileName,
                Filter = fileName + "|" + fileName + "|Programs (*.exe)|*.exe|All files (*.*)|*.*",
                CheckFileExists = true
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon, Window owner)
        {
            return owner != null
                ? MessageBox.Show(owner, message, caption, buttons, icon)
                : MessageBox.Show(message, caption, buttons, icon);
        }
    }

    /// <summary>
    /// How a host program runs or edits a workflow job.
    /// <para>
    /// Call <see cref="WorkflowRuntime.Initialize"/> first. Every entry point here requires a
    /// valid license, and the window-showing ones also require interactive use.
    /// </para>
    /// </summary>
    public static class WorkflowHost
    {
        /// <summary>
        /// Runs the job file at <paramref name="jobPath"/> once, on the caller's thread, and
        /// returns what happened. Log output goes to the host's logger and to
        /// <paramref name="log"/>. When the run fails and no user is present, the failure is
        /// written to the diagnostic error log.
        /// </summary>
        /// <param name="jobPath">The job file to run.</param>
        /// <param name="parameters">Values for the job's parameters, or null for none.</param>
        public static JobRunResult RunJob(string jobPath, IDictionary<string, string> parameters = null,
            Action<string> log = null, IEnumerable<HostDataTable> hostTables = null)
        {
            WorkflowRuntime.RequireLicense();
            // Each message goes to the host logger first, then to the caller's log when given.
            Action<string> both = message => { WorkflowRuntime.Log(message); log?.Invoke(message); };
            // A failed run is returned in the result, not thrown; only the license check above
            // throws.
            var result = JobRunner.Run(jobPath, both, null, parameters, hostTables);
            // Interactive failures are left to the caller to show, so only unattended failures are
            // written as errors here.
            if (!result.Succeeded && !WorkflowRuntime.IsInteractive)
                Diagnostics.Error("The workflow job \"" + (jobPath ?? string.Empty) + "\" did not complete.", result.Error);
            return result;
        }

        /// <summary>
        /// Opens the workflow job list window, modal or not.
        /// </summary>
        public static void ShowProcedureList(Window owner = null, bool modal = true)
        {
            RequireInteractive("the workflow job list");
            // A null owner leaves the window unowned.
            var window = new MainWindow(null, null) { Owner = owner };
            if (modal) window.ShowDialog(); else window.Show();
        }

        /// <summary>
        /// Opens the workflow job editor for an existing job file. Returns true when the editor
        /// window's dialog result is true.
        /// </summary>
        public static bool ShowProcedureEditor(string jobPath, Window owner = null)
        {
            RequireInteractive("the workflow job editor");
            // Checked after the license and interactive checks, so those errors take precedence
            // over a bad path.
            if (string.IsNullOrWhiteSpace(jobPath)) throw new ArgumentException("A workflow job path is required.", nameof(jobPath));
            // Load errors are not caught here and reach the caller.
            var file = WorkflowProcedureFile.Load(jobPath);
            var result = new ProcedureEditorWindow(new ProcedureViewModel(file, jobPath)) { Owner = owner }.ShowDialog();
            return result == true;
        }

        /// <summary>
        /// Opens the QuickBooks Online connection window.
        /// </summary>
        public static void ShowOnlineConnectionSettings(Window owner = null)
        {
            RequireInteractive("the QuickBooks Online connection settings");
            new QboConnectionWindow { Owner = owner }.ShowDialog();
        }

        private static void RequireInteractive(string what)
        {
            // The license is checked before interactivity, so an unlicensed background caller sees
            // the license error.
            WorkflowRuntime.RequireLicense();
            if (!WorkflowRuntime.IsInteractive)
                throw new InvalidOperationException("Cannot show " + what + ": " + AppBranding.Name + " was initialized for background use.");
        }
    }

}
