using System;
using System.Collections.Generic;
using Simple.Workflow;
using Simple.Workflow.Engine;

namespace WorkflowExample
{
    /// <summary>
    /// A console host: runs the workflow job file named on the command line and prints its log.
    /// Usage: WorkflowExample.exe job.siw [/context:tokens.xml] [name=value ...]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: WorkflowExample.exe job.siw [/context:tokens.xml] [name=value ...]");
                return 2;
            }

            // This host holds no licence, so the library's licensed entry points refuse it;
            // the headless runner below does not ask.
            WorkflowRuntime.Initialize(new WorkflowHostOptions
            {
                Interactive = false,
                Log = message => Console.WriteLine("[host] " + message),
                VerifyLicense = () => false
            });

            string contextPath = null;
            var parameters = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("/context:", StringComparison.OrdinalIgnoreCase))
                    contextPath = args[i].Substring("/context:".Length);
                else if (args[i].IndexOf('=') > 0)
                    parameters[args[i].Substring(0, args[i].IndexOf('='))] = args[i].Substring(args[i].IndexOf('=') + 1);
            }

            JobRunResult result = JobRunner.Run(args[0], Console.WriteLine, contextPath, parameters);
            return result.Succeeded ? 0 : 1;
        }
    }
}
