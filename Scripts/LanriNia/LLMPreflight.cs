using System.Threading;
using System.Threading.Tasks;
using AILib;

namespace LanriNia
{
    /// <summary>Boot-time checks that run before generateGame pipeline starts. Kept out of Main so a
    /// stray call site can't pull this into the game.</summary>
    internal static class LLMPreflight
    {
        /// <summary>
        /// Confirms the story LLM is loaded, and its server is actually running.
        /// This would ordinarily be an HTTP request made in start.sh,
        /// but it doesn't work well if the LLM backend takes more than 5 seconds to start up; launchctl will kill it and restart it for no reason.
        /// </summary>
        public static async Task CheckStoryLLM(CancellationToken ct)
        {
            ILLM llm = AISwitchboard.Obj?.StoryLLM;
            // No story model configured means there is nothing to check, and the method returns
            // without logging.
            if (llm == null) return;
            // The prompt asks for JSON-shaped status output. The response is discarded, because a
            // successful round trip is the only check.
            await llm.Get<PreflightResponse>("Respond with status 'ok'.", "LLM Preflight", default(AILogType), (PelnoRo.ImageData[])null, 1024, null, "Preflight", null, ct);
            PelnoRo.CoreServices.Logger.Log($"[Preflight] StoryLLM ready: {llm.Model}");
        }

        /// <summary>
        /// Field name matches the status key requested in the prompt.
        /// </summary>
        private class PreflightResponse { public string status; }
    }
}
