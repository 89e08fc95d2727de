/*
 * Exercises preferences kept in the registry: the current folder, the recent job lists, the
 * startup flag and the run log level, along with registering the workflow file type and the SDK
 * presence check. The tests write real values under the current user and machine settings. Dispose
 * therefore deletes the user sections, clears the upgrade marker, and unregisters the file
 * association and the SDK registration after every test, so the next test starts from the
 * defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using QuickBooksDesktop;
using Simple.FileFunctions;
using Simple.Workflow.Engine;
using Simple.Workflow.Engine.Qbxml;
using Simple.Workflow.Job;
using Simple.Workflow.Menu;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>The remembered preferences, the file association and the SDK check, each kept in the registry.</summary>
    public class PreferenceTests : IDisposable
    {
        /// <summary>
        /// The current-user key that holds the remembered settings; Dispose removes its "Workflow"
        /// and "Flags" sections.
        /// </summary>
        private const string UserSettings = @"Software\VB and VBA Program Settings\Simple Software\";
        private readonly Sandbox _box = new Sandbox();

        public void Dispose()
        {
            // Passing false means a section that was never written does not throw.
            foreach (string section in new[] { "Workflow", "Flags" }) Registry.CurrentUser.DeleteSubKeyTree(UserSettings + section, false);
            Sandbox.SetMachineSetting("Misc", "UpgradedFromPreviousVersion", null);
            WorkflowFileAssociation.Unregister();
            QuickBooksInstall.Unregister();
            _box.Dispose();
        }

        [Fact]
        public void CurrentFolderIsTheLastExistingFolderChosen()
        {
            // Remembers a file that exists, then a file in a folder that does not exist; Current
            // stays on the sandbox folder.
            CurrentFolder.Remember(_box.Write("chosen.siw", ""));
            CurrentFolder.Remember(_box.PathOf("gone/file.siw"));
            Assert.Equal(_box.Folder, CurrentFolder.Current);

            // After Clear, Current falls back to the Workflow Jobs folder.
            CurrentFolder.Clear();
            Assert.Equal(WorkflowJobs.Folder, CurrentFolder.Current);
        }

        [Fact]
        public void RecentListsAreMostRecentFirstAtMostEightWithoutDuplicates()
        {
            // Of the ten lists, only the newest eight (list3 to list10) stay, with the most recent
            // first.
            for (int i = 1; i <= 10; i++) RecentJobLists.Remember(_box.PathOf("list" + i + ".xml"));
            // A second path that differs only in case counts as a duplicate, so it moves to the
            // front with the new spelling instead of adding a ninth entry.
            RecentJobLists.Remember(_box.PathOf("LIST5.xml"));
            // Forgetting list10 leaves seven paths: LIST5, 9, 8, 7, 6, 4, 3.
            RecentJobLists.Forget(_box.PathOf("list10.xml"));

            Assert.Equal(new[] { 5, 9, 8, 7, 6, 4, 3 }.Select(i => _box.PathOf((i == 5 ? "LIST" : "list") + i + ".xml")), RecentJobLists.Paths);
        }

        [Fact]
        public void StartupDefaultsFromTheUpgradeMarkerAndIsReadBackAfterSet()
        {
            // With no stored choice, startup is enabled unless the upgrade marker is set.
            Assert.True(StartupPreference.IsEnabled);
            Sandbox.SetMachineSetting("Misc", "UpgradedFromPreviousVersion", "1");
            Assert.False(StartupPreference.IsEnabled);

            // SetEnabled reports success, and the stored value then takes precedence over the
            // default from the marker.
            Assert.True(StartupPreference.SetEnabled(true));
            Assert.True(StartupPreference.IsEnabled);
        }

        [Fact]
        public void LogLevelIsReadBackAndAnUnknownValueGivesTheDefault()
        {
            LogLevelPreference.Remember(DiagLevel.Info);
            Assert.Equal(DiagLevel.Info, LogLevelPreference.Level);

            // Writes a number that is not a known level straight into the setting, to check that
            // Level falls back to Default.
            Reg32.SetVBSetting("RunLogLevel", "Workflow", "99");
            Assert.Equal(LogLevelPreference.Default, LogLevelPreference.Level);
        }

        [Fact]
        public void TheFileAssociationIsRegisteredAndRemoved()
        {
            // The host program runs in its own AppDomain with the same setup, and registering the
            // association is a side effect of that run; the finally block unloads the domain even
            // if the assertion fails.
            AppDomain host = AppDomain.CreateDomain("host", null, AppDomain.CurrentDomain.SetupInformation);
            try { Assert.Equal(0, host.ExecuteAssembly(typeof(HostProgram).Assembly.Location)); }
            finally { AppDomain.Unload(host); }
            Assert.True(WorkflowFileAssociation.IsRegistered());
            // The open command ends with the same /c: and /edit form that the Workflow product
            // uses for its edit arguments.
            using (RegistryKey open = Registry.ClassesRoot.OpenSubKey(@"Simple.Workflow\shell\open\command"))
                Assert.EndsWith(" /c:\"%1\" /edit", (string)open.GetValue(string.Empty));

            // Unregister returns an empty string when it has nothing to report.
            Assert.Equal(string.Empty, WorkflowFileAssociation.Unregister());
            Assert.False(WorkflowFileAssociation.IsRegistered());
        }

        [Fact]
        public void TheSdkCheckTellsWhatIsMissing()
        {
            Assert.Contains("does not appear to be installed", QbSdkCheck.Describe());
            // Registers an install against a sandbox company file so that Describe reports the SDK
            // as present.
            QuickBooksInstall.Register(_box.PathOf("company.xml"), "Books");
            Assert.Equal("The QuickBooks Desktop SDK is installed.", QbSdkCheck.Describe());
            // Deleting the session manager's class registration makes Describe name that missing
            // component.
            Registry.ClassesRoot.DeleteSubKeyTree("QBFC16.QBSessionManager");
            Assert.Contains("SDK component (QBFC) is not registered", QbSdkCheck.Describe());

            // IsMissingSdk also checks the inner exception, so a COM error with this code still
            // counts when it is wrapped.
            Assert.True(QbSdkCheck.IsMissingSdk(new Exception("outer", new COMException("x", unchecked((int)0x80040154)))));
            Assert.True(QbSdkCheck.IsMissingSdk(new InvalidCastException()));
            // A COM error with a different code does not count as a missing SDK.
            Assert.False(QbSdkCheck.IsMissingSdk(new COMException("busy", unchecked((int)0x80040408))));
        }
    }
}
