// Stand-in for the game's server: free credits granted to new players from a credit pool. A grant adds the credits at
// once and leaves a message the client shows ("{amount}" stands for the credits) until it claims the grant.
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class PoolGrants
    {
        /// <summary>Credits each new player is granted from the pool (BACKEND_POOL_GRANT_CREDITS; default none).</summary>
        static readonly int SignUpGrant = int.TryParse(Environment.GetEnvironmentVariable("BACKEND_POOL_GRANT_CREDITS"), out var n) && n > 0 ? n : 0;

        const string Message = "You've been granted {amount} free credits. Enjoy creating!";

        /// <summary>A new player's record with the sign-up grant applied, when the pool grants one.</summary>
        public static JObject OnSignUp(JObject player) => SignUpGrant > 0 ? Apply(player, SignUpGrant) : player;

        public static JObject Grant(State state, string playerId, int amount) => state.UpdatePlayer(playerId, p => Apply(p, amount));

        static JObject Apply(JObject p, int amount)
        {
            p["availableCredits"] = (int)p["availableCredits"] + amount;
            p["poolGrantAmount"] = amount;
            p["poolGrantedAtUtc"] = DateTime.UtcNow;
            p["poolPlatform"] = "pc";
            p["pendingPoolGrantMessage"] = Message;
            return p;
        }
    }
}
