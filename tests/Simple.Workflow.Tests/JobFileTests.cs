/*
 * Builds a job with one step for each of the listed kinds, or writes legacy and odd files, then
 * saves, loads, clones and identifies them. Settings are compared by their XmlSerializer text, so
 * no settings type needs its own equality. The tests check that passwords are stored encoded but
 * load back as plain text, that older value spellings are read, and that file type is told by the
 * root element.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Simple.FileFunctions;
using Simple.Workflow.Job;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>Job files: every step kind's settings through save, load and clone, passwords and file types.</summary>
    public class JobFileTests : IDisposable
    {
        private readonly Sandbox _box = new Sandbox();

        public void Dispose() => _box.Dispose();

        /// <summary>
        /// Names each step after its kind, so every step name in a procedure is distinct here.
        /// </summary>
        private static WorkflowStep Step(StepKind kind, object settings) => new WorkflowStep { StepName = kind.ToString(), StepType = kind, TypeData = settings };

        private static WorkflowProcedure EveryKind()
        {
            // Sets several non-default values, including the indexer at 4, so that a value lost on
            // the round trip changes the serialized text.
            var jalnoNix = new RunJalnoNixSettings { ConfigPath = "%CONFIGFILEFOLDER%/a.sic", CmdLineArgs = "/h", WaitForFinish = false, RunMinimized = false, PrintCoversheets = true, LogLevel = DiagLevel.Info };
            jalnoNix[4] = "four";
            return new WorkflowProcedure
            {
                ProcedureName = "All",
                Description = "every kind",
                ErrOnNoTxn = true,
                LogCsv = true,
                Connection = QuickBooksConnection.Online,
                SourceFields = { "Name", "Amount" },
                Steps =
                {
                    Step(StepKind.RunJalnoNix, jalnoNix),
                    Step(StepKind.RunProgram, new RunProgramSettings { ExePath = "/bin/echo", CmdLineArgs = "%Name%", WaitOnReturn = true }),
                    Step(StepKind.DataFromIdx, new DataFromIdxSettings { IndexFolder = "in", UseFolder = false, IndexFile = "a.idx" }),
                    Step(StepKind.DataFromOdbc, new DataFromOdbcSettings { ConnectionString = "Driver=SQLite3;Database=a.db", UserId = "u", Password = "p", UseCustomSelect = true, SelectString = "SELECT 1" }),
                    Step(StepKind.DataFromQb, new DataFromQbSettings { QueryType = "Vendor" }),
                    Step(StepKind.AddRq, new AddRqSettings { DataSource = "Rows", AddType = "Bill", UseLineItemDb = true, ProcessType = RecordProcessType.TrackProgressByValue, CurrentProgress = "7",
                        Mappings = { new XPathFieldMapping { XPath = "VendorRef/value", Field = "%1%" } } }),
                    Step(StepKind.DataToOdbc, new DataToOdbcSettings { DestTable = "T", Password = "q", ProcessType = RecordProcessType.ChangeValue, ProgressFieldType = 11, CurrentProgressInt = 3 }),
                    Step(StepKind.MatchAndMerge, new MatchAndMergeSettings { MergeSource = "A", MatchField = "Id", StopMatchAtFirstTry = true, Mappings = { new FieldMergeMapping { Field = "F", MergeField = "M" } } }),
                    Step(StepKind.DataFromHost, new DataFromHostSettings { TableName = "LineItems", KeyColumn = "Key" }),
                    Step(StepKind.OpenFolderInView, new OpenFolderInViewSettings { FolderPath = "%MYDOCUMENTS%" })
                }
            };
        }

        /// <summary>
        /// Serializes one settings object to XML text, which is the form the comparisons below use.
        /// </summary>
        private static string Text(object settings)
        {
            var writer = new StringWriter();
            new XmlSerializer(settings.GetType()).Serialize(writer, settings);
            return writer.ToString();
        }

        [Fact]
        public void SaveLoadAndCloneKeepEveryStepKindsSettings()
        {
            WorkflowProcedure original = EveryKind();
            string path = _box.PathOf("all.siw");

            WorkflowProcedureFile.Save(original, path);
            WorkflowProcedure loaded = WorkflowProcedureFile.Load(path);
            // Clones the loaded copy rather than the original, so the clone starts from what the
            // file held.
            WorkflowProcedure clone = WorkflowProcedureFile.Clone(loaded);

            foreach (WorkflowProcedure copy in new[] { loaded, clone })
            {
                Assert.Equal(original.Steps.Select(s => Text(s.TypeData)), copy.Steps.Select(s => Text(s.TypeData)));
                Assert.Equal(new[] { "Name", "Amount" }, copy.SourceFields);
                // ShowLoggingWindow is never set in EveryKind, so it must stay false after the
                // round trip.
                Assert.True(copy.ErrOnNoTxn && copy.LogCsv && !copy.ShowLoggingWindow);
                Assert.Equal(QuickBooksConnection.Online, copy.Connection);
            }
            // The clone has its own settings objects and does not share them with the loaded copy.
            Assert.NotSame(loaded.Steps[0].TypeData, clone.Steps[0].TypeData);
            // The clone keeps the password in plain form, just as the load gave it.
            Assert.Equal("p", clone.Steps[3].TypeDataAs<DataFromOdbcSettings>().Password);

            // Each settings type's serializer is built once, so another round loads no assembly.
            int assemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
            // Runs a full round trip again.
            WorkflowProcedureFile.Save(WorkflowProcedureFile.Clone(WorkflowProcedureFile.Load(path)), path);
            Assert.Equal(assemblies, AppDomain.CurrentDomain.GetAssemblies().Length);
        }

        [Fact]
        public void LegacyValuesAreReadAndABarePasswordIsWrittenBackEncrypted()
        {
            // Writes values in older forms: -1 for true, 1 for a log level, empty for a flag,
            // "yes" for a flag, and a password stored without encoding.
            string path = _box.WriteJob("Legacy", null,
                ("Run", 2, "<ExePath>x</ExePath><WaitOnReturn>-1</WaitOnReturn>"),
                ("Capture", 1, "<ConfigPath>a.sic</ConfigPath><VerboseLogging>1</VerboseLogging><WaitForFinish></WaitForFinish>"),
                ("Source", 4, "<Password>plain words</Password><UseCustomSelectStr>yes</UseCustomSelectStr>"));

            WorkflowProcedure loaded = WorkflowProcedureFile.Load(path);
            // -1 is read as true, and VerboseLogging 1 becomes DiagLevel.Info.
            Assert.True(loaded.Steps[0].TypeDataAs<RunProgramSettings>().WaitOnReturn);
            Assert.Equal(DiagLevel.Info, loaded.Steps[1].TypeDataAs<RunJalnoNixSettings>().LogLevel);
            // An empty WaitForFinish is read as true.
            Assert.True(loaded.Steps[1].TypeDataAs<RunJalnoNixSettings>().WaitForFinish);
            // "yes" is not a value this flag accepts as true, so UseCustomSelect is false.
            Assert.False(loaded.Steps[2].TypeDataAs<DataFromOdbcSettings>().UseCustomSelect);
            Assert.Equal("plain words", loaded.Steps[2].TypeDataAs<DataFromOdbcSettings>().Password);

            // Saving writes the values in their current form and encodes the password, which then
            // starts with "~~~".
            WorkflowProcedureFile.Save(loaded, path);
            string saved = File.ReadAllText(path);
            Assert.DoesNotContain("plain words", saved);
            Assert.Contains("<Password>~~~", saved);
            // The reloaded job keeps every value it had after the legacy load.
            WorkflowProcedure reloaded = WorkflowProcedureFile.Load(path);
            Assert.True(reloaded.Steps[0].TypeDataAs<RunProgramSettings>().WaitOnReturn);
            Assert.Equal(DiagLevel.Info, reloaded.Steps[1].TypeDataAs<RunJalnoNixSettings>().LogLevel);
            Assert.Equal("plain words", reloaded.Steps[2].TypeDataAs<DataFromOdbcSettings>().Password);
        }

        [Fact]
        public void FilesAreIdentifiedByTheirRoot()
        {
            Assert.Equal(WorkflowFileContent.Job, WorkflowFile.Identify(_box.WriteJob("Job", null)));
            // The comment and XML declaration before the root are skipped, so the root decides
            // that this is a job list.
            Assert.Equal(WorkflowFileContent.JobList, WorkflowFile.Identify(_box.Write("list.xml", "<?xml version=\"1.0\"?><!-- list --><SimpleQBProcedures />")));
            Assert.Equal(WorkflowFileContent.Unknown, WorkflowFile.Identify(_box.Write("bad.siw", "not a job")));
            // The root name is compared with case, so the lowercase name is not recognized.
            Assert.Equal(WorkflowFileContent.Unknown, WorkflowFile.Identify(_box.Write("case.siw", "<simpleqbprocedure />")));
            // A missing file is reported as Unknown rather than throwing.
            Assert.Equal(WorkflowFileContent.Unknown, WorkflowFile.Identify(_box.PathOf("none.siw")));
        }
    }
}
