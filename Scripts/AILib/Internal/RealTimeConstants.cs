using Cysharp.Threading.Tasks;

namespace AILib.Internal
{
    /// <summary>Shared constants for realtime inference over SignalR.</summary>
    public static class RealTimeConstants
    {
        /// <summary>
        /// Hub method name the server invokes to deliver responses; must match the server.
        /// </summary>
        public const string GetResponseFunctionName = "GetResponse";
    }
}
