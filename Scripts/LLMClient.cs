/// <summary>
/// The LLM providers a caller can pick one client of directly (debug tools, tests), outside the
/// switchboard's routing; see <see cref="AIManager.GetClientForTesting"/>.
/// </summary>
public enum LLMClient
{
    OpenAIRest,
    OpenAIRealtime,
    Gemini,
    Grok,
    Claude,
}
