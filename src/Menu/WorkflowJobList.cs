using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Simple.Workflow.Engine;
using Simple.Workflow.Job;

namespace Simple.Workflow.Menu
{
    /// <summary>
    /// One entry of a job list.
    ///
    /// A workflow entry carries a FileName; the job itself lives elsewhere and is
    /// loaded on demand.
    ///
    /// An embedded entry instead holds its job inside the list (its Job element).
    /// </summary>
    [XmlType("SimpleQBProcedure")]
    public class WorkflowJobEntry
    {
        /// <summary>The menu caption.</summary>
        [XmlElement("Name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Path to the job file, relative to the job list when it lies beneath the
        /// list's folder.
        ///
        /// May contain the %CONFIGFILEFOLDER% token, resolved against the job list's
        /// folder at load time.
        /// </summary>
        [XmlElement("FileName")]
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// The job itself, embedded. Present only on embedded entries.
        /// </summary>
        [XmlElement("Job")]
        public WorkflowProcedure Job { get; set; }

        /// <summary>True when the job is embedded rather than named by file.</summary>
        [XmlIgnore]
        public bool IsEmbedded { get { return Job != null; } }

        /// <summary>
        /// Not written to the list file; it is lost on save and load.
        /// </summary>
        [XmlIgnore]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Where this entry's job is stored. A file name for a workflow entry; "Stored
        /// in this job list" for an embedded entry.
        /// </summary>
        [XmlIgnore]
        public string Location
        {
            get { return IsEmbedded ? "Stored in this job list" : FileName; }
        }

        /// <summary>
        /// Suppresses the FileName element on embedded entries and when it is empty.
        /// </summary>
        public bool ShouldSerializeFileName()
        {
            // An embedded entry never writes FileName, so on reload it is recognised by its Job
            // element alone.
            return Job == null && !string.IsNullOrEmpty(FileName);
        }
    }

    /// <summary>
    /// The job list: a <c>&lt;SimpleQBProcedures&gt;</c> root of
    /// <c>&lt;SimpleQBProcedure&gt;</c> entries. Every relative path inside it
    /// resolves against the file's folder.
    /// </summary>
    [XmlRoot("SimpleQBProcedures")]
    public class WorkflowJobList
    {
        private const string FileName  = "sqbprocs.xml";
        private const string CurrentPathSection = "Workflow";
        private const string CurrentPathSetting = "JobListPath";
        private const string ConfigFolderToken = "%CONFIGFILEFOLDER%";

        /// <summary>
        /// The path written to and read from by default.
        /// </summary>
        public static string DefaultPath
        {
            get { return Path.Combine(WorkflowJobs.Folder, FileName); }
        }

        /// <summary>
        /// The job list this install was last pointed at, as saved in the registry.
        /// Empty when none has been recorded.
        /// </summary>
        public static string CurrentPath
        {
            get
            {
                try
                {
                    // Not checked for existence here; ResolvedPath skips a recorded list that no
                    // longer exists.
                    return Simple.FileFunctions.Reg32.GetVBSetting(CurrentPathSetting, CurrentPathSection, string.Empty) ?? string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
            set
            {
                try { Simple.FileFunctions.Reg32.SetVBSetting(CurrentPathSetting, CurrentPathSection, value ?? string.Empty); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The job list in the user's roaming application data folder.
        /// </summary>
        public static string UserPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Simple Software\SimpleWorkflow", FileName);
            }
        }

        /// <summary>
        /// The job list beside the running executable.
        /// </summary>
        public static string ProgramPath
        {
            get
            {
                return Path.Combine(
                    Path.GetDirectoryName(typeof(WorkflowJobList).Assembly.Location) ?? string.Empty,
                    FileName);
            }
        }

        /// <summary>
        /// The job list the tools work from: the one last chosen
        /// (<see cref="CurrentPath"/>), then the default, then the user, program and
        /// samples locations. The default path when none exists.
        /// </summary>
        public static string ResolvedPath
        {
            // Each probe is guarded separately, so one unreadable location does not stop the later
            // ones being tried.
            get
            {
                try
                {
                    string current = CurrentPath;
                    if (!string.IsNullOrEmpty(current) && File.Exists(current)) return current;
                }
                catch (Exception) { }
                try { if (File.Exists(DefaultPath)) return DefaultPath; } catch (Exception) { }
                try { if (File.Exists(UserPath)) return UserPath; } catch (Exception) { }
                try { if (File.Exists(ProgramPath)) return ProgramPath; } catch (Exception) { }
                try { if (File.Exists(WorkflowJobs.SamplesListPath)) return WorkflowJobs.SamplesListPath; } catch (Exception) { }

                // May not exist yet; Load then gives an empty list whose Save writes to this path.
                return DefaultPath;
            }
        }

        /// <summary>
        /// Entries are written directly under the root with no wrapper element, matching the
        /// documented layout.
        /// </summary>
        [XmlElement("SimpleQBProcedure")]
        public List<WorkflowJobEntry> Procedures { get; set; } = new List<WorkflowJobEntry>();

        /// <summary>The list file this was loaded from, for resolving relative paths.</summary>
        [XmlIgnore]
        public string SourcePath { get; private set; } = string.Empty;

        public static WorkflowJobList Load(string path = null)
        {
            path = path ?? ResolvedPath;

            // A missing file yields an empty list that still remembers its path, so Save writes
            // where Load looked.
            if (!File.Exists(path)) return new WorkflowJobList { SourcePath = path };

            var serializer = new XmlSerializer(typeof(WorkflowJobList));
            using (XmlReader reader = XmlReader.Create(path))
            {
                var list = (WorkflowJobList)serializer.Deserialize(reader);
                list.SourcePath = path;
                foreach (var entry in list.Procedures)
                {
                    if (entry.Job == null) continue;
                    // Embedded steps are restored after deserialising; Write calls PrepareForSave
                    // before writing, and these two calls are a pair.
                    foreach (var step in entry.Job.Steps) step.ResolveTypeData();
                }
                return list;
            }
        }

        public void Save(string path = null)
        {
            // An explicit path wins; otherwise the file it came from, or the default for a new
            // list.
            path = path ?? (string.IsNullOrEmpty(SourcePath) ? DefaultPath : SourcePath);

            // A list read from the user, program or samples location is saved to the
            // default path instead.
            if (string.Equals(path, UserPath, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, ProgramPath, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, WorkflowJobs.SamplesListPath, StringComparison.OrdinalIgnoreCase))
            {
                path = DefaultPath;
            }

            // Saved to another folder, the entries that depend on the list's folder are rewritten
            // as Export does, so they still name the same jobs.
            string fromFolder = FolderOf(SourcePath);
            if (!string.IsNullOrEmpty(fromFolder) && !string.Equals(fromFolder, FolderOf(path), StringComparison.OrdinalIgnoreCase))
            {
                var moved = new WorkflowJobList { SourcePath = path };
                foreach (var entry in Procedures)
                {
                    if (entry.IsEmbedded)
                    {
                        // The rebased step data goes into the job's own steps, so a run or an
                        // editor holding the job goes on saving into this list.
                        WorkflowProcedure rebased = RebaseEmbeddedJob(entry.Job, fromFolder);
                        for (int i = 0; i < rebased.Steps.Count; i++)
                        {
                            entry.Job.Steps[i].TypeDataXml = rebased.Steps[i].TypeDataXml;
                            entry.Job.Steps[i].TypeData = rebased.Steps[i].TypeData;
                        }
                    }
                    else if (DependsOnListFolder(entry.FileName))
                    {
                        entry.FileName = moved.StorablePath(ResolveEntryPath(entry));
                    }
                }
            }

            // Later Saves and relative-path resolution follow the new location.
            SourcePath = path;
            Write(path);
        }

        /// <summary>
        /// Saves a copy of the list to another location — an export or backup.
        /// </summary>
        /// <remarks>
        /// The list itself stays where it is. Paths that depend on the list's folder
        /// are rewritten so the copy resolves them to the same files.
        /// </remarks>
        public void Export(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("A file path is required.", "path");

            string fromFolder = FolderOf(SourcePath);
            string toFolder = FolderOf(path);
            // Paths are only rewritten when the list has a known folder and the copy goes to a
            // different one.
            bool reanchor = !string.IsNullOrEmpty(fromFolder)
                            && !string.Equals(fromFolder, toFolder, StringComparison.OrdinalIgnoreCase);

            // The copy's SourcePath is set first so StorablePath below works relative to the
            // export folder.
            var copy = new WorkflowJobList { SourcePath = path };
            foreach (var entry in Procedures)
            {
                var clone = new WorkflowJobEntry { Name = entry.Name };

                if (entry.IsEmbedded)
                {
                    // Even without rebasing the job is cloned, so the export never shares job
                    // objects with this list.
                    clone.Job = reanchor ? RebaseEmbeddedJob(entry.Job, fromFolder)
                                         : WorkflowProcedureFile.Clone(entry.Job);
                }
                else
                {
                    // A path resolved against the list's own folder is re-stored against
                    // the copy's folder, or the copy would resolve it differently.
                    clone.FileName = (reanchor && DependsOnListFolder(entry.FileName))
                        ? copy.StorablePath(ResolveEntryPath(entry))
                        : entry.FileName;
                }

                copy.Procedures.Add(clone);
            }
            copy.Write(path);
        }

        private static string FolderOf(string listPath)
        {
            if (string.IsNullOrWhiteSpace(listPath)) return string.Empty;
            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(listPath));
                // Trailing separators are removed so "C:\A\" and "C:\A" compare equal when
                // deciding whether to reanchor.
                return string.IsNullOrEmpty(folder) ? string.Empty : folder.TrimEnd(Path.DirectorySeparatorChar);
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>True when the stored form is resolved against the list's folder.</summary>
        private static bool DependsOnListFolder(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            // The token is checked before the '%' test, so a path that starts with it still counts
            // as depending on the list folder.
            if (fileName.Contains(ConfigFolderToken)) return true;
            // Other %-tokens are taken to expand independently of the list folder and are left
            // alone.
            if (fileName.TrimStart().StartsWith("%", StringComparison.Ordinal)) return false;

            try { return !Path.IsPathRooted(fileName); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Copies an embedded job, replacing its folder token with the folder it
        /// resolved against.
        /// </summary>
        private static WorkflowProcedure RebaseEmbeddedJob(WorkflowProcedure job, string fromFolder)
        {
            // Serialising needs the same save preparation that Write performs, or type-specific
            // step data would be lost from the copy.
            foreach (var step in job.Steps) step.PrepareForSave();

            var serializer = new XmlSerializer(typeof(WorkflowProcedure));
            string xml;
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, job);
                xml = writer.ToString();
            }

            // Escaped because the folder goes into XML text; a folder name containing & or < would
            // otherwise corrupt the document.
            xml = xml.Replace(ConfigFolderToken,
                              System.Security.SecurityElement.Escape(fromFolder));

            using (var reader = new StringReader(xml))
            {
                var copy = (WorkflowProcedure)serializer.Deserialize(reader);
                // The deserialised copy needs the same restoration Load performs.
                foreach (var step in copy.Steps) step.ResolveTypeData();
                return copy;
            }
        }

        private void Write(string path)
        {
            string folder = Path.GetDirectoryName(path);
            // Creates missing parent folders, so saving to a new default location works first
            // time.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            foreach (var entry in Procedures)
            {
                if (entry.Job == null) continue;
                foreach (var step in entry.Job.Steps) step.PrepareForSave();
            }

            var serializer = new XmlSerializer(typeof(WorkflowJobList));

            // No namespace declarations are written.
            var namespaces = new XmlSerializerNamespaces();
            // An empty prefix and namespace stop the serializer adding xsi and xsd declarations to
            // the root.
            namespaces.Add(string.Empty, string.Empty);

            var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t" };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                serializer.Serialize(writer, this, namespaces);
            }
        }

        #region References

        /// <summary>
        /// Resolves an entry's FileName against the list's location. Absolute paths
        /// are returned as they are.
        /// </summary>
        public string ResolveEntryPath(WorkflowJobEntry entry)
        {
            if (entry == null || entry.IsEmbedded) return string.Empty;
            // Relative names resolve against this list's file, so the same entry points elsewhere
            // once SourcePath changes.
            return ResolvePath(entry.FileName, SourcePath);
        }

        /// <summary>
        /// The job an entry names — embedded, or loaded from its file.
        /// </summary>
        public WorkflowProcedure LoadProcedure(WorkflowJobEntry entry)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            if (entry.IsEmbedded) return entry.Job;

            string path = ResolveEntryPath(entry);
            // Reached for a workflow entry with a blank FileName.
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("The list entry \"" + entry.Name + "\" names no job.");

            return WorkflowProcedureFile.Load(path);
        }

        /// <summary>
        /// The path to record as <c>%CONFIGFILEFOLDER%</c>'s source when running an
        /// entry: the job file itself, or the list when the job is embedded.
        /// </summary>
        public string ResolveEntryFolderSource(WorkflowJobEntry entry)
        {
            if (entry == null) return SourcePath;
            if (!entry.IsEmbedded) return ResolveEntryPath(entry);

            // An embedded job has no file of its own, so the list file stands in for it.
            return SourcePath;
        }

        /// <summary>
        /// Finds an entry by name, case-insensitively. The first match is taken.
        /// </summary>
        public WorkflowJobEntry FindByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            foreach (var entry in Procedures)
            {
                // Names are not kept unique; a later entry with the same name in any case is
                // unreachable here.
                if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// Resolves a FileName against a list path.
        /// </summary>
        /// <remarks>
        /// Expands tokens, then resolves a relative result against the job list's
        /// folder (or the Workflow Jobs folder when there is no list), then
        /// canonicalises.
        /// </remarks>
        public static string ResolvePath(string fileName, string listPath)
        {
            string resolved = PathTokens.ResolveJobPath(fileName, listPath);
            if (string.IsNullOrWhiteSpace(resolved)) return string.Empty;

            try
            {
                // A rooted result is returned without being canonicalised.
                if (Path.IsPathRooted(resolved)) return resolved;

                string listFolder = string.IsNullOrEmpty(listPath)
                    ? WorkflowJobs.Folder
                    : Path.GetDirectoryName(listPath);

                // On failure or with no folder the relative path is returned unresolved, so
                // callers may receive a path that is not rooted.
                if (string.IsNullOrEmpty(listFolder)) return resolved;
                return Path.GetFullPath(Path.Combine(listFolder, resolved));
            }
            catch (Exception)
            {
                return resolved;
            }
        }

        /// <summary>
        /// The form of a job's path to store in an entry: beneath the list's folder it
        /// is written relative to it, otherwise as given.
        /// </summary>
        public string StorablePath(string jobPath)
        {
            if (string.IsNullOrWhiteSpace(jobPath)) return jobPath;
            if (string.IsNullOrEmpty(SourcePath)) return jobPath;

            try
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(SourcePath));
                if (string.IsNullOrEmpty(folder)) return jobPath;

                string full = Path.GetFullPath(jobPath);
                // The trailing separator stops "C:\Jobs2\x" matching the folder "C:\Jobs".
                // Example: list C:\Jobs\sqbprocs.xml and job C:\Jobs\Sub\a.xml store "Sub\a.xml".
                string prefix = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return jobPath;

                return full.Substring(prefix.Length);
            }
            catch (Exception)
            {
                return jobPath;
            }
        }

        /// <summary>
        /// Finds the entry a menu command carries, by comparing each entry's menu tag
        /// case-sensitively.
        /// </summary>
        public WorkflowJobEntry FindByEventTag(string eventTag)
        {
            if (string.IsNullOrEmpty(eventTag)) return null;

            foreach (var entry in Procedures)
            {
                // Must use the same truncation as QbMenuSubscription.Add. Two names that share
                // their first 50 characters share a tag, and the first entry wins.
                if (string.Equals(MenuTag(entry.Name), eventTag, StringComparison.Ordinal))
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// The event tag a procedure caption is enrolled under: the name, cut to its
        /// first 50 characters.
        /// </summary>
        public static string MenuTag(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            // Example: a 60-character name is enrolled under its first 50 characters, and those 50
            // are also the menu text.
            return name.Length <= 50 ? name : name.Substring(0, 50);
        }

        #endregion
    }
}
