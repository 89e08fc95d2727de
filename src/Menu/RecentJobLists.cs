/*
 * Keeps a most-recent-first list of job-list paths in one registry string joined with '|'. Paths
 * parses that string, trimming each part and dropping blanks and case-insensitive duplicates, up
 * to Capacity entries. Remember moves a full path to the front and Forget removes one, and both
 * rewrite the whole value through Write. Registry failures are swallowed: a failed read gives an
 * empty list and a failed write is lost.
 */
using System;
using System.Collections.Generic;
using Simple.FileFunctions;

namespace Simple.Workflow.Menu
{
    /// <summary>
    /// The most recently used job lists, most recent first, for File > Open Recent.
    ///
    /// Kept in the user's registry rather than in the list files themselves.
    /// </summary>
    public static class RecentJobLists
    {
        public const int Capacity = 8;

        private const string Section = "Workflow";
        private const string Setting = "RecentJobLists";
        private const char Separator = '|';

        /// <summary>
        /// Most recent first. Missing files are listed as they are.
        /// </summary>
        public static IList<string> Paths
        {
            get
            {
                var paths = new List<string>();

                string raw;
                try { raw = Reg32.GetVBSetting(Setting, Section, string.Empty); }
                catch (Exception) { return paths; }

                if (string.IsNullOrWhiteSpace(raw)) return paths;

                foreach (string part in raw.Split(Separator))
                {
                    string path = part.Trim();
                    // Duplicates compare case-insensitively, so of "C:\A.xml" and "c:\a.xml" only
                    // the first is kept.
                    if (path.Length == 0 || Contains(paths, path)) continue;

                    paths.Add(path);
                    if (paths.Count == Capacity) break;
                }
                return paths;
            }
        }

        public static void Remember(string listPath)
        {
            if (string.IsNullOrWhiteSpace(listPath)) return;

            string updated;
            // A full path lets relative and absolute forms of one file match; a path that cannot
            // be expanded leaves the list unchanged.
            try { updated = System.IO.Path.GetFullPath(listPath.Trim()); }
            catch (Exception) { return; }

            var paths = new List<string> { updated };
            foreach (string existing in Paths)
            {
                // Example: with [B, A] stored, Remember(A) writes [A, B].
                if (!string.Equals(existing, updated, StringComparison.OrdinalIgnoreCase))
                    paths.Add(existing);
            }

            Write(paths);
        }

        public static void Forget(string listPath)
        {
            if (string.IsNullOrWhiteSpace(listPath)) return;

            var paths = new List<string>();
            foreach (string existing in Paths)
            {
                // The argument is only trimmed, not expanded to a full path, so it must match the
                // stored full form to be removed.
                if (!string.Equals(existing, listPath.Trim(), StringComparison.OrdinalIgnoreCase))
                    paths.Add(existing);
            }
            Write(paths);
        }

        private static bool Contains(List<string> paths, string path)
        {
            return paths.Exists(delegate(string p)
            {
                return string.Equals(p, path, StringComparison.OrdinalIgnoreCase);
            });
        }

        private static void Write(List<string> paths)
        {
            // Only the first eight are kept, so remembering a ninth path drops the oldest.
            if (paths.Count > Capacity) paths.RemoveRange(Capacity, paths.Count - Capacity);
            try { Reg32.SetVBSetting(Setting, Section, string.Join(Separator.ToString(), paths)); }
            catch (Exception) { }
        }
    }
}
