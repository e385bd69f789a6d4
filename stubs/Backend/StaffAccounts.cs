// Stand-in for the game's server: staff accounts. The sign-in emails named by BACKEND_INTERNAL_PLAYERS (comma-separated)
// are internal players who may also edit the switchboard, as an administrator would have marked them.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class StaffAccounts
    {
        static string[] Emails() =>
            (Environment.GetEnvironmentVariable("BACKEND_INTERNAL_PLAYERS") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>The player, marked internal (and switchboard editor) when their email is a staff one.</summary>
        public static JObject Mark(State state, JObject player)
        {
            if (player == null || player.Value<bool?>("isInternal") == true) return player;
            var email = (string)player["email"];
            if (email == null || !Emails().Contains(email, StringComparer.OrdinalIgnoreCase)) return player;
            return state.UpdatePlayer((string)player["playerId"], p => { p["isInternal"] = true; p["canEditSwitchboard"] = true; }) ?? player;
        }
    }
}
