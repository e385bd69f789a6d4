using AILib.Internal;

namespace AILib
{
    /// <summary>
    /// Language model served through the backend's xAI proxy (/api/grok/responses).
    /// </summary>
    public class GrokClient : LLMRestClient
    {
        public GrokClient(string Model) : base(Model, "grok") { }
    }
}
