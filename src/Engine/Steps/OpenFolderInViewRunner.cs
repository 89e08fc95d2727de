/*
 * Resolves the step's folder path and starts the viewer product's program on it, without waiting
 * for the program to finish.
 */
using System;
using System.IO;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Opens a folder in the viewer product.
    /// </summary>
    public static class OpenFolderInViewRunner
    {
        public static void Run(OpenFolderInViewSettings settings, RunContext context)
        {
            var product = SimpleProduct.View;
            var folder = PathTokens.Resolve(settings.FolderPath, context);
            if (string.IsNullOrWhiteSpace(folder))
            {
                // A blank folder fails the step before the program is even looked up.
                throw new InvalidOperationException($"This step has no folder to open in {product.DisplayName}.");
            }

            var exePath = product.InstalledPath;
            if (string.IsNullOrEmpty(exePath))
            {
                throw new InvalidOperationException(
                    $"{product.DisplayName} could not be found. It is expected beside {JalnoNixProgram.DefaultPath}.");
            }

            // A missing folder is only logged; the program is still launched.
            if (!Directory.Exists(folder))
            {
                context.Log($"The folder \"{folder}\" does not exist, so {product.DisplayName} will open where it normally starts.");
            }

            var arguments = product.JobArgument(folder);
            context.Log($"Opening {folder} in {product.DisplayName}.");
            // The false argument means the step does not wait, so the run goes on while the viewer
            // stays open.
            ProcessLauncher.Start(exePath, arguments, false);
        }
    }
}
