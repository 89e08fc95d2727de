/*
 * Checks how a job file's extension picks the product that owns it and the arguments used to open
 * or run that job, and how step paths expand folder tokens and then the run's own tokens.
 */
using System.IO;
using Simple.Workflow.Engine;
using Simple.Workflow.Job;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>Which product owns a job, how it is named on a command line, and how step paths resolve.</summary>
    public class ProductRulesTests
    {
        [Fact]
        public void TheJobFileExtensionChoosesTheProductAndItsCommandLines()
        {
            // The extension is matched without regard to case; an unknown extension or no
            // extension gives null.
            Assert.Same(SimpleProduct.JalnoNix, SimpleProduct.ForJobFile("a.SIC"));
            Assert.Same(SimpleProduct.LegacyQuickBooks, SimpleProduct.ForJobFile("a.sqb"));
            Assert.Same(SimpleProduct.Coversheet, SimpleProduct.ForJobFile("a.scs"));
            Assert.Null(SimpleProduct.ForJobFile("a.txt"));
            Assert.Null(SimpleProduct.ForJobFile("noextension"));

            // Workflow quotes the path and adds /edit, Coversheet only quotes it, and Export has
            // no edit arguments at all.
            Assert.Equal("/c:\"j.siw\" /edit", SimpleProduct.Workflow.EditArguments("j.siw"));
            Assert.Equal("\"j.xcs\"", SimpleProduct.Coversheet.EditArguments("j.xcs"));
            Assert.Equal(string.Empty, SimpleProduct.Export.EditArguments("j.sej"));
            Assert.Equal("/c:\"j.sic\"", SimpleProduct.JalnoNix.JobArgument("j.sic"));
        }

        [Fact]
        public void StepPathsResolveFolderTokensThenTheRunsTokens()
        {
            string job = Path.Combine(Path.GetTempPath(), "jobs", "a.siw");
            // The job file does not have to exist, because only its folder is used for
            // %CONFIGFILEFOLDER%.
            using (var context = new RunContext(new WorkflowProcedure(), job, null))
            {
                context.QbContextTokens["Customer"] = "Acme";
                context.QbContextTokens["Folder"] = "%CONFIGFILEFOLDER%";

                // The folder token matches in any case and becomes the job's folder; %Customer%
                // comes from the run's tokens, and an unknown token stays as written.
                Assert.Equal(Path.Combine(Path.GetTempPath(), "jobs") + "/Acme/%Unknown%.pdf", PathTokens.Resolve("%configfilefolder%/%Customer%/%Unknown%.pdf", context));
                // A token's value is not read for folder keywords again.
                Assert.Equal("%CONFIGFILEFOLDER%", PathTokens.Resolve("%Folder%", context));
            }
        }
    }
}
