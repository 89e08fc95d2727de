/*
 * Three settable results: a success flag, a message and the sent payload, with both strings
 * defaulting to empty.
 */
namespace Simple.Workflow.Engine
{
    public sealed class QbAddOutcome
    {
        public bool Succeeded { get; set; }
        public string Message { get; set; } = string.Empty;
        public string SentPayload { get; set; } = string.Empty;
    }
}
