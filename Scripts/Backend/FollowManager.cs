using System.Collections.Generic;
using System.Threading.Tasks;
using PelnoRo.Models;

namespace Backend
{
    /// <summary>
    /// The current player's follows: follow/unfollow and the Following / Followers / Friends lists.
    /// </summary>
    public class FollowManager : SingletonNoMono<FollowManager>
    {
        /// <summary>The new relation to the player, or null when the follow failed.</summary>
        public async Task<FollowRelationDto> Follow(string playerId)
        {
            if (!TextUtils.IsSet(playerId)) return null;
            var (success, relation) = await BackendUtils.PostWithResultAsync<FollowRelationDto>($"social/follow/{BackendNetworkUtils.Escape(playerId)}");
            return success ? relation : null;
        }

        public async Task<bool> Unfollow(string playerId)
        {
            if (!TextUtils.IsSet(playerId)) return false;
            return await BackendUtils.DeleteAsync($"social/follow/{BackendNetworkUtils.Escape(playerId)}");
        }

        public Task<List<SocialUserDto>> GetFollowing() => GetPeople("social/following");

        public Task<List<SocialUserDto>> GetFollowers() => GetPeople("social/followers");

        public Task<List<SocialUserDto>> GetFriends() => GetPeople("social/friends");

        /// <summary>
        /// Internal users only: links the player with up to <paramref name="count"/> other internal users,
        /// both ways when <paramref name="mutual"/>. Returns how many were added.
        /// </summary>
        public async Task<int> AddRandomFriendsDev(int count, bool mutual)
        {
            var (success, result) = await BackendUtils.PostWithResultAsync<DevFollowResult>("social/dev/random-follows", new { count, mutual });
            return success && result != null ? result.added : 0;
        }

        /// <summary>Internal users only: removes every follow edge of the player.</summary>
        public Task<bool> RemoveAllFriendsDev() => BackendUtils.DeleteAsync("social/dev/follows");

        private static async Task<List<SocialUserDto>> GetPeople(string endpoint) =>
            await BackendUtils.GetAsync<List<SocialUserDto>>(endpoint) ?? new List<SocialUserDto>();

        private class DevFollowResult
        {
            public int added { get; set; }
        }
    }
}
