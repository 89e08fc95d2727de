using System;
using Simple.FileFunctions;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// Reads and writes the preference for whether the workflow manager window should open.
    /// An unreadable or unwritable setting behaves as disabled.
    /// </summary>
    public static class StartupPreference
    {
        private const string Section = "Flags";
        private const string SettingName = "OpenWorkflowManager";
        private const string On = "1";
        private const string Off = "0";

        /// <summary>
        /// The setting an installer records when it upgraded an earlier version.
        /// </summary>
        private const string UpgradeMarker = "UpgradedFromPreviousVersion";

        /// <summary>
        /// What the preference means when nothing has been recorded for it yet: on, unless the
        /// upgrade marker is set.
        /// </summary>
        public static bool DefaultEnabled
        {
            get
            {
                // A read failure assumes a fresh install, enabling the window.
                try { return Reg32.GetLMSetting("JalnoNix", "Misc", UpgradeMarker, "0") != On; }
                catch (Exception) { return true; }
            }
        }

        /// <summary>
        /// True when the workflow manager window should open. Falls back to
        /// <see cref="DefaultEnabled"/> when nothing is recorded.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                // Any stored value other than "1" reads as disabled.
                try { return Reg32.GetVBSetting(SettingName, Section, DefaultEnabled ? On : Off) == On; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Records the preference and reports whether it was actually persisted, confirmed by
        /// reading it back.
        /// </summary>
        public static bool SetEnabled(bool enabled)
        {
            try
            {
                if (!Reg32.SetVBSetting(SettingName, Section, enabled ? On : Off))
                    return false;

                // The read-back detects writes that report success but were not stored.
                return IsEnabled == enabled;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
