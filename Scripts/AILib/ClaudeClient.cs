using AILib.Internal;

namespace AILib
{
    /// <summary>
    /// Language model served through the backend's Anthropic proxy (/api/claude/responses).
    /// </summary>
    public class ClaudeClient : LLMRestClient
    {
        public ClaudeClient(string Model) : base(Model, "claude") { }
    }
}
