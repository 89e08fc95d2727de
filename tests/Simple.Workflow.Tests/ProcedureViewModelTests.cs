/*
 * Tests the job editor's procedure and step view models directly against WorkflowProcedure objects
 * and job files in a sandbox. A ProcedureViewModel wraps a procedure and a file path. Adding,
 * moving and removing steps keeps its Steps collection and the procedure's own step list in the
 * same order. Save either writes to the path or calls SaveHandler, and the file is read back with
 * WorkflowProcedureFile.Load to compare.
 */
using System;
using System.IO;
using System.Linq;
using Simple.Workflow.Job;
using Simple.Workflow.UI;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>The job editor's view models, which run without WPF.</summary>
    public class ProcedureViewModelTests : IDisposable
    {
        private readonly Sandbox _box = new Sandbox();

        public void Dispose() => _box.Dispose();

        [Fact]
        public void AddedStepsGetUniqueNamesAndDefaultsThatSaveAndLoadBack()
        {
            string path = _box.PathOf("job.siw");
            // A real path is given so that Save writes a file the test can load again.
            var model = new ProcedureViewModel(new WorkflowProcedure(), path);

            // Adds one step of every creatable kind, then a second RunProgram step, which must be
            // named "Run any Program 2".
            foreach (StepKind kind in StepViewModel.CreatableKinds) model.AddStep(kind);
            model.AddStep(StepKind.RunProgram);
            model.Save();

            WorkflowProcedure loaded = WorkflowProcedureFile.Load(path);
            Assert.Equal(model.Steps.Select(s => s.StepName), loaded.Steps.Select(s => s.StepName));
            Assert.Equal("Run any Program 2", loaded.Steps.Last().StepName);
            // The most recently added step becomes the selected step.
            Assert.Same(model.Steps.Last(), model.SelectedStep);
            // Every saved step maps back to a known view model, so no default settings fall
            // through to the unknown-kind view model.
            Assert.All(loaded.Steps.Select(StepViewModel.For), step => Assert.IsNotType<UnknownStepViewModel>(step));
            // Indexes 0 and 2 depend on the order of CreatableKinds; each checks a default that
            // the new step turned on.
            Assert.True(loaded.Steps[0].TypeDataAs<RunJalnoNixSettings>().WaitForFinish);
            Assert.True(loaded.Steps[2].TypeDataAs<DataFromIdxSettings>().UseFolder);
        }

        [Fact]
        public void RemoveAndMoveKeepTheViewAndTheFileInTheSameOrder()
        {
            // An empty path means there is no file to save to.
            var model = new ProcedureViewModel(new WorkflowProcedure(), string.Empty);
            model.AddStep(StepKind.RunProgram);
            model.AddStep(StepKind.DataFromIdx);
            model.AddStep(StepKind.DataToOdbc);

            model.SelectedStep = model.Steps[2];
            // The last step cannot move down.
            Assert.False(model.MoveStepDownCommand.CanExecute(null));
            // Moving up gives RunProgram, DataToOdbc, DataFromIdx; removing index 0 then leaves
            // the database writer followed by the text source.
            model.MoveStepUpCommand.Execute(null);
            model.SelectedStep = model.Steps[0];
            model.RemoveStepCommand.Execute(null);

            Assert.Equal(new[] { "Write Records to a Database", "Data Source from Delimited Text File" }, model.Steps.Select(s => s.StepName));
            // The procedure's own step list matches the view's order after the move and the
            // removal.
            Assert.Equal(model.Steps.Select(s => s.Step), model.Procedure.Steps);
            // After a removal, the selection moves to the step now in the first position.
            Assert.Same(model.Steps[0], model.SelectedStep);
            // Only data source steps are listed, so the database writer is left out.
            Assert.Equal(new[] { "Data Source from Delimited Text File" }, model.DataSourceStepNames);
        }

        [Fact]
        public void SaveGoesToTheHandlerWhenThereIsOneAndExportLeavesTheFilePath()
        {
            var model = new ProcedureViewModel(new WorkflowProcedure { ProcedureName = "Nightly" }, string.Empty);
            // With no file path and no handler, Save has nowhere to write and throws.
            Assert.Throws<InvalidOperationException>(() => model.Save());

            int handled = 0;
            // A handler takes the place of writing a file, and each Save calls it once.
            model.SaveHandler = () => handled++;
            model.Save();
            Assert.Equal(1, handled);

            string exported = _box.PathOf("copy.siw");
            model.Export(exported);
            // Export writes the copy but does not adopt its path as the model's file path.
            Assert.Equal(string.Empty, model.FilePath);
            Assert.Equal("Nightly", WorkflowProcedureFile.Load(exported).ProcedureName);
        }

        [Fact]
        public void AnUnknownStepKindSurvivesASaveUnchanged()
        {
            // Type number 9 with a made-up payload gives a step that the editor has no view model
            // for.
            string path = _box.WriteJob("Old", null, ("Modify", 9, "<Whatever a=\"1\"><Kept>yes</Kept></Whatever>"));
            var model = new ProcedureViewModel(WorkflowProcedureFile.Load(path), path);

            Assert.IsType<UnknownStepViewModel>(model.Steps[0]);
            model.AddStep(StepKind.RunProgram);
            model.Save();

            WorkflowStep kept = WorkflowProcedureFile.Load(path).Steps[0];
            // The step keeps its kind, and its raw type data XML keeps both the attribute and the
            // child element.
            Assert.Equal(StepKind.ModQb, kept.StepType);
            Assert.Equal("1", kept.TypeDataXml.SelectSingleNode("Whatever/@a").Value);
            Assert.Equal("yes", kept.TypeDataXml.SelectSingleNode("Whatever/Kept").InnerText);
        }
    }
}
