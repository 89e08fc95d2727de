/*
 * Runs a procedure's steps in list order. Run records each step's position in the RunContext,
 * hands the step to RunStep, and stops the loop early when JobOutcome.ShouldStopRun says the
 * returned exit code ends the run. RunStep chooses a runner from the step's StepType and passes it
 * that step's settings. Most step kinds report Completed whatever their runner does, so only a
 * thrown exception or a RunJalnoNix exit code can end the loop.
 */
using System;
using Simple.Workflow.Engine.Steps;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// Walks the procedure in order and dispatches each step. Data source steps are skipped
    /// here; they are opened by the steps that read them.
    /// </summary>
    public static class ProcedureRunner
    {
        public static void Run(RunContext context)
        {
            for (int i = 0; i < context.Procedure.Steps.Count; i++)
            {
                WorkflowStep step = context.Procedure.Steps[i];
                // Set before the step runs so that code reading
                // RunContext.HasMoreStepsAfterCurrent during the step sees this position.
                context.CurrentStepIndex = i;
                context.Log($"Performing step: {step.StepName}");

                int exitCode = RunStep(step, context);
                context.Log($"{step.StepName} finished");

                // Stop when a step reports cancellation or failure.
                if (JobOutcome.ShouldStopRun(exitCode))
                {
                    // An exit code of 2, for example, logs the error sentence and breaks. Codes 0
                    // and -1 never reach this line.
                    context.Log(JobOutcome.Describe(step.StepName, exitCode));
                    break;
                }
            }

            // Reached after a break or after the last step, so HasMoreStepsAfterCurrent returns
            // false again once the run is over.
            context.CurrentStepIndex = -1;
        }

        /// <returns>
        /// The step's exit code (0 = completed, 1 = canceled, 2 = error).
        /// </returns>
        private static int RunStep(WorkflowStep step, RunContext context)
        {
            switch (step.StepType)
            {
                case StepKind.RunProgram:
                    RunProgramRunner.Run(step.TypeDataAs<RunProgramSettings>(), context);
                    // Completed is returned no matter what the runner did; an exception thrown by
                    // the runner leaves Run instead.
                    return JobOutcome.Completed;

                case StepKind.RunJalnoNix:
                    // This is the only case that passes the runner's own exit code through, so it
                    // is the only way a returned code can end the run.
                    return RunJalnoNixRunner.Run(step.TypeDataAs<RunJalnoNixSettings>(), context);

                case StepKind.OpenFolderInView:
                    OpenFolderInViewRunner.Run(step.TypeDataAs<OpenFolderInViewSettings>(), context);
                    return JobOutcome.Completed;

                case StepKind.DataToOdbc:
                    DataToOdbcRunner.Run(step.TypeDataAs<DataToOdbcSettings>(), context);
                    return JobOutcome.Completed;

                case StepKind.MatchAndMerge:
                    MatchAndMergeRunner.Run(step.TypeDataAs<MatchAndMergeSettings>(), context);
                    return JobOutcome.Completed;

                case StepKind.AddRq:
                    AddRqRunner.Run(step, step.TypeDataAs<AddRqSettings>(), context);
                    return JobOutcome.Completed;

                // These steps do nothing at their own position. RunContext.GetDataSource opens
                // them by name when a reading step asks for them.
                case StepKind.DataFromIdx:
                case StepKind.DataFromOdbc:
                case StepKind.DataFromQb:
                case StepKind.DataFromHost:
                    return JobOutcome.Completed;

                default:
                    // The exception is not caught here and propagates out of Run.
                    throw new InvalidOperationException(
                        $"Step \"{step.StepName}\" has an unrecognized StepType ({step.StepType}).");
            }
        }
    }
}
