using System.Collections.Generic;
using System.Threading.Tasks;
using PelnoRo.Models;

namespace Backend
{
    /// <summary>
    /// Likes, comments and shared-game lookups for a game. HTTP failures read as null, false or an
    /// empty list (see BackendUtils).
    /// </summary>
    public static class SocialClient
    {
        /// <summary>Toggles the current player's like on the game.</summary>
        public static async Task<bool> ToggleLike(string gameId)
        {
            var (success, _) = await BackendUtils.PostWithResultAsync<object>($"games/{BackendNetworkUtils.Escape(gameId)}/like");
            // The liked list lives on the player, so it is refetched for callers that read it.
            if (success && Singleton<PlayerManager>.Obj != null)
                await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
            return success;
        }

        public static Task<SharedGameDto> GetSharedGame(string gameId) =>
            BackendUtils.GetAsync<SharedGameDto>($"games/{BackendNetworkUtils.Escape(gameId)}/detail", silent404: true);

        /// <summary>Newest comments first, as the server returns them; empty when the request fails.</summary>
        public static async Task<List<GameCommentDto>> GetComments(string gameId, int skip = 0, int take = 50)
        {
            var comments = await BackendUtils.GetAsync<List<GameCommentDto>>(
                $"games/{BackendNetworkUtils.Escape(gameId)}/comments?skip={skip}&take={take}");
            return comments ?? new List<GameCommentDto>();
        }

        /// <summary>Posts a comment; null when the server refused it.</summary>
        public static async Task<SharedGameCommentDto> AddComment(string gameId, string text)
        {
            if (!TextUtils.IsSet(gameId) || string.IsNullOrWhiteSpace(text))
                return null;
            var (success, created) = await BackendUtils.PostWithResultAsync<SharedGameCommentDto>(
                $"games/{BackendNetworkUtils.Escape(gameId)}/comments", new { text = text.Trim() });
            if (!success || created == null)
                return null;
            created.gameId = gameId;
            return created;
        }

        public static Task<bool> DeleteComment(string gameId, string commentId) =>
            BackendUtils.DeleteAsync($"games/{BackendNetworkUtils.Escape(gameId)}/comments/{BackendNetworkUtils.Escape(commentId)}");
    }
}
