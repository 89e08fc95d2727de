/*
 * Resolves tokens in a program path and its arguments, then starts the program, waiting for it to
 * exit only when WaitOnReturn is set.
 */
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Runs an outside program as a step.
    /// </summary>
    public static class RunProgramRunner
    {
        public static void Run(RunProgramSettings settings, RunContext context)
        {
            var exePath = PathTokens.Resolve(settings.ExePath, context);
            var args = PathTokens.Resolve(settings.CmdLineArgs, context);

            context.Log($"Running: \"{exePath}\" {args}");
            ProcessLauncher.Start(exePath, args, settings.WaitOnReturn);
            // Logged whether or not the step waited for the program to exit.
            context.Log("Done running.");
        }
    }
}
