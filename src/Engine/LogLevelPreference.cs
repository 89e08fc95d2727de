using System;
using Simple.FileFunctions;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// The run log's verbosity preference, stored as the <c>RunLogLevel</c> setting in the
    /// <c>Workflow</c> section. An absent or unreadable value means <see cref="Default"/>.
    /// </summary>
    public static class LogLevelPreference
    {
        private const string Section = "Workflow";
        private const string SettingName = "RunLogLevel";

        /// <summary>The level used when nothing has been recorded.</summary>
        public const DiagLevel Default = DiagLevel.ReducedLogsAll;

        /// <summary>
        /// The level currently recorded. A missing, empty or unrecognised value yields
        /// <see cref="Default"/>.
        /// </summary>
        public static DiagLevel Level
        {
            get
            {
                try
                {
                    // The setting name is passed before the section, following the Reg32 call's
                    // order.
                    string stored = Reg32.GetVBSetting(SettingName, Section, string.Empty);
                    if (string.IsNullOrWhiteSpace(stored))
                        return Default;

                    DiagLevel level;
                    // IsDefined rejects numeric strings such as "99" that TryParse would accept.
                    if (Enum.TryParse(stored.Trim(), true, out level) && Enum.IsDefined(typeof(DiagLevel), level))
                        return level;

                    return Default;
                }
                catch (Exception)
                {
                    return Default;
                }
            }
        }

        /// <summary>
        /// Records <paramref name="level"/> for the next run. Failure is ignored.
        /// </summary>
        public static void Remember(DiagLevel level)
        {
            try { Reg32.SetVBSetting(SettingName, Section, level.ToString()); }
            catch (Exception) { }
        }
    }
}
