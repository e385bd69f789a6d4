using System;

namespace AILib.Internal
{
    /// <summary>Where the AI library reaches the backend's realtime inference hub.</summary>
    public static class AILibConfig
    {
        public const string RealtimeHubPath = "/hubs/realtime";

        /// <summary>The inference hub URL for a game (the game id lets the backend attribute the session's cost).</summary>
        public static string ResolveSignalRUrl(string gameId)
        {
            var url = BackendAuthProvider.Obj.ApiBaseUrl.TrimEnd('/') + RealtimeHubPath;
            return string.IsNullOrEmpty(gameId) ? url : url + "?gameId=" + Uri.EscapeDataString(gameId);
        }
    }
}
