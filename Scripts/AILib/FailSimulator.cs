using UnityEngine;

namespace AILib
{
    /// <summary>
    /// Developer switch that makes AI requests fail on purpose to exercise the game's error paths: while
    /// <see cref="Pattern"/> is set, requests whose title contains it fail before anything is sent.
    /// </summary>
    public static class FailSimulator
    {
        /// <summary>Part of a request title to fail ("*" fails every request); null turns the simulator off.</summary>
        public static string Pattern { get; set; }

        public static bool ShouldFail(string requestTitle)
        {
            if (string.IsNullOrEmpty(Pattern) || requestTitle == null) return false;
            if (Pattern != "*" && !requestTitle.Contains(Pattern)) return false;
            Debug.LogWarning($"[FailSimulator] Simulated failure: {requestTitle}");
            return true;
        }
    }
}
