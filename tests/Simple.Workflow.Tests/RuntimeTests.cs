/*
 * Checks how WorkflowRuntime is initialized from host options, how the licence and QuickBooks
 * feature checks decide IsLicensed and IsQuickBooksEnabled, and how JobRunner and WorkflowHost
 * report runs. Initialize routes the runtime's log lines into _hostLog, so tests can assert on
 * what the host would see. Dispose resets the runtime and clears the feature setting, because the
 * runtime's state outlives a single test. EchoJob's one step writes its arguments to out.txt,
 * showing which of %Who% and %Other% were replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Simple.Workflow.Engine;
using Simple.Workflow.Menu;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>The runtime's licence and feature checks, its logging, and runs from the public entry points.</summary>
    public class RuntimeTests : IDisposable
    {
        private readonly Sandbox _box = new Sandbox();
        private readonly List<string> _hostLog = new List<string>();

        public void Dispose()
        {
            WorkflowRuntime.Reset();
            Sandbox.SetQuickBooksFeature(false);
            _box.Dispose();
        }

        /// <summary>
        /// A null quickBooks means the host supplies no feature check of its own.
        /// </summary>
        private void Initialize(Func<bool> licence, Func<bool> quickBooks = null) =>
            WorkflowRuntime.Initialize(new WorkflowHostOptions { Interactive = false, Log = _hostLog.Add, VerifyLicense = licence, VerifyQuickBooksFeature = quickBooks });

        private string EchoJob()
        {
            // The script writes beside itself, into the sandbox folder, so PathOf finds out.txt.
            string script = _box.WriteScript("echo.sh", "echo \"$@\" > \"$(dirname \"$0\")/out.txt\"\n");
            return _box.WriteJob("Echo", null, ("Echo", 2, "<ExePath>" + script + "</ExePath><AdditionalArguments>%Who% %Other%</AdditionalArguments><WaitOnReturn>True</WaitOnReturn>"));
        }

        [Fact]
        public void InitializeNeedsALicenceCheckAndAThrowingCheckIsUnlicensed()
        {
            // Options without VerifyLicense are rejected with ArgumentException, and the runtime
            // stays uninitialized and unlicensed.
            Assert.Throws<ArgumentException>(() => WorkflowRuntime.Initialize(new WorkflowHostOptions { Interactive = false }));
            Assert.False(WorkflowRuntime.IsInitialized);
            Assert.False(WorkflowRuntime.IsLicensed);

            // A licence check that throws counts as unlicensed, and its message is logged as a
            // WARNING.
            Initialize(() => throw new InvalidOperationException("activation server down"));

            Assert.False(WorkflowRuntime.IsLicensed);
            Assert.Contains("WARNING: The license check supplied by the host failed. - activation server down", _hostLog);
        }

        [Fact]
        public void RunJobIsRefusedWithoutALicenceAndAnUnattendedFailureIsLoggedAsAnError()
        {
            string job = EchoJob();
            Initialize(() => false);
            var refused = Assert.Throws<InvalidOperationException>(() => WorkflowHost.RunJob(job));
            Assert.Equal(WorkflowRuntime.HostName + " does not hold a license that permits running " + Simple.FileFunctions.AppBranding.Name + " workflow jobs.", refused.Message);

            Initialize(() => true);
            var lines = new List<string>();
            Assert.True(WorkflowHost.RunJob(job, new Dictionary<string, string> { ["Who"] = "licensed" }, lines.Add).Succeeded);
            // A token with no value supplied stays as literal text, as %Other% does here.
            Assert.Equal("licensed %Other%", File.ReadAllText(_box.PathOf("out.txt")).Trim());
            Assert.Contains("Workflow job finished.", lines);
            // The finish line goes both to the per-run callback and to the host log.
            Assert.Contains("Workflow job finished.", _hostLog);

            // A run of a missing file returns a failed result instead of throwing, and logs an
            // ERROR line with the path.
            Assert.False(WorkflowHost.RunJob(_box.PathOf("missing.siw")).Succeeded);
            Assert.Contains(_hostLog, l => l.StartsWith("ERROR: The workflow job \"" + _box.PathOf("missing.siw") + "\" did not complete. - Job file not found"));
        }

        [Fact]
        public void QuickBooksNeedsTheFeatureInstalledAndTheHostsCheckWhenGiven()
        {
            bool asked = false;
            // The host's check is consulted only once the feature is installed; while the feature
            // is absent, QuickBooks is off and the check never runs.
            Initialize(() => true, () => { asked = true; return false; });
            Assert.False(WorkflowRuntime.IsQuickBooksEnabled);
            Assert.False(asked);

            Sandbox.SetQuickBooksFeature(true);
            Assert.False(WorkflowRuntime.IsQuickBooksEnabled);
            Assert.True(asked);
            // A host check that throws counts as disabled; with no host check, the installed
            // feature alone enables QuickBooks.
            Initialize(() => true, () => throw new InvalidOperationException());
            Assert.False(WorkflowRuntime.IsQuickBooksEnabled);
            Initialize(() => true);
            Assert.True(WorkflowRuntime.IsQuickBooksEnabled);
        }

        [Fact]
        public void AMissingFileOrAJobListIsNotRunAndTheLogCanBeWritten()
        {
            JobRunResult missing = JobRunner.Run(_box.PathOf("nothing.siw"));
            // A file whose root is SimpleQBProcedures is a list of jobs, and Run refuses it.
            string list = _box.Write("list.xml", "<SimpleQBProcedures><SimpleQBProcedure><Name>A</Name><FileName>a.siw</FileName></SimpleQBProcedure></SimpleQBProcedures>");
            JobRunResult listRun = JobRunner.Run(list);

            Assert.IsType<FileNotFoundException>(missing.Error);
            Assert.Contains("is a job list, not a single job", listRun.Error.Message);
            // WriteLog writes the error message first, then a blank line, then the exception's
            // full text beginning with its type name.
            JobRunner.WriteLog(listRun, _box.PathOf("run.log"));
            string written = File.ReadAllText(_box.PathOf("run.log"));
            Assert.StartsWith("ERROR: " + listRun.Error.Message + Environment.NewLine + Environment.NewLine + "System.InvalidOperationException", written);
        }

        [Fact]
        public void ParametersOverrideTheContextTokenFile()
        {
            var context = new QbContextTokens();
            context.Set("Who", "from context");
            // The context file supplies both tokens; the parameter dictionary below overrides only
            // Who.
            context.Set("Other", "a:b\\c");
            context.Save(_box.PathOf("context.xml"));

            JobRunResult result = JobRunner.Run(EchoJob(), null, _box.PathOf("context.xml"), new Dictionary<string, string> { ["Who"] = "param" });

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // "a:b\c" arrives as "a-b-c": the colon and the backslash in a context token's value
            // each come through as a hyphen.
            Assert.Equal("param a-b-c", File.ReadAllText(_box.PathOf("out.txt")).Trim());
            Assert.Contains("Loaded 2 QuickBooks context token(s).", result.Log);
        }
    }
}
