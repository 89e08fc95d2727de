using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Simple.FileFunctions
{
    /// <summary>
    /// The products' standard folders and the <c>%TOKEN%</c> keywords that stand for them in
    /// stored paths, so a job moved to another machine finds that machine's folders.
    /// </summary>
    public static class Folders
    {
        /// <summary>The folders an installer can configure.</summary>
        public enum DefaultFolders
        {
            InstallPath,
            DefaultPackageFolder,
            DefaultInput,
            DefaultOutput,
            DefaultLog,
            DefaultBackup,
            DefaultTemp,
            DefaultConfig
        }

        private const string ConfigFileFolderToken = "%CONFIGFILEFOLDER%";

        /// <summary>The folder of the running program.</summary>
        public static string App()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            string location = entry?.Location;
            return string.IsNullOrEmpty(location) ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(location);
        }

        /// <summary>
        /// A configured folder, as the installer recorded it, or its standard place under the
        /// user's documents. The package folder has no standard place and is empty when unset.
        /// </summary>
        public static string GetDefaultFolder(DefaultFolders folder)
        {
            string standard;
            switch (folder)
            {
                case DefaultFolders.InstallPath: standard = App(); break;
                case DefaultFolders.DefaultPackageFolder: standard = string.Empty; break;
                default:
                    // DefaultInput keeps its files in "Input", and so on.
                    standard = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "JalnoNix",
                        folder.ToString().Substring("Default".Length));
                    break;
            }
            return Reg32.GetLMSetting("JalnoNix", "Folders", folder.ToString(), standard);
        }

        /// <summary>
        /// Replaces every folder keyword in <paramref name="text"/> with the folder it stands
        /// for; <c>%CONFIGFILEFOLDER%</c> is the folder of <paramref name="configPath"/>.
        /// A keyword whose folder is unknown is left as it is.
        /// </summary>
        public static string ReplaceDefaultSpecialFolders(string text, string configPath)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('%') < 0) return text ?? string.Empty;

            foreach (KeyValuePair<string, string> keyword in Keywords(configPath))
            {
                if (string.IsNullOrEmpty(keyword.Value)) continue;
                text = ReplaceIgnoringCase(text, keyword.Key, keyword.Value.TrimEnd(Path.DirectorySeparatorChar));
            }
            return text;
        }

        /// <summary>
        /// The inverse of <see cref="ReplaceDefaultSpecialFolders"/>: a path inside one of the
        /// folders starts with its keyword instead, the innermost folder winning.
        /// </summary>
        public static string InsertKeywordsForDefaultFolders(string path, string jobFilePath)
        {
            if (string.IsNullOrEmpty(path)) return path ?? string.Empty;

            KeyValuePair<string, string> best = default(KeyValuePair<string, string>);
            foreach (KeyValuePair<string, string> keyword in Keywords(jobFilePath))
            {
                string folder = (keyword.Value ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar);
                // An unknown folder, or the root, stands for no folder of its own.
                if (folder.Length == 0) continue;
                bool inside = path.Equals(folder, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                if (inside && (best.Value == null || folder.Length > best.Value.Length))
                    best = new KeyValuePair<string, string>(keyword.Key, folder);
            }
            return best.Value == null ? path : best.Key + path.Substring(best.Value.Length);
        }

        /// <summary>Each keyword with the folder it stands for, or an empty folder when unknown.</summary>
        private static IEnumerable<KeyValuePair<string, string>> Keywords(string configPath)
        {
            string configFolder = string.IsNullOrEmpty(configPath) ? string.Empty : Path.GetDirectoryName(Path.GetFullPath(configPath));
            yield return new KeyValuePair<string, string>(ConfigFileFolderToken, configFolder);
            yield return Configured("%DEFAULTINPUT%", DefaultFolders.DefaultInput);
            yield return Configured("%DEFAULTOUTPUT%", DefaultFolders.DefaultOutput);
            yield return Configured("%DEFAULTLOG%", DefaultFolders.DefaultLog);
            yield return Configured("%DEFAULTBACKUP%", DefaultFolders.DefaultBackup);
            yield return Configured("%DEFAULTTEMP%", DefaultFolders.DefaultTemp);
            yield return Configured("%DEFAULTCONFIG%", DefaultFolders.DefaultConfig);
            yield return Configured("%INSTALLDIR%", DefaultFolders.InstallPath);
            yield return Special("%MYDOCUMENTS%", Environment.SpecialFolder.Personal);
            yield return Special("%MYPICTURES%", Environment.SpecialFolder.MyPictures);
            yield return Special("%MYDESKTOP%", Environment.SpecialFolder.DesktopDirectory);
            yield return Special("%COMMONDOCUMENTS%", Environment.SpecialFolder.CommonDocuments);
            yield return Special("%APPDATA%", Environment.SpecialFolder.ApplicationData);
            yield return Special("%COMMONAPPDATA%", Environment.SpecialFolder.CommonApplicationData);
        }

        private static KeyValuePair<string, string> Configured(string keyword, DefaultFolders folder) =>
            new KeyValuePair<string, string>(keyword, GetDefaultFolder(folder));

        private static KeyValuePair<string, string> Special(string keyword, Environment.SpecialFolder folder) =>
            new KeyValuePair<string, string>(keyword, Environment.GetFolderPath(folder));

        private static string ReplaceIgnoringCase(string text, string keyword, string value)
        {
            int at = text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                text = text.Substring(0, at) + value + text.Substring(at + keyword.Length);
                at = text.IndexOf(keyword, at + value.Length, StringComparison.OrdinalIgnoreCase);
            }
            return text;
        }
    }
}
