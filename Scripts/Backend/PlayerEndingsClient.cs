using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelnoRo.Models;

namespace Backend
{
    /// <summary>
    /// Endings the player has reached: recording one, and the per-game summary for the profile.
    /// </summary>
    public static class PlayerEndingsClient
    {
        /// <summary>The player's endings grouped by game; null when the request fails.</summary>
        public static async Task<PlayerEndingsSummaryDto> GetSummary()
        {
            var groups = await BackendUtils.GetAsync<List<PlayerEndingsGameGroupDto>>("api/endings/player?grouped=true");
            if (groups == null) return null;
            return new PlayerEndingsSummaryDto { games = groups, totalEndings = groups.Sum(g => g.endings?.Count ?? 0) };
        }

        /// <summary>
        /// Records that the player reached ending <paramref name="endingIndex"/> of the game. The game id
        /// travels in the query, as the request body has no field for it.
        /// </summary>
        public static async Task<RecordEndingResponseDto> RecordEnding(string gameId, int endingIndex, string endingTitle,
            int endingCount, string gameTitle, int dreamScoreBonus = 0)
        {
            var request = new RecordEndingRequest
            {
                endingIndex = endingIndex,
                endingCount = endingCount,
                endingTitle = endingTitle ?? string.Empty,
                gameTitle = gameTitle ?? string.Empty,
                dreamScoreBonus = dreamScoreBonus,
            };
            var (success, response) = await BackendUtils.PostWithResultAsync<RecordEndingResponseDto>(
                $"api/endings/record?gameId={BackendNetworkUtils.Escape(gameId)}", request);
            if (!success)
                throw new System.InvalidOperationException($"Recording ending {endingIndex} of {gameId} failed");
            return response;
        }
    }
}
