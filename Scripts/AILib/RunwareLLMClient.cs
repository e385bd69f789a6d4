using AILib.Internal;

namespace AILib
{
    /// <summary>
    /// Language model run on Runware (model AIR id, e.g. "google:gemini@3.1-flash-lite"), through
    /// the backend's Runware proxy (/api/runware/responses).
    /// </summary>
    public class RunwareLLMClient : LLMRestClient
    {
        public RunwareLLMClient(string modelAir, string providerName) : base(modelAir, "runware")
        {
            ProviderName = providerName;
        }
    }
}
