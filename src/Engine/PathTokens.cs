using System;
using Simple.FileFunctions;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// Resolves the special tokens a workflow step path may contain into an absolute path.
    /// </summary>
    public static class PathTokens
    {
        /// <summary>
        /// Resolves a step path: default folder tokens are resolved against the job currently
        /// being run, then the run's substitution tokens are applied.
        /// </summary>
        public static string Resolve(string text, RunContext context)
        {
            // Folder tokens are resolved before substitution tokens, so a token value containing
            // folder keywords is not expanded.
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;

            string resolved = ResolveFolders(text, context.JobFilePath);
            return TokenSubstitution.Apply(resolved, context.QbContextTokens);
        }

        /// <summary>
        /// Resolves folder tokens with no job context.
        /// </summary>
        public static string ResolveInstallPath(string text) => ResolveFolders(text, string.Empty);

        /// <summary>
        /// Resolves folder tokens for an arbitrary job file rather than the one currently running.
        /// </summary>
        public static string ResolveJobPath(string text, string jobFilePath)
            => ResolveFolders(text, jobFilePath ?? string.Empty);

        /// <summary>
        /// A path as a .siw job stores it: default folders are replaced by their keywords.
        /// Returns the path unchanged when that fails.
        /// </summary>
        public static string StoreJobPath(string path, string jobFilePath)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Any failure falls back to the original path so saving a job never fails on this
            // step.
            try { return Folders.InsertKeywordsForDefaultFolders(path, jobFilePath ?? string.Empty); }
            catch (Exception) { return path; }
        }

        private static string ResolveFolders(string text, string configPath)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;

            // An empty configPath resolves folders with no job context.
            string withDefaults = Folders.ReplaceDefaultSpecialFolders(text, configPath);

            // Legacy token: %JalnoNixInstallPath% resolves to the install folder.
            if (withDefaults.Contains("%JalnoNixInstallPath%"))
            {
                string install = Folders.GetDefaultFolder(Folders.DefaultFolders.InstallPath);
                withDefaults = withDefaults.Replace("%JalnoNixInstallPath%", install);
            }

            return withDefaults;
        }
    }
}
