using System.Threading.Tasks;
using PelnoRo.Models;

namespace Backend
{
    /// <summary>
    /// Read side of the follow graph: another player's public profile with the relation to the caller.
    /// </summary>
    public static class FollowClient
    {
        /// <summary>Null when the player does not exist or the request failed.</summary>
        public static Task<PublicPlayerProfileDto> GetPublicProfile(string playerId)
        {
            if (!TextUtils.IsSet(playerId))
                return Task.FromResult<PublicPlayerProfileDto>(null);
            return BackendUtils.GetAsync<PublicPlayerProfileDto>($"social/profile/{BackendNetworkUtils.Escape(playerId)}", silent404: true);
        }
    }
}
