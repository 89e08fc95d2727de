using System.IO;
using Simple.Workflow.Engine;
using Xunit;

namespace Simple.Workflow.Tests
{
    public class ExampleJobTests
    {
        [Fact]
        public void RunProgramStepRunsTheScriptWithResolvedArguments()
        {
            string folder = Path.Combine(Path.GetTempPath(), "wf-example-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, "echo.sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/out.txt\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            string job = Path.Combine(folder, "job.siw");
            File.WriteAllText(job, "<SimpleQBProcedure><ProcedureName>P</ProcedureName><Step><StepName>S</StepName><StepType>2</StepType>"
                + "<TypeData><ExePath>%CONFIGFILEFOLDER%/echo.sh</ExePath><AdditionalArguments>a %Who%</AdditionalArguments><WaitOnReturn>True</WaitOnReturn></TypeData></Step></SimpleQBProcedure>");

            JobRunResult result = JobRunner.Run(job, null, null, new System.Collections.Generic.Dictionary<string, string> { ["Who"] = "b" });

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            Assert.Equal("a b", File.ReadAllText(Path.Combine(folder, "out.txt")).Trim());
        }
    }
}
