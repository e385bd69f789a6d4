using AILib.Internal;

/// <summary>
/// Language model served through the backend's OpenAI proxy (/api/openai/responses).
/// </summary>
public class OpenAIRestClient : LLMRestClient
{
    public OpenAIRestClient(string Model) : base(Model, "openai") { }
}
