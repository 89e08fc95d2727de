/*
 * Runs whole job files through JobRunner to check the steps that launch other programs, using the
 * command lines those programs write to their daily logs and the run's own log. ProductJob creates
 * a uniquely named job file for a product's extension and records its log folder. ProductLog polls
 * until that log appears, and RunStep builds the step settings XML that points at the job. Dispose
 * deletes the recorded log folders and then the sandbox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Simple.FileFunctions;
using Simple.Workflow.Engine;
using Simple.Workflow.Job;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>Steps that start other programs, run from job files with the product stand-in beside the test program.</summary>
    public class ProgramStepTests : IDisposable
    {
        private readonly Sandbox _box = new Sandbox();
        /// <summary>
        /// The log folders that ProductJob records; Dispose deletes only those that exist, since a
        /// step may never have run.
        /// </summary>
        private readonly List<string> _logFolders = new List<string>();

        public void Dispose()
        {
            foreach (string folder in _logFolders.Where(Directory.Exists)) Directory.Delete(folder, true);
            _box.Dispose();
        }

        /// <summary>A job file for a product, unique to this test, whose daily log is cleaned up afterwards.</summary>
        private string ProductJob(string extension, bool exists = true)
        {
            // The random name, with its dot removed, keeps each test's job file and its log folder
            // apart from other tests.
            string path = _box.PathOf("job-" + Path.GetRandomFileName().Replace(".", "") + extension);
            // With exists set to false, a test can point a step at a job file that is missing.
            if (exists) File.WriteAllText(path, "job");
            _logFolders.Add(JobLogFolder.Resolve(path));
            return path;
        }

        /// <summary>What the stand-in wrote to the job's daily log, waiting a while for a program that was not waited on.</summary>
        private static string ProductLog(string job)
        {
            // Today's log file name is the pattern with its "*" removed.
            string file = Path.Combine(JobLogFolder.Resolve(job), JobLogFolder.TodaysPattern().Replace("*", ""));
            // Polls up to 100 times at 100 ms, about ten seconds, for programs the run did not
            // wait on; if the file is still missing, ReadAllText throws.
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
            return File.ReadAllText(file);
        }

        private static string RunStep(string job, string extra) =>
            "<ConfigPath>" + job + "</ConfigPath><AdditionalArguments>" + extra + "</AdditionalArguments>";

        [Fact]
        public void JalnoNixJobIsHandedToANewCopyWithItsValuesAndItsLogFollowed()
        {
            string job = ProductJob(".sic");
            // The first step hands a product job to its program with field values; the second runs
            // a plain program and waits for it.
            string file = _box.WriteJob("Capture", null,
                ("Capture", 1, RunStep(job, "") + "<Field1Value>%Customer%</Field1Value><Field3Value>say \"hi\"</Field3Value>"
                    + "<RunMinimized>False</RunMinimized><LogLevel>Info</LogLevel>"),
                ("Later", 2, "<ExePath>/bin/true</ExePath><WaitOnReturn>True</WaitOnReturn>"));

            // The dictionary supplies the run's tokens, so %Customer% becomes Acme.
            JobRunResult result = JobRunner.Run(file, null, null, new Dictionary<string, string> { ["Customer"] = "Acme" });

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // The quotes inside the third field's value are dropped and the whole switch is quoted
            // instead, and the Info log level adds /d:1.
            string expected = "JalnoNix.exe /c:" + job + " /1:Acme \"/3:say hi\" /d:1 /w";
            // The run log repeats the command line and the "Job done." line, each indented by two
            // spaces.
            Assert.Contains("  " + expected, result.Log);
            Assert.Contains("  Job done.", result.Log);
            Assert.DoesNotContain(result.Log, l => l.Contains("without reporting"));
            // The later step runs after the product job has finished.
            Assert.Contains("Later finished", result.Log);
        }

        [Fact]
        public void AStartupOnlySwitchStartsTheProgramDirectlyAndExitAfterBatchOnlyWhenALaterStepWaits()
        {
            string job = ProductJob(".sic");
            string file = _box.WriteJob("Direct", null,
                ("Direct", 1, RunStep(job, "/h /d:3")),
                ("Last", 1, RunStep(job, "/h")));

            JobRunResult result = JobRunner.Run(file);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // These switches start the program directly, so the run log has no message about
            // waiting for the window to be free.
            Assert.DoesNotContain(result.Log, l => l.Contains("window is free"));
            string[] lines = ProductLog(job).Split('\n').Where(l => l.StartsWith("JalnoNix.exe")).ToArray();
            // Only the first command line gains /t; the last step's line is left as given.
            Assert.Equal(new[] { "JalnoNix.exe /c:" + job + " /h /d:3 /t", "JalnoNix.exe /c:" + job + " /h" }, lines);
        }

        [Fact]
        public void AMissingJobFileStopsTheRun()
        {
            string file = _box.WriteJob("Missing", null,
                ("Capture", 1, RunStep(ProductJob(".sic", exists: false), "")),
                ("After", 2, "<ExePath>/bin/true</ExePath>"));

            JobRunResult result = JobRunner.Run(file);

            // The missing job file is logged as an error outcome for the step.
            Assert.Contains(JobOutcome.Describe("Capture", JobOutcome.Error), result.Log);
            // The run stops, so the step after the failed one is never performed.
            Assert.DoesNotContain("Performing step: After", result.Log);
        }

        [Fact]
        public void CoversheetAndSendJobsGetTheirModeSwitches()
        {
            string coversheet = ProductJob(".xcs");
            string send = ProductJob(".ssf");
            string file = _box.WriteJob("Modes", null,
                ("Coversheet", 1, RunStep(coversheet, "") + "<PrintCoversheets>True</PrintCoversheets><HideCoversheetWindow>False</HideCoversheetWindow>"),
                ("Send", 1, RunStep(send, "")));

            JobRunResult result = JobRunner.Run(file);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // Printing adds /print, and because the window is not hidden there is no /hide.
            Assert.StartsWith("SimpleCoverSheet.exe " + coversheet + " /print" + Environment.NewLine, ProductLog(coversheet));
            // The send job gets /run and /hide without any settings of its own.
            Assert.StartsWith("SimpleSend.exe " + send + " /run /hide" + Environment.NewLine, ProductLog(send));
        }

        [Fact]
        public void RunAnyProgramResolvesTokensAndWaitsWhenAsked()
        {
            // The script sleeps a second before writing its arguments beside itself, so out.txt
            // exists afterwards only because the step waited.
            _box.WriteScript("echo.sh", "sleep 1\necho \"$@\" > \"$(dirname \"$0\")/out.txt\"\n");
            string file = _box.WriteJob("Program", null,
                ("Echo", 2, "<ExePath>%CONFIGFILEFOLDER%/echo.sh</ExePath><AdditionalArguments>a %Who%</AdditionalArguments><WaitOnReturn>True</WaitOnReturn>"));

            JobRunResult result = JobRunner.Run(file, null, null, new Dictionary<string, string> { ["Who"] = "b" });

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // The %Who% token in the arguments was replaced with the run's value.
            Assert.Equal("a b", File.ReadAllText(_box.PathOf("out.txt")).Trim());
        }

        [Fact]
        public void OpenFolderStartsTheViewerOnTheResolvedFolderAndABlankFolderStops()
        {
            // ProductJob is used only for a unique name and a recorded log folder; the name
            // becomes a folder instead of a file.
            string folder = ProductJob("", exists: false);
            Directory.CreateDirectory(folder);
            string file = _box.WriteJob("View", null, ("View", 11, "<FolderPath>%CONFIGFILEFOLDER%/" + Path.GetFileName(folder) + "</FolderPath>"));

            JobRunResult result = JobRunner.Run(file);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // The viewer is given the fully resolved folder path, with the token replaced.
            Assert.StartsWith("SimpleView.exe " + folder + Environment.NewLine, ProductLog(folder));

            // A folder path of only whitespace counts as blank, and the run fails with this
            // message.
            JobRunResult blank = JobRunner.Run(_box.WriteJob("Blank", null, ("View", 11, "<FolderPath> </FolderPath>")));
            Assert.False(blank.Succeeded);
            Assert.Equal("This step has no folder to open in SimpleView.", blank.Error.Message);
        }
    }
}
