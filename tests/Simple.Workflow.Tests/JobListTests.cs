/*
 * Checks how job lists choose where they save, how they export copies, and how they resolve and
 * look up their entries. The constructor points the machine's default package folder into a
 * sandbox that belongs to this test instance, so the default list path and the samples folder both
 * fall under that sandbox; Dispose clears the setting before it deletes the sandbox. Each test
 * builds a list in memory, saves or exports it, and reloads it from disk to compare paths,
 * locations and names.
 */
using System;
using System.IO;
using System.Linq;
using Simple.Workflow.Job;
using Simple.Workflow.Menu;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>Job lists: where they load from and save to, their exported copies and their entries' paths and names.</summary>
    public class JobListTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a sandbox of its own.
        /// </summary>
        private readonly Sandbox _box = new Sandbox();

        public JobListTests()
        {
            // The Workflow Jobs folder, and with it the default list, lies in the sandbox.
            Sandbox.SetMachineSetting("Folders", "DefaultPackageFolder", _box.PathOf("jobs"));
        }

        public void Dispose()
        {
            // Setting the value to null removes the setting, so the sandbox folder does not carry
            // over into other test classes.
            Sandbox.SetMachineSetting("Folders", "DefaultPackageFolder", null);
            _box.Dispose();
        }

        [Fact]
        public void AListReadFromTheSamplesSavesToTheDefaultPath()
        {
            // The samples folder has to exist before a list can be saved to the samples list path.
            Directory.CreateDirectory(WorkflowJobs.SamplesFolder);
            var samples = new WorkflowJobList();
            samples.Procedures.Add(new WorkflowJobEntry { Name = "Sample", FileName = "sample.siw" });
            // Even though the save names the samples list path, the next assertion expects
            // SourcePath to be the default list path.
            samples.Save(WorkflowJobs.SamplesListPath);
            Assert.Equal(WorkflowJobList.DefaultPath, samples.SourcePath);

            // Puts a list file at the samples path so that Load reads from the samples location.
            File.Copy(WorkflowJobList.DefaultPath, WorkflowJobs.SamplesListPath);
            WorkflowJobList loaded = WorkflowJobList.Load(WorkflowJobs.SamplesListPath);
            // The step's program path uses the %CONFIGFILEFOLDER% token, which depends on the
            // folder the list was read from.
            var mine = new WorkflowProcedure { ProcedureName = "Mine", Steps = { new WorkflowStep { StepName = "Run", StepType = StepKind.RunProgram, TypeData = new RunProgramSettings { ExePath = "%CONFIGFILEFOLDER%/run.sh" } } } };
            loaded.Procedures.Add(new WorkflowJobEntry { Name = "Mine", Job = mine });
            // Save with no argument writes to SourcePath, which the next assertion expects to be
            // sqbprocs.xml in the sandbox jobs folder.
            loaded.Save();

            Assert.Equal(Path.Combine(_box.PathOf("jobs"), "sqbprocs.xml"), loaded.SourcePath);
            // The samples file on disk is unchanged and still holds only the one sample entry.
            Assert.Single(WorkflowJobList.Load(WorkflowJobs.SamplesListPath).Procedures);
            WorkflowJobList reloaded = WorkflowJobList.Load(WorkflowJobList.DefaultPath);
            // The sample's relative path is rewritten for the folder the list moved to.
            Assert.Equal(new[] { Path.Combine("Samples", "sample.siw"), "Stored in this job list" }, reloaded.Procedures.Select(p => p.Location));
            // ResolveEntryPath joins the rewritten relative location to the folder of the reloaded
            // list, giving the original file in the samples folder.
            Assert.Equal(Path.Combine(WorkflowJobs.SamplesFolder, "sample.siw"), reloaded.ResolveEntryPath(reloaded.Procedures[0]));
            // Save rewrote the token in the same step object that was added, replacing it with the
            // samples folder the list came from.
            Assert.Equal(WorkflowJobs.SamplesFolder + "/run.sh", mine.Steps[0].TypeDataAs<RunProgramSettings>().ExePath);
            // FindByName ignores case, so "MINE" finds the entry named "Mine".
            Assert.Equal("Mine", reloaded.LoadProcedure(reloaded.FindByName("MINE")).ProcedureName);
        }

        [Fact]
        public void ExportReanchorsPathsThatDependOnTheListFolderAndClonesEmbeddedJobs()
        {
            // Saving the list under this folder gives the relative and token entry paths their
            // meaning.
            string from = _box.PathOf("from");
            var job = new WorkflowProcedure { Steps = { new WorkflowStep { StepName = "Run", StepType = StepKind.RunProgram, TypeData = new RunProgramSettings { ExePath = "%CONFIGFILEFOLDER%/run.sh" } } } };
            var list = new WorkflowJobList();
            // There is one entry of each kind: a relative path, a token path, a rooted path and an
            // embedded job.
            list.Procedures.Add(new WorkflowJobEntry { Name = "Relative", FileName = Path.Combine("sub", "a.siw") });
            list.Procedures.Add(new WorkflowJobEntry { Name = "Token", FileName = "%CONFIGFILEFOLDER%/b.siw" });
            list.Procedures.Add(new WorkflowJobEntry { Name = "Rooted", FileName = "/elsewhere/c.siw" });
            list.Procedures.Add(new WorkflowJobEntry { Name = "Embedded", Job = job });
            list.Save(Path.Combine(from, "list.xml"));

            string exported = _box.PathOf("to/list.xml");
            // The export goes to a different folder, so the paths that depend on the list's folder
            // must be re-anchored.
            list.Export(exported);
            WorkflowJobList copy = WorkflowJobList.Load(exported);

            // The relative and token entries still resolve to files under "from", and the rooted
            // path comes back as it was.
            Assert.Equal(new[] { Path.Combine(from, "sub", "a.siw"), Path.Combine(from, "b.siw"), "/elsewhere/c.siw" }, copy.Procedures.Take(3).Select(copy.ResolveEntryPath));
            Assert.Equal(from + "/run.sh", copy.Procedures[3].Job.Steps[0].TypeDataAs<RunProgramSettings>().ExePath);
            // The caller's job object keeps its token, so the export changed only a clone of the
            // embedded job.
            Assert.Equal("%CONFIGFILEFOLDER%/run.sh", job.Steps[0].TypeDataAs<RunProgramSettings>().ExePath);
            // Export leaves the list's own SourcePath where Save put it.
            Assert.Equal(Path.Combine(from, "list.xml"), list.SourcePath);
        }

        [Fact]
        public void PathsResolveAgainstTheListAndAreStoredRelativeBeneathIt()
        {
            var list = WorkflowJobList.Load(_box.PathOf("lists/list.xml"));

            // A relative path is joined to the folder that holds the list file.
            Assert.Equal(_box.PathOf("lists/sub/a.siw"), WorkflowJobList.ResolvePath("sub/a.siw", list.SourcePath));
            Assert.Equal("/abs/a.siw", WorkflowJobList.ResolvePath("/abs/a.siw", list.SourcePath));
            // With no list path, a relative path resolves against the Workflow Jobs folder.
            Assert.Equal(Path.Combine(WorkflowJobs.Folder, "a.siw"), WorkflowJobList.ResolvePath("a.siw", null));
            // A path beneath the list's folder is stored relative to that folder.
            Assert.Equal(Path.Combine("sub", "a.siw"), list.StorablePath(_box.PathOf("lists/sub/a.siw")));
            // "lists2" starts with the same letters as "lists" but is not beneath it, so the path
            // stays absolute.
            Assert.Equal(_box.PathOf("lists2/a.siw"), list.StorablePath(_box.PathOf("lists2/a.siw")));
        }

        [Fact]
        public void MenuTagsAreTheFirstFiftyCharactersAndTheFirstEntryWins()
        {
            // The two long names share exactly these 50 characters and differ only after them.
            string shared = new string('j', 50);
            var list = new WorkflowJobList();
            list.Procedures.Add(new WorkflowJobEntry { Name = shared + " first" });
            list.Procedures.Add(new WorkflowJobEntry { Name = shared + " second" });
            list.Procedures.Add(new WorkflowJobEntry { Name = "Short" });

            // MenuTag keeps only the first 50 characters, so both long names get the same tag.
            Assert.Equal(shared, WorkflowJobList.MenuTag(shared + " second"));
            // When two entries share a tag, FindByEventTag returns the first one in list order.
            Assert.Same(list.Procedures[0], list.FindByEventTag(shared));
            Assert.Same(list.Procedures[2], list.FindByEventTag("Short"));
            // Tag lookup is case-sensitive, unlike FindByName on the next line.
            Assert.Null(list.FindByEventTag("short"));
            Assert.Same(list.Procedures[2], list.FindByName("SHORT"));
            // An empty name matches no entry.
            Assert.Null(list.FindByName(""));
        }
    }
}
