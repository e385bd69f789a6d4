// Stand-in for the outside network: the fixed outside hosts the game names (remote config, sign-in, environments) are
// served by the backend stand-in; its address comes from GAME_BACKEND_URL.
using System;

namespace UnityEngine.Networking
{
    public static class OutsideHosts
    {
        public const string Variable = "GAME_BACKEND_URL";
        public const string DefaultUrl = "http://127.0.0.1:5180";

        /// <summary>Host suffix of the game's own outside services.</summary>
        public const string GameDomain = "game-studio.example";

        private static string s_BackendUrl;

        /// <summary>The backend stand-in's base URL (no trailing slash).</summary>
        public static string BackendUrl
        {
            get
            {
                if (s_BackendUrl == null)
                {
                    var env = Environment.GetEnvironmentVariable(Variable);
                    s_BackendUrl = (string.IsNullOrWhiteSpace(env) ? DefaultUrl : env.Trim()).TrimEnd('/');
                }
                return s_BackendUrl;
            }
            set => s_BackendUrl = value?.TrimEnd('/');
        }

        public static bool IsGameHost(string host) =>
            host != null && (host.Equals(GameDomain, StringComparison.OrdinalIgnoreCase) ||
                             host.EndsWith("." + GameDomain, StringComparison.OrdinalIgnoreCase));

        /// <summary>The URL to request: a game-host URL rewritten onto the backend stand-in (path and query kept); others unchanged.</summary>
        public static string Map(string url)
        {
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsGameHost(uri.Host)) return url;
            var target = new Uri(BackendUrl);
            var b = new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port };
            if (target.AbsolutePath.Length > 1) b.Path = target.AbsolutePath.TrimEnd('/') + uri.AbsolutePath;
            return b.Uri.AbsoluteUri;
        }

        /// <summary>True for URLs this machine may reach: the loopback host only.</summary>
        public static bool IsReachable(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https" || uri.Scheme == "ws" || uri.Scheme == "wss") &&
            (uri.IsLoopback || uri.Host == "127.0.0.1");
    }
}
