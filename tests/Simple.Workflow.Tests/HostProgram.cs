using Simple.Workflow.Job;

namespace Simple.Workflow.Tests
{
    /// <summary>
    /// The test assembly as a host program, for the calls that need a program on disk:
    /// run in an application domain of its own, it registers the file association.
    /// </summary>
    internal static class HostProgram
    {
        private static int Main(string[] args)
        {
            string failure = WorkflowFileAssociation.Register();
            System.Console.Error.WriteLine(failure);
            return failure.Length == 0 ? 0 : 1;
        }
    }
}
